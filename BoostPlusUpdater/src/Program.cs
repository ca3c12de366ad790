/*
 * Applies an update job written to a JSON file while a small status window shows progress, or runs
 * the engine's self-test on the console. Main reads and deserializes the job. RunWithStatusWindow
 * then starts UpdaterEngine on a background thread once the window is shown, sends the engine's
 * progress text to a label, and closes the window when the engine stops. The process exit code
 * reports the outcome: 0 success, 1 self-test exception, 2 bad arguments, 3 unreadable job, 4
 * failed update, and 5 a failed update whose rollback also failed. The self-test otherwise returns
 * the engine's own code.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DorviRaUpdate;

namespace BoostPlusUpdater {
    internal static class Program {
        /// <summary>
        /// --job FILE applies the job the launcher wrote; --self-test runs the engine checks.
        /// Returns 0 on success.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            // This check comes before visual styles are set up, so the self-test never opens a
            // window and reports only to the console.
            if (args.Length == 1 && args[0] == "--self-test") {
                try {
                    var code = UpdaterEngine.RunSelfTest();
                    // A non-zero engine code is printed and returned unchanged as the exit code.
                    Console.WriteLine("UpdaterEngine: " + (code == 0 ? "OK" : "код " + code));
                    return code;
                } catch (Exception exc) {
                    Console.WriteLine("UpdaterEngine: " + exc);
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any argument shape other than exactly "--job FILE" gets the usage box and exit code
            // 2.
            if (args.Length != 2 || args[0] != "--job") {
                MessageBox.Show("Запуск: DorviRaUpdater.exe --job <файл задания>", "DorviRa Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }
            UpdaterJob job;
            try {
                // The limit is raised to 1024*1024*64 = 67,108,864 characters so large jobs fit;
                // the file is read as UTF-8.
                job = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 64 }.Deserialize<UpdaterJob>(File.ReadAllText(args[1], Encoding.UTF8));
                // A file holding only the JSON "null" deserializes to null and is treated like any
                // other unreadable job, giving exit code 3.
                if (job == null) throw new InvalidDataException("Задание updater пустое.");
            } catch (Exception exc) {
                MessageBox.Show("Не удалось прочитать задание обновления: " + exc.Message, "DorviRa Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
            return RunWithStatusWindow(job);
        }

        /// <summary>
        /// The engine runs on a worker thread; its reports are posted to the window's label.
        /// </summary>
        private static int RunWithStatusWindow(UpdaterJob job) {
            // The worker thread sets this before it posts the close, and it is read only after the
            // message loop has ended.
            Exception failure = null;
            using (var form = new Form {
                Text = "DorviRa Updater", StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ControlBox = false, ClientSize = new Size(460, 96),
                BackColor = Color.FromArgb(18, 24, 31), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f)
            }) {
                var status = new Label { Left = 20, Top = 16, Width = 420, Height = 36, Text = "Подготовка обновления " + job.version + "…", AutoEllipsis = true };
                var bar = new ProgressBar { Left = 20, Top = 60, Width = 420, Height = 17, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24 };
                form.Controls.Add(status);
                form.Controls.Add(bar);
                // Called from the worker thread; BeginInvoke posts the label change to the UI
                // thread without waiting. Reports made before the window handle exists are
                // dropped.
                Action<string> report = text => {
                    if (form.IsHandleCreated) form.BeginInvoke(new Action(() => status.Text = text));
                };
                // The worker starts on Shown, so the handle already exists when it posts reports
                // or the close.
                form.Shown += delegate {
                    var worker = new Thread(() => {
                        try { new UpdaterEngine(job, report).Run(); }
                        catch (Exception exc) { failure = exc; }
                        // The close is posted on success and on failure alike, so Application.Run
                        // always returns. IsBackground keeps a worker that is still running from
                        // holding the process open.
                        form.BeginInvoke(new Action(form.Close));
                    }) { IsBackground = true };
                    worker.Start();
                };
                Application.Run(form);
            }
            if (failure == null) return 0;
            Console.Error.WriteLine(failure);
            MessageBox.Show(failure.Message, "DorviRa Updater · ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A rollback failure gets its own code, 5, so callers can tell it apart from a plain
            // failure, 4.
            return failure is RollbackFailedException ? 5 : 4;
        }
    }
}
