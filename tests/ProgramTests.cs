/*
 * Runs the application's headless switches in a sandbox. Each test checks the exit code, 0 on
 * success and 1 on failure, and the files the run leaves behind, including the named error file a
 * failing switch writes.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace DalvoNex.Tests
{
    /// <summary>
    /// Each headless switch, run as a user runs it: mono MelbeToAPP.exe with a private HOME.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesOnTheOutputAndNamesAMissingSettingsFile()
        {
            Sandbox box = new Sandbox();
            // Passes first on the untouched sandbox, so the later failure comes from the deleted
            // settings file alone.
            Assert.Equal(0, box.Run("MelbeToAPP.exe", "--self-test"));
            File.Delete(Path.Combine(box.App, "config", "settings.json"));
            Assert.Equal(1, box.Run("MelbeToAPP.exe", "--self-test"));
            Assert.Contains("settings.json", box.Read("self-test-error.txt"));
        }

        [Fact]
        public void ActivationTestRefusesUnlistedCodesAndClearsEarlierState()
        {
            Sandbox box = new Sandbox();
            box.WriteActivatedState();
            Assert.Equal(1, box.Run("MelbeToAPP.exe", "--activation-test"));
            Assert.Contains("激活码无效", box.Read("activation-test-error.txt"));
            // A refused activation still removes state written before it.
            Assert.False(File.Exists(Path.Combine(box.Data, "state.json")));
            Assert.Equal(1, box.Run("MelbeToAPP.exe", "--activation-test", "SOMECODE"));
            Assert.Contains("激活码无效", box.Read("activation-test-error.txt"));
        }

        [Fact]
        public void ProfileTestNeedsActivationThenWritesTheCoreProfile()
        {
            Sandbox box = new Sandbox();
            Assert.Equal(1, box.Run("MelbeToAPP.exe", "--profile-test"));
            Assert.Contains("尚未激活", box.Read("profile-test-error.txt"));
            box.WriteActivatedState();
            Assert.Equal(0, box.Run("MelbeToAPP.exe", "--profile-test"));
            // The exported copy keeps the private profile's file name.
            Assert.True(File.Exists(Path.Combine(box.Data, "profiles", "melbeto.private.yaml")));
            string core = box.Read("core.yaml");
            // The two prepended lines come first, carrying the sandbox port.
            Assert.StartsWith("mixed-port: " + box.Port + "\nmode: global\n", core);
            Assert.Contains("server: 203.0.113.10", core);
        }

        [Fact]
        public void ConnectTestStartsTheCoreSetsTheProxyAndCleansUp()
        {
            Sandbox box = new Sandbox();
            box.WriteActivatedState();
            // The file where the runtime keeps the current user's Internet Settings values as XML
            // under the private home.
            string registry = Path.Combine(box.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "internet settings", "values.xml");
            // --keep-connected leaves the core running and the proxy on, so the next assertions
            // can see them.
            Assert.Equal(0, box.Run("MelbeToAPP.exe", "--connect-test", "--keep-connected"));
            // The recorded pid must belong to the proxy-core process.
            Assert.Contains("proxy-core", File.ReadAllText("/proc/" + box.Read("core.pid").Trim() + "/cmdline"));
            Assert.True(MelbeToService.CanConnect(box.Port));
            Assert.Matches("ProxyEnable\"\\s+type=\"int\">1<", File.ReadAllText(registry));
            Assert.Contains("127.0.0.1:" + box.Port, File.ReadAllText(registry));

            // After a run without --keep-connected, the pid file must be gone, the port closed and
            // ProxyEnable back to 0.
            Assert.Equal(0, box.Run("MelbeToAPP.exe", "--connect-test"));
            Assert.False(File.Exists(Path.Combine(box.Data, "core.pid")));
            Assert.False(MelbeToService.CanConnect(box.Port));
            Assert.Matches("ProxyEnable\"\\s+type=\"int\">0<", File.ReadAllText(registry));

            File.Delete(Path.Combine(box.App, "core", "proxy-core"));
            // With the core program deleted, GetCorePath's error names its path.
            Assert.Equal(1, box.Run("MelbeToAPP.exe", "--connect-test"));
            Assert.Contains("proxy-core", box.Read("connect-test-error.txt"));
        }

        [Fact]
        public void CopyUnderAnotherNameHandsOffToMelbeToApp()
        {
            Sandbox box = new Sandbox();
            File.Copy(Path.Combine(box.App, "MelbeToAPP.exe"), Path.Combine(box.App, "OldName.exe"));
            File.Delete(Path.Combine(box.App, "config", "settings.json"));
            // The copy exits 0 at once; only MelbeToAPP.exe, started with --self-test, fails and
            // writes the error file.
            Assert.Equal(0, box.Run("OldName.exe", "--self-test"));
            string error = Path.Combine(box.Data, "self-test-error.txt");
            // Polls up to 300 times at 100 ms, 30 seconds in all, for the file to appear. It then
            // waits 200 ms more so the write can finish before the file is read.
            for (int i = 0; i < 300 && !File.Exists(error); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Contains("settings.json", File.ReadAllText(error));
        }
    }
}
