using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DalvoNex
{
    /// <summary>
    /// Entry point: a recognised switch runs one headless test and exits the process, otherwise the
    /// main window opens.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            MelbeToPaths paths = MelbeToPaths.Create();
            // Switches are checked in this order, so --self-test wins over --connect-test, which
            // wins over --activation-test.
            if (args.Any(a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                RunHeadless(paths, () => MelbeToService.SelfTest(paths), "self-test-error.txt");
                return;
            }
            if (args.Any(a => string.Equals(a, "--connect-test", StringComparison.OrdinalIgnoreCase)))
            {
                RunHeadless(paths, () =>
                {
                    Settings settings = MelbeToService.LoadSettings(paths);
                    MelbeToService.Connect(paths, settings);
                    // Without --keep-connected the test tears the connection down again, leaving
                    // the machine as it found it.
                    if (!args.Any(a => string.Equals(a, "--keep-connected", StringComparison.OrdinalIgnoreCase)))
                    {
                        MelbeToService.Disconnect(paths, settings);
                    }
                }, "connect-test-error.txt");
                return;
            }

            int activationTest = Array.FindIndex(args, a => string.Equals(a, "--activation-test", StringComparison.OrdinalIgnoreCase));
            if (activationTest >= 0)
            {
                // The code is the argument right after the switch; when the switch is last, a
                // fixed default code is used.
                string code = args.Length > activationTest + 1 ? args[activationTest + 1] : "MELBETO-DEMO-2026";
                RunHeadless(paths, () =>
                {
                    // State is cleared first so activation starts from scratch rather than from an
                    // earlier activation.
                    MelbeToService.ClearState(paths);
                    MelbeToService.Activate(paths, MelbeToService.LoadSettings(paths), code);
                    MelbeToService.ExportProfile(paths);
                }, "activation-test-error.txt");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (sender, e) =>
            {
                MessageBox.Show(e.Exception.Message, "MelbeTo 私人节点", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm(paths));
        }

        /// <summary>
        /// Exit code 0 means success; on any exception the full exception text goes to
        /// errorFileName in the data folder and the exit code is 1.
        /// </summary>
        private static void RunHeadless(MelbeToPaths paths, Action action, string errorFileName)
        {
            try
            {
                action();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The data folder may not exist yet, and writing the error file would fail without
                // it.
                Directory.CreateDirectory(paths.DataDir);
                File.WriteAllText(System.IO.Path.Combine(paths.DataDir, errorFileName), ex.ToString(), Encoding.UTF8);
                Environment.Exit(1);
            }
        }
    }
}
