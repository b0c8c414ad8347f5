/*
 * Runs MelbeToService calls in the test process, with each test building a fresh Sandbox and
 * calling UseInProcess so the service paths resolve to that sandbox's data folder. XDG_CONFIG_HOME
 * is process-wide, so each test sets it again before it loads settings or exports a profile. The
 * CDN test probes loopback addresses against a separate cdn-edge process. The reconnect tests
 * start the core on the sandbox's free port and then compare profile files on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalvoNex.Tests
{
    /// <summary>
    /// The service calls behind the two dialogs, in this process, with the data folder in a sandbox.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void CdnSpeedTestRanksServedAddressesAndNamesTheFailedStep()
        {
            Settings settings = MelbeToService.LoadSettings(new Sandbox().UseInProcess());
            settings.cdnPort = Sandbox.FreePort();
            settings.cdnIps = new List<string> { "127.0.0.21", "127.0.0.23", "127.0.0.22" };
            // The edge takes the port first and then only the addresses it answers on, leaving out
            // 127.0.0.23.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Sandbox.Output, "cdn-edge"), settings.cdnPort + " 127.0.0.21 127.0.0.22");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process edge = Process.Start(info))
            {
                try
                {
                    // Reading the edge's first output line makes the test wait for it before any
                    // address is probed.
                    edge.StandardOutput.ReadLine();
                    List<int> done = new List<int>();
                    // The callback receives the completed count, the total and one result, and the
                    // total must be 3 on every call.
                    List<CdnSpeedResult> results = MelbeToService.FindFastestCdnIps(settings, 32, (d, total, r) => { Assert.Equal(3, total); done.Add(d); });
                    // Progress counts must arrive in order, one per address.
                    Assert.Equal(new[] { 1, 2, 3 }, done);
                    foreach (CdnSpeedResult r in new[] { results[0], results[2] })
                    {
                        Assert.True(r.available, r.status);
                        Assert.Equal("可用", r.status);
                        Assert.True(r.latencyMs > 0 && r.tlsMs > 0 && r.downloadBytesPerSecond > 0);
                    }
                    Assert.False(results[1].available);
                    // The failure status names the step that failed, here the TCP connect to the
                    // unserved address.
                    Assert.Equal("TCP 连接失败", results[1].status);
                    // Passing 1 instead of 32 yields exactly one result, and a null callback is
                    // accepted.
                    Assert.Single(MelbeToService.FindFastestCdnIps(settings, 1, null));
                }
                finally
                {
                    // Killing the edge in finally stops it even when an assertion throws.
                    edge.Kill();
                }
            }
        }

        [Fact]
        public void FormatSpeedSwitchesUnitsAt1024()
        {
            Assert.Equal("1023.0 B/s", MelbeToService.FormatSpeed(1023));
            Assert.Equal("1.0 KB/s", MelbeToService.FormatSpeed(1024));
            // 1048575 bytes is 1023.999 KB and prints as 1024.0 KB/s, so the unit is chosen from
            // the raw value before rounding.
            Assert.Equal("1024.0 KB/s", MelbeToService.FormatSpeed(1024 * 1024 - 1));
            Assert.Equal("1.5 MB/s", MelbeToService.FormatSpeed(1.5 * 1024 * 1024));
        }

        [Fact]
        public void ActivateRefusesABlankCode()
        {
            MelbeToPaths paths = new Sandbox().UseInProcess();
            // A code made only of whitespace counts as blank.
            Exception ex = Assert.Throws<InvalidOperationException>(() => MelbeToService.Activate(paths, MelbeToService.LoadSettings(paths), " "));
            Assert.Equal("请输入激活码", ex.Message);
        }

        [Fact]
        public void ReadCurrentNodeProfileReadsOnlyTheFirstProxy()
        {
            Sandbox box = new Sandbox();
            MelbeToPaths paths = box.UseInProcess();
            // Before any profile is exported, the result is null rather than an exception.
            Assert.Null(MelbeToService.ReadCurrentNodeProfile(paths));
            box.WriteActivatedState();
            MelbeToService.ExportProfile(paths);
            NodeProfileInfo info = MelbeToService.ReadCurrentNodeProfile(paths);
            Assert.Equal(new[] { "MelbeTo 私人节点", "vless", "203.0.113.10", "node.example.com", "node.example.com", "/melbeto" },
                new[] { info.name, info.type, info.server, info.servername, info.wsHost, info.wsPath });
            Assert.True(info.serverIsIp);

            // This hand-written profile has two proxies, and none of the second proxy's fields may
            // appear in the result.
            File.WriteAllText(Path.Combine(paths.ProfilesDir, "melbeto.private.yaml"),
                "proxies:\n- name: \"first\"\n  type: trojan\n  server: edge.example.com\n  ws-opts:\n    headers:\n      Host: ws.example.com\n- name: second\n  server: 203.0.113.9\n  servername: other.example.com\nrules: []\n");
            info = MelbeToService.ReadCurrentNodeProfile(paths);
            Assert.Equal("first", info.name);
            Assert.False(info.serverIsIp);
            // A missing servername comes back as an empty string, not null.
            Assert.Equal("", info.servername);
            // With servername empty, RecommendedDomain here is the Host header from ws-opts.
            Assert.Equal("ws.example.com", info.RecommendedDomain);
        }

        [Fact]
        public void ApplyServerRewritesOnlyTheServerAndReconnects()
        {
            Sandbox box = new Sandbox();
            MelbeToPaths paths = box.UseInProcess();
            Settings settings = MelbeToService.LoadSettings(paths);
            // Using the sandbox's free port lets CanConnect check a port that no other run uses.
            settings.mixedPort = box.Port;
            box.WriteActivatedState();
            string profile = MelbeToService.ExportProfile(paths);
            string before = File.ReadAllText(profile);
            try
            {
                MelbeToService.ApplyServerAndReconnect(paths, settings, "node.example.com");
                // Only the server line may change, and the rest of the profile must be
                // byte-identical.
                Assert.Equal(before.Replace("server: 203.0.113.10", "server: node.example.com"), File.ReadAllText(profile));
                Assert.False(MelbeToService.ReadCurrentNodeProfile(paths).serverIsIp);
                Assert.True(MelbeToService.CanConnect(box.Port));

                MelbeToService.ApplyCdnIpAndReconnect(paths, settings, "127.0.0.11");
                Assert.Equal("127.0.0.11", MelbeToService.ReadCurrentNodeProfile(paths).server);
                // The CDN address must reach both the private profile and the core's profile.
                Assert.Contains("server: 127.0.0.11", File.ReadAllText(paths.CoreProfilePath));
                Assert.True(MelbeToService.CanConnect(box.Port));
            }
            finally
            {
                // Disconnecting in finally stops the core even when an assertion fails.
                MelbeToService.Disconnect(paths, settings);
            }
        }

        [Fact]
        public void ApplyServerRestoresTheProfileWhenTheReconnectFails()
        {
            Sandbox box = new Sandbox();
            MelbeToPaths paths = box.UseInProcess();
            Settings settings = MelbeToService.LoadSettings(paths);
            settings.mixedPort = box.Port;
            // A core path that does not exist forces the reconnect to fail after the server has
            // been rewritten.
            settings.corePath = "core/missing-core";
            box.WriteActivatedState();
            string profile = MelbeToService.ExportProfile(paths);
            string before = File.ReadAllText(profile);
            Exception ex = Assert.Throws<FileNotFoundException>(() => MelbeToService.ApplyServerAndReconnect(paths, settings, "node.example.com"));
            Assert.Contains("missing-core", ex.Message);
            Assert.Equal(before, File.ReadAllText(profile));
            // Besides restoring the profile, the call leaves a copy of the original in
            // RollbackDir.
            Assert.Equal(before, File.ReadAllText(Path.Combine(paths.RollbackDir, "melbeto.private.yaml")));
        }
    }
}
