/*
 * Program entry point that chooses a mode from the command-line arguments. The self-test and the
 * three cosmetics commands run before any window setup, print to the console and return 0 or 1.
 * Every other start resolves a build folder, gives CoreStartupBridge the chance to migrate and
 * relaunch, and otherwise runs MainForm for that folder. A startup error in window mode is shown
 * in a message box and gives exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ValsaLor
{
    internal static class Program
    {
        /// <summary>
        /// The cosmetics commands and --self-test run without a window and return 0 on success.
        /// Any other start opens the launcher for --build-root DIR, or for the active build.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Only a single "--self-test" argument selects this mode.
            if (args.Length == 1 && args[0] == "--self-test") return RunSelfTests();
            // The expected shape is exactly "--cosmetics-prepare-update --root C:\Build" or the
            // reapply form, with the folder in args[2]; any other shape falls through to window
            // mode.
            if (args.Length == 3 && args[1] == "--root" && (args[0] == "--cosmetics-prepare-update" || args[0] == "--cosmetics-reapply-after-update"))
            {
                return RunCosmeticsCommand(delegate
                {
                    CosmeticManager manager = new CosmeticManager(args[2]);
                    if (args[0] == "--cosmetics-prepare-update") manager.PrepareForUpdate();
                    else manager.ReapplyAfterUpdate();
                });
            }
            // The updater of older builds starts this one with the build folder as its working
            // folder.
            if (args.Length == 1 && args[0] == "--cosmetics-restore-all")
                return RunCosmeticsCommand(delegate { new CosmeticManager(Environment.CurrentDirectory).RestoreAll(); });

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                BuildRegistry registry = new BuildRegistry();
                // An explicit folder is made absolute with its trailing separators removed, so
                // "D:\Build\" becomes "D:\Build". Without one, the registry picks the folder
                // starting from the executable's directory.
                string root = args.Length == 2 && args[0] == "--build-root"
                    ? Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : registry.ResolveStartupRoot(AppDomain.CurrentDomain.BaseDirectory);
                // When the bridge has relaunched, this process exits with 0 without opening a
                // window.
                if (CoreStartupBridge.TryMigrateAndRelaunch(registry, root)) return 0;
                Application.Run(new MainForm(registry, root));
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DorviRa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// A failed command writes only its message to stderr and returns 1.
        /// </summary>
        private static int RunCosmeticsCommand(Action command)
        {
            try
            {
                command();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs every self-test, prints each result and fails if any of them failed.
        /// </summary>
        private static int RunSelfTests()
        {
            // The &= operator does not short-circuit, so every check runs and prints even after an
            // earlier one fails.
            bool passed = true;
            passed &= Check("CrashAnalyzer", CrashAnalyzer.RunSelfTest);
            passed &= Check("BuildRegistry", BuildRegistry.RunSelfTest);
            passed &= Check("ClientUpdateManager", ClientUpdateManager.RunSelfTest);
            passed &= Check("CoreStartupBridge", CoreStartupBridge.RunSelfTest);
            passed &= Check("CosmeticManager", CosmeticManager.RunSelfTest);
            passed &= Check("CosmeticsForm", RunLayoutSelfTest);
            Console.WriteLine(passed ? "Все проверки пройдены." : "Есть непройденные проверки.");
            return passed ? 0 : 1;
        }

        /// <summary>
        /// A thrown exception counts as a failure and is printed in full.
        /// </summary>
        private static bool Check(string name, Func<int> test)
        {
            try
            {
                int code = test();
                Console.WriteLine(name + ": " + (code == 0 ? "OK" : "ошибка, код " + code));
                return code == 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(name + ": " + ex);
                return false;
            }
        }

        /// <summary>
        /// The workshop window is laid out for an empty temporary build folder.
        /// </summary>
        private static int RunLayoutSelfTest()
        {
            // The "N" format gives 32 hex digits, so each run gets its own folder.
            string root = Path.Combine(Path.GetTempPath(), "DorviRaLayoutTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                using (CosmeticsForm form = new CosmeticsForm(new LauncherConfig { RootPath = root, BuildName = "Layout Test" }))
                {
                    // Show creates the window and its controls so the layout can be checked on
                    // real sizes.
                    form.Show();
                    form.RunLayoutSelfTest();
                    form.Close();
                }
                return 0;
            }
            finally
            {
                // The temporary folder is deleted recursively even when the test throws; the using
                // block has already disposed the form by then.
                Directory.Delete(root, true);
            }
        }
    }
}
