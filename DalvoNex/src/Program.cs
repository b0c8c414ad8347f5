/*
 * Runs the program in one of three ways: it relaunches a sibling executable, runs a test mode
 * without a window, or opens the main form. A test mode is chosen by a command-line flag and runs
 * through RunHeadless. That method exits with code 0 on success; on failure it writes the
 * exception to a named file in the data directory and exits with code 1. The paths object is
 * created once and passed to every service call and to the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalvoNex
{
    internal static class Program
    {
        /// <summary>
        /// The program only runs its own code under this file name; under any other name it tries
        /// to start this file from its own folder.
        /// </summary>
        private const string PrimaryExeName = "MelbeToAPP.exe";

        [STAThread]
        private static void Main(string[] args)
        {
            // Main stops right after a successful relaunch, so the same arguments are not handled
            // by two processes.
            if (RedirectLegacyExecutable(args)) return;

            MelbeToPaths paths = MelbeToPaths.Create();
            // Flags are matched case-insensitively and checked in this order, so only the first
            // matching mode runs.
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
                    // Without --keep-connected, the test disconnects again with the same settings.
                    if (!args.Any(a => string.Equals(a, "--keep-connected", StringComparison.OrdinalIgnoreCase)))
                        MelbeToService.Disconnect(paths, settings);
                }, "connect-test-error.txt");
                return;
            }

            if (args.Any(a => string.Equals(a, "--profile-test", StringComparison.OrdinalIgnoreCase)))
            {
                RunHeadless(paths, () =>
                {
                    Settings settings = MelbeToService.LoadSettings(paths);
                    string profile = MelbeToService.ExportProfile(paths);
                    MelbeToService.PrepareCoreProfile(paths, settings, profile);
                }, "profile-test-error.txt");
                return;
            }

            // The flag's index is kept so the argument after it can be read as the activation
            // code.
            int activationIndex = Array.FindIndex(args, a => string.Equals(a, "--activation-test", StringComparison.OrdinalIgnoreCase));
            if (activationIndex >= 0)
            {
                // Example: "--activation-test ABC" gives code ABC; if the flag is the last
                // argument, the fixed demo code is used.
                string code = args.Length > activationIndex + 1 ? args[activationIndex + 1] : "MELBETO-DEMO-2026";
                RunHeadless(paths, () =>
                {
                    // State is cleared first, so activation always starts from an empty state.
                    MelbeToService.ClearState(paths);
                    MelbeToService.Activate(paths, MelbeToService.LoadSettings(paths), code);
                    MelbeToService.ExportProfile(paths);
                }, "activation-test-error.txt");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread are shown in a message box rather than ending
            // the process.
            Application.ThreadException += (sender, e) =>
            {
                MessageBox.Show(e.Exception.Message, "MelbeToAPP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm(paths));
        }

        /// <summary>
        /// Returns true only after starting the primary executable. It returns false if the program
        /// already runs under that name, if the file is missing, or on any exception, and Main then
        /// carries on.
        /// </summary>
        private static bool RedirectLegacyExecutable(string[] args)
        {
            try
            {
                string current = Application.ExecutablePath;
                string currentName = Path.GetFileName(current);
                if (string.Equals(currentName, PrimaryExeName, StringComparison.OrdinalIgnoreCase))
                    return false;

                string primary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PrimaryExeName);
                if (!File.Exists(primary)) return false;
                if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(primary), StringComparison.OrdinalIgnoreCase))
                    return false;

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = primary;
                info.UseShellExecute = true;
                // Each argument is quoted separately, so the new process gets the same argument
                // list.
                info.Arguments = String.Join(" ", args.Select(QuoteProcessArg).ToArray());
                Process.Start(info);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string QuoteProcessArg(string value)
        {
            // An empty argument becomes a pair of quotes, which keeps it in the list.
            if (String.IsNullOrEmpty(value)) return "\"\"";
            if (value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return value;
            // Backslashes are literal unless they come before a quote, so only those runs, and a
            // run before the closing quote, are doubled.
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Example: my dir\ becomes "my dir\\", because without the doubled backslash the final
            // one would escape the closing quote.
            return "\"" + Regex.Replace(escaped, "(\\\\+)\\z", "$1$1") + "\"";
        }

        private static void RunHeadless(MelbeToPaths paths, Action action, string errorFileName)
        {
            try
            {
                action();
                // Environment.Exit ends the process at once with the given exit code.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The data directory may not exist yet when the failure happens.
                Directory.CreateDirectory(paths.DataDir);
                File.WriteAllText(Path.Combine(paths.DataDir, errorFileName), ex.ToString(), Encoding.UTF8);
                Environment.Exit(1);
            }
        }
    }
}
