/*
 * The launcher's main window for one build folder. It loads LauncherConfig from that folder and
 * shows a header with name, version and path, a row of action buttons and a status line. Play
 * starts the game directly. The library relaunches this executable for another build, and the
 * workshop opens as a modal dialog. Update checks and repair go through RunAsync, which locks the
 * buttons while they run and sends any failure to ShowError. When the window first appears, a
 * pending crash report is shown once and then marked handled. The status label is the shared
 * feedback line: every action writes to it, and ShowError resets it to the failure text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorviRaUpdate;

namespace ValsaLor
{
    /// <summary>
    /// The launcher window for one build: its name, version and folder, and the buttons for play,
    /// the builds library, the workshop, updates and repair.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly BuildRegistry registry;
        private readonly LauncherConfig config;
        private readonly Label status;
        private readonly FlowLayoutPanel actions;

        public MainForm(BuildRegistry registry, string rootPath)
        {
            this.registry = registry;
            config = LauncherConfig.Load(rootPath);

            Text = "DorviRa Launcher · " + config.BuildName;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(760, 380);
            BackColor = Color.FromArgb(12, 16, 21);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);
            // If extracting the icon fails, the window simply keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            WorkshopHeroPanel header = new WorkshopHeroPanel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(28, 18, 28, 14) };
            // Top-docked controls stack in reverse order of adding, so the name label added last
            // appears at the top, then the version, then this path line.
            header.Controls.Add(new Label
            {
                Text = "Путь: " + config.RootPath,
                Dock = DockStyle.Top, Height = 26, AutoEllipsis = true,
                ForeColor = Color.FromArgb(155, 169, 182), BackColor = Color.Transparent
            });
            header.Controls.Add(new Label
            {
                Text = "Версия сборки " + (string.IsNullOrWhiteSpace(config.BuildVersion) ? "неизвестна" : config.BuildVersion) + "  ·  лаунчер " + Application.ProductVersion,
                Dock = DockStyle.Top, Height = 28,
                ForeColor = Color.FromArgb(98, 232, 160), BackColor = Color.Transparent
            });
            header.Controls.Add(new Label
            {
                Text = config.BuildName,
                Dock = DockStyle.Top, Height = 52, AutoEllipsis = true,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold), BackColor = Color.Transparent
            });

            actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 22, 24, 0), BackColor = Color.FromArgb(12, 16, 21) };
            // Play and the two dialog buttons run synchronously on click; only update and repair
            // go through RunAsync.
            Button play = AddButton("Играть", Color.FromArgb(31, 128, 104), 220, Play);
            play.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            AddButton("Библиотека сборок", Color.FromArgb(36, 108, 179), 220, OpenLibrary);
            AddButton("Мастерская", Color.FromArgb(114, 107, 224), 220, OpenWorkshop);
            AddButton("Проверить обновления", Color.FromArgb(52, 63, 76), 220, delegate { RunAsync(CheckUpdatesAsync); });
            AddButton("Восстановить файлы", Color.FromArgb(52, 63, 76), 220, delegate { RunAsync(RepairAsync); });

            status = new Label
            {
                Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(28, 0, 28, 0),
                TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(20, 25, 31),
                ForeColor = Color.FromArgb(155, 169, 182), Text = "Готово к запуску."
            };

            // The fill panel is added first, so docking places it last and it takes the space left
            // between the header and the status bar.
            Controls.Add(actions);
            Controls.Add(status);
            Controls.Add(header);
            // The crash report waits for Shown so its message box has a visible owner window.
            Shown += delegate { ShowPendingCrashReport(); };
        }

        private Button AddButton(string text, Color color, int width, EventHandler click)
        {
            Button button = new Button
            {
                Text = text, Width = width, Height = 46, Margin = new Padding(0, 0, 14, 14),
                FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;
            actions.Controls.Add(button);
            return button;
        }

        private void Play(object sender, EventArgs e)
        {
            string game = Path.Combine(config.RootPath, "hl.exe");
            try
            {
                if (!File.Exists(game)) throw new FileNotFoundException("Не найден hl.exe в папке сборки.", game);
                // The executable is started without the shell, with fixed arguments and the build
                // folder as its working directory.
                Process.Start(new ProcessStartInfo { FileName = game, Arguments = "-game cstrike", WorkingDirectory = config.RootPath, UseShellExecute = false });
                status.Text = "Counter-Strike запущен.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// On OK the launcher restarts into the chosen build, which the library already made
        /// active.
        /// </summary>
        private void OpenLibrary(object sender, EventArgs e)
        {
            using (BuildLibraryForm library = new BuildLibraryForm(registry, config))
            {
                // Cancel, or OK without a selected folder, leaves this window open on the current
                // build.
                if (library.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(library.SelectedRoot)) return;
                try
                {
                    // The folder is wrapped in quotes so a path with spaces arrives as one
                    // argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = "--build-root \"" + library.SelectedRoot + "\"",
                        WorkingDirectory = library.SelectedRoot,
                        UseShellExecute = false
                    });
                    // This window closes only after the new process starts; if Process.Start
                    // throws, it stays open and the error is shown.
                    Close();
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
            }
        }

        private void OpenWorkshop(object sender, EventArgs e)
        {
            try
            {
                // Errors while building or showing the workshop are reported instead of ending the
                // launcher.
                using (CosmeticsForm workshop = new CosmeticsForm(config)) workshop.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// The launcher is checked first: a newer launcher is applied before any build update.
        /// </summary>
        private async Task CheckUpdatesAsync()
        {
            ClientUpdateManager manager = new ClientUpdateManager(config);
            status.Text = "Проверка обновлений лаунчера…";
            UpdateResponse launcher = await manager.CheckLauncherAsync();
            // When the launcher has an update, the build check is skipped whether the user accepts
            // or declines, so a later check repeats the same order.
            if (launcher.available)
            {
                if (Ask("Доступна новая версия лаунчера " + launcher.version + ". Установить сейчас?"))
                    await manager.DownloadAndApplyLauncherAsync(this, launcher);
                return;
            }
            status.Text = "Проверка обновлений сборки…";
            UpdateResponse update = await manager.CheckAsync();
            if (update.available)
            {
                if (Ask("Доступно обновление сборки до версии " + update.version + ". Установить сейчас?"))
                    await manager.DownloadAndApplyAsync(this, update);
                // Returning here keeps the "everything up to date" message for the case where
                // neither update is available.
                return;
            }
            status.Text = "Установлены последние версии лаунчера и сборки.";
            MessageBox.Show(this, status.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async Task RepairAsync()
        {
            status.Text = "Проверка файлов сборки…";
            // A positive count ends here without a message; only zero changes reach the all-good
            // notice.
            int changes = await new ClientUpdateManager(config).RepairAsync(this);
            if (changes > 0) return;
            status.Text = "Все файлы сборки в порядке.";
            MessageBox.Show(this, status.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The window is locked while the work runs; any failure is shown, not thrown.
        /// </summary>
        private async void RunAsync(Func<Task> work)
        {
            // Disabling the whole button panel stops a second click from starting overlapping work
            // while this one is awaited.
            actions.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // RunAsync is async void, so an exception not caught here would be rethrown on the
                // UI synchronization context instead of being shown.
                await work();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // The finally block unlocks the window after a failure as well.
                UseWaitCursor = false;
                actions.Enabled = true;
            }
        }

        /// <summary>
        /// A crash report is shown once; after that it is marked handled.
        /// </summary>
        private void ShowPendingCrashReport()
        {
            try
            {
                CrashAnalyzer analyzer = new CrashAnalyzer(config.RootPath);
                CrashDiagnostic diagnostic = analyzer.FindPending();
                // Null means no unhandled crash report is waiting.
                if (diagnostic == null) return;
                // The advice depends on whether the analyzer flagged the server as going past the
                // protocol's object limit or only past this client's limit.
                string message = "Игра завершилась с ошибкой CL_EntityNum: объект " + diagnostic.EntityIndex + " при лимите клиента " + diagnostic.MaxEdicts + ".\r\n\r\n" +
                    (diagnostic.ServerProtocolOverflow
                        ? "Сервер отправляет больше объектов, чем допускает протокол GoldSrc (2047). Это ошибка сервера: выберите другой сервер."
                        : "Сервер использует больше объектов, чем поддерживает клиент сборки. Выберите другой сервер или обновите сборку.") +
                    "\r\n\r\nОтчёт: " + diagnostic.ReportPath;
                MessageBox.Show(this, message, "Отчёт о сбое", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The report is marked handled only after the box is closed; if anything before
                // this throws, it stays pending and is shown at the next start.
                analyzer.MarkHandled(diagnostic);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private bool Ask(string question)
        {
            return MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void ShowError(Exception ex)
        {
            status.Text = "Операция не выполнена.";
            // Web errors get a prefix saying the update server could not be reached; other errors
            // show their own message.
            string message = ex is System.Net.WebException ? "Сервер обновлений недоступен: " + ex.Message : ex.Message;
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
