using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DalvoNex.Tests
{
    /// <summary>
    /// A copy of the program (exe, config, core stand-in) in a temp folder with its own HOME, so a
    /// run has its own data folder, Mono registry and a free mixedPort.
    /// </summary>
    internal sealed class Sandbox
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Home;
        public readonly string App;
        public readonly string Data;
        public readonly int Port = FreePort();

        public Sandbox()
        {
            string root = Path.Combine(Path.GetTempPath(), "melbeto-" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(root, "home");
            App = Path.Combine(root, "app");
            Data = Path.Combine(Home, ".config", "DalvoNex");
            Directory.CreateDirectory(Data);
            foreach (string dir in new[] { "config", "core" })
            {
                Directory.CreateDirectory(Path.Combine(App, dir));
                foreach (string file in Directory.GetFiles(Path.Combine(Output, dir)))
                    File.Copy(file, Path.Combine(App, dir, Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(Output, "MelbeToAPP.exe"), Path.Combine(App, "MelbeToAPP.exe"));
            string settings = Path.Combine(App, "config", "settings.json");
            File.WriteAllText(settings, Regex.Replace(File.ReadAllText(settings), @"""mixedPort"": \d+", @"""mixedPort"": " + Port));
        }

        /// <summary>
        /// Points this process's ApplicationData at the sandbox and returns the paths the program
        /// would build; its BaseDir stays the test output, which holds config and the core.
        /// </summary>
        public MelbeToPaths UseInProcess()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            return MelbeToPaths.Create();
        }

        public void WriteActivatedState()
        {
            File.WriteAllText(Path.Combine(Data, "state.json"), "{\"activated\":true}");
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Data, name));
        }

        public int Run(string exeName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(App, exeName) + "\" " + String.Join(" ", args));
            info.UseShellExecute = false;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            using (Process process = Process.Start(info))
            {
                if (!process.WaitForExit(60000)) process.Kill();
                return process.ExitCode;
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
