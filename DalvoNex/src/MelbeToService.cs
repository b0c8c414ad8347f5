/*
 * Holds the synchronous operations behind both windows and the headless switches. These cover
 * loading settings, checking an activation code against stored SHA-256 hashes, exporting and
 * rewriting the node profile, starting and stopping the proxy core, and switching the per-user
 * system proxy. Activate writes the state file that ExportProfile requires, and ExportProfile
 * makes the copy that Connect and ApplyServerAndReconnect read. The core's process id is kept in a
 * file so StopCore can find it in a later call or run. Profiles are read as plain lines by
 * FindFirstProxyKey, not by a YAML parser, and FindFastestCdnIps times addresses through TCP, TLS
 * and a short HTTPS download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DalvoNex
{
    /// <summary>
    /// config/settings.json. corePath is relative to the executable's folder unless absolute.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Public fields, so JavaScriptSerializer fills them by JSON name. Keys missing from the
        /// file keep their defaults, null or 0.
        /// </summary>
        public string corePath;
        public int mixedPort;
        public List<string> cdnIps;
        public int cdnPort;
        public string cdnHost;
        public string cdnPath;
    }

    internal sealed class CdnSpeedResult
    {
        public string ip;
        public bool available;
        public int latencyMs;
        public int tlsMs;
        public double downloadBytesPerSecond;
        public string status;
    }

    internal sealed class NodeProfileInfo
    {
        public string name;
        public string type;
        public string server;
        public string servername;
        public string wsHost;
        public string wsPath;
        public bool serverIsIp;

        /// <summary>
        /// Prefers the TLS servername, then the WebSocket Host header, and falls back to an empty
        /// string.
        /// </summary>
        public string RecommendedDomain
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(servername)) return servername;
                return String.IsNullOrWhiteSpace(wsHost) ? "" : wsHost;
            }
        }
    }

    /// <summary>
    /// Activation, the node profile, the proxy core and the system proxy, and the CDN speed test.
    /// Every call is synchronous; the forms run them on the thread pool.
    /// </summary>
    internal static class MelbeToService
    {
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Used both as the start-up wait in Connect and as the wait for a killed core in StopCore.
        /// </summary>
        private const int CoreStartMs = 5000;
        private const int CdnTimeoutMs = 2000;
        private const int CdnDownloadMs = 2000;
        /// <summary>
        /// 4 MiB is 4,194,304 bytes. A download stops at this size or after CdnDownloadMs,
        /// whichever comes first.
        /// </summary>
        private const long CdnDownloadBytes = 4L * 1024 * 1024;

        public static Settings LoadSettings(MelbeToPaths paths)
        {
            // The message carries the full path, which the self-test error file is expected to
            // name.
            if (!File.Exists(paths.SettingsPath)) throw new FileNotFoundException("找不到设置文件：" + paths.SettingsPath, paths.SettingsPath);
            return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(paths.SettingsPath, Encoding.UTF8));
        }

        public static void SelfTest(MelbeToPaths paths)
        {
            // Each check throws on failure: the core program must be present, the activation list
            // must be readable with a codes entry, the private profile's first proxy must be
            // complete, and the data folder must be writable, which is shown by creating and
            // deleting a probe file.
            GetCorePath(paths, LoadSettings(paths));
            ReadActivationHashes(paths);
            NodeProfileInfo node = ReadNode(paths.PrivateProfilePath);
            if (node == null || String.IsNullOrWhiteSpace(node.name) || String.IsNullOrWhiteSpace(node.type) || String.IsNullOrWhiteSpace(node.server))
                throw new InvalidDataException("私有节点配置缺少 name、type 或 server：" + paths.PrivateProfilePath);
            Directory.CreateDirectory(paths.DataDir);
            string probe = Path.Combine(paths.DataDir, "self-test.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }

        public static void Activate(MelbeToPaths paths, Settings settings, string code)
        {
            if (String.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("请输入激活码");
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Codes are trimmed and upper-cased before hashing, so " abc " and "ABC" match the
                // same stored hash. The digest becomes 64 lower-case hex characters.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant()));
                hash = String.Concat(digest.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
            // Listed hashes are compared ignoring case, so upper-case hex in the list also
            // matches.
            if (!ReadActivationHashes(paths).Any(h => string.Equals(h, hash, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("激活码无效");
            Directory.CreateDirectory(paths.DataDir);
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["activated"] = true;
            state["codeHash"] = hash;
            // The round-trip format records the UTC time in ISO 8601.
            state["activatedAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // IsActivated reads back only the activated flag. The hash and the time are stored but
            // never checked.
            File.WriteAllText(paths.StatePath, new JavaScriptSerializer().Serialize(state), Encoding.UTF8);
        }

        public static void ClearState(MelbeToPaths paths)
        {
            // Removes the activation state and the exported profile, so the next export copies the
            // private profile afresh.
            foreach (string path in new[] { paths.StatePath, GetExportedProfilePath(paths) })
            {
                // .NET Framework's File.Delete throws when the folder is missing.
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Copies the private profile into the profiles folder once; later calls keep the exported
        /// copy, so an edited server survives.
        /// </summary>
        public static string ExportProfile(MelbeToPaths paths)
        {
            // Export is refused until Activate has written a state file with activated set to
            // true.
            if (!IsActivated(paths)) throw new InvalidOperationException("尚未激活");
            string exported = GetExportedProfilePath(paths);
            if (!File.Exists(exported))
            {
                Directory.CreateDirectory(paths.ProfilesDir);
                File.Copy(paths.PrivateProfilePath, exported);
            }
            return exported;
        }

        public static void PrepareCoreProfile(MelbeToPaths paths, Settings settings, string profile)
        {
            Directory.CreateDirectory(paths.DataDir);
            // Puts two lines in front of the profile text, the local mixed port from settings and
            // global mode. Example: port 7890 gives "mixed-port: 7890", then "mode: global", then
            // the profile.
            string text = "mixed-port: " + settings.mixedPort.ToString(CultureInfo.InvariantCulture) + "\nmode: global\n" + File.ReadAllText(profile, Encoding.UTF8);
            // UTF-8 without a byte order mark, so the file starts exactly with "mixed-port:".
            File.WriteAllText(paths.CoreProfilePath, text, new UTF8Encoding(false));
        }

        public static void Connect(MelbeToPaths paths, Settings settings)
        {
            // Stops any core recorded in the pid file first, so a reconnect never leaves two cores
            // competing for the port.
            StopCore(paths);
            PrepareCoreProfile(paths, settings, ExportProfile(paths));
            string core = GetCorePath(paths, settings);
            Directory.CreateDirectory(paths.CoreDataDir);
            // Paths are quoted so folders containing spaces stay single arguments.
            ProcessStartInfo info = new ProcessStartInfo(core, "-d \"" + paths.CoreDataDir + "\" -f \"" + paths.CoreProfilePath + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process process = Process.Start(info);
            // The pid file is written before the port check, so StopCore can kill this process if
            // start-up fails.
            File.WriteAllText(paths.CorePidPath, process.Id.ToString(CultureInfo.InvariantCulture));
            Stopwatch watch = Stopwatch.StartNew();
            // Polls the loopback port every 100 ms. It gives up when the process exits or 5000 ms
            // pass, and stops the core before throwing.
            while (!CanConnect(settings.mixedPort))
            {
                if (process.HasExited || watch.ElapsedMilliseconds > CoreStartMs)
                {
                    StopCore(paths);
                    throw new InvalidOperationException("代理核心没有在 127.0.0.1:" + settings.mixedPort.ToString(CultureInfo.InvariantCulture) + " 上启动");
                }
                System.Threading.Thread.Sleep(100);
            }
            // The system proxy is switched on only after the core accepts connections. It is set
            // in the current user's Internet Settings.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "127.0.0.1:" + settings.mixedPort.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static void Disconnect(MelbeToPaths paths, Settings settings)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
            {
                // Only ProxyEnable is cleared, and ProxyServer keeps its value. The proxy is
                // switched off before the core is stopped.
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            StopCore(paths);
        }

        /// <summary>
        /// Tests the first maxCount candidates one after another: TCP connect, TLS handshake, then a
        /// short HTTPS download. progress is called after each address.
        /// </summary>
        public static List<CdnSpeedResult> FindFastestCdnIps(Settings settings, int maxCount, Action<int, int, CdnSpeedResult> progress)
        {
            // A null cdnIps list yields no results. Take keeps the settings order, so maxCount 10
            // of 25 addresses tests the first 10.
            List<string> ips = (settings.cdnIps ?? new List<string>()).Take(maxCount).ToList();
            List<CdnSpeedResult> results = new List<CdnSpeedResult>();
            for (int i = 0; i < ips.Count; i++)
            {
                // Addresses are tested one at a time, each taking up to several seconds of
                // timeouts. Results stay in candidate order, unsorted.
                CdnSpeedResult result = TestCdnIp(settings, ips[i]);
                results.Add(result);
                // progress receives the number done, the total and the latest result.
                if (progress != null) progress(i + 1, ips.Count, result);
            }
            return results;
        }

        public static void ApplyCdnIpAndReconnect(MelbeToPaths paths, Settings settings, string ip)
        {
            ApplyServerAndReconnect(paths, settings, ip);
        }

        public static string FormatSpeed(double bytesPerSecond)
        {
            // Uses binary units: 1536 gives "1.5 KB/s" and 3,145,728 gives "3.0 MB/s".
            if (bytesPerSecond < 1024) return bytesPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " B/s";
            if (bytesPerSecond < 1024 * 1024) return (bytesPerSecond / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB/s";
            return (bytesPerSecond / (1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        }

        /// <summary>
        /// The exported profile's first proxy, or null when nothing has been exported.
        /// </summary>
        public static NodeProfileInfo ReadCurrentNodeProfile(MelbeToPaths paths)
        {
            string exported = GetExportedProfilePath(paths);
            return File.Exists(exported) ? ReadNode(exported) : null;
        }

        /// <summary>
        /// Writes server into the exported profile's first proxy and reconnects. On failure the
        /// profile copied into the rollback folder goes back, a reconnect is tried once more, and
        /// the first error is thrown.
        /// </summary>
        public static void ApplyServerAndReconnect(MelbeToPaths paths, Settings settings, string server)
        {
            // Requires activation. The exported copy, not the private profile, is the file that
            // gets edited.
            string profile = ExportProfile(paths);
            Directory.CreateDirectory(paths.RollbackDir);
            string backup = Path.Combine(paths.RollbackDir, Path.GetFileName(profile));
            // Overwrites any earlier backup, so the rollback holds the profile as it was just
            // before this edit.
            File.Copy(profile, backup, true);
            try
            {
                string[] lines = File.ReadAllLines(profile, Encoding.UTF8);
                int index = FindFirstProxyKey(lines, "server");
                if (index < 0) throw new InvalidDataException("节点配置里没有 server：" + profile);
                lines[index] = lines[index].Substring(0, lines[index].IndexOf("server:", StringComparison.Ordinal)) + "server: " + server;
                // Lines are rejoined with \n plus a final \n, so CRLF endings become LF.
                File.WriteAllText(profile, String.Join("\n", lines) + "\n", new UTF8Encoding(false));
                Disconnect(paths, settings);
                Connect(paths, settings);
            }
            catch
            {
                // Runs for any failure, including a missing server key where the file was never
                // changed.
                File.Copy(backup, profile, true);
                try
                {
                    // A failure of this reconnect is swallowed, so the caller sees the original
                    // error.
                    Connect(paths, settings);
                }
                catch
                {
                }
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        private static CdnSpeedResult TestCdnIp(Settings settings, string ip)
        {
            // The status is set to the step about to run, so an early return or an exception
            // leaves it naming the step that failed.
            CdnSpeedResult result = new CdnSpeedResult { ip = ip, status = "TCP 连接失败" };
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    // A malformed address makes Parse throw, which ends the test at the TCP step.
                    // A connect not finished within 2000 ms returns at the same step.
                    if (!client.ConnectAsync(IPAddress.Parse(ip), settings.cdnPort).Wait(CdnTimeoutMs)) return result;
                    // At least 1 ms, so a measured connect is never reported as zero.
                    result.latencyMs = Math.Max(1, (int)watch.ElapsedMilliseconds);
                    result.status = "TLS 握手失败";
                    client.ReceiveTimeout = CdnTimeoutMs;
                    client.SendTimeout = CdnTimeoutMs;
                    // The certificate is not checked: the handshake is only timed.
                    using (SslStream ssl = new SslStream(client.GetStream(), false, delegate { return true; }))
                    {
                        watch.Restart();
                        // cdnHost is the server name sent in the TLS handshake.
                        ssl.AuthenticateAsClient(settings.cdnHost);
                        result.tlsMs = Math.Max(1, (int)watch.ElapsedMilliseconds);
                        result.status = "下载失败";
                        // A minimal HTTP/1.1 GET. Connection: close lets the server end the
                        // stream, so Read returns 0 after the body.
                        byte[] request = Encoding.ASCII.GetBytes("GET " + settings.cdnPath + " HTTP/1.1\r\nHost: " + settings.cdnHost + "\r\nConnection: close\r\n\r\n");
                        ssl.Write(request);
                        byte[] buffer = new byte[65536];
                        long bytes = 0;
                        int read;
                        watch.Restart();
                        // Reads until 2000 ms pass, 4 MiB arrive or the stream ends. The limits
                        // are checked before each read, so the last read can overshoot the size
                        // limit by up to one 64 KiB buffer, or the time limit by one blocking
                        // read.
                        while (watch.ElapsedMilliseconds < CdnDownloadMs && bytes < CdnDownloadBytes && (read = ssl.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The first chunk must contain " 200" within its first 16 bytes, as in
                            // "HTTP/1.1 200 OK". Any other status ends the test as a download
                            // failure.
                            if (bytes == 0 && !Encoding.ASCII.GetString(buffer, 0, Math.Min(read, 16)).Contains(" 200")) return result;
                            bytes += read;
                        }
                        if (bytes == 0) return result;
                        // Header bytes are counted too. Example: 3,000,000 bytes in 1.5 s gives
                        // 2,000,000 B/s. The 0.001 s floor avoids dividing by zero.
                        result.downloadBytesPerSecond = bytes / Math.Max(0.001, watch.Elapsed.TotalSeconds);
                        result.available = true;
                        result.status = "可用";
                    }
                }
            }
            catch
            {
                // The status already names the step that failed.
            }
            return result;
        }

        /// <summary>
        /// The core program's full path; throws naming it when it is missing.
        /// </summary>
        private static string GetCorePath(MelbeToPaths paths, Settings settings)
        {
            // Path.Combine returns corePath itself when it is absolute. A null corePath leaves
            // just the base folder, which File.Exists rejects.
            string core = Path.Combine(paths.BaseDir, settings.corePath ?? "");
            if (!File.Exists(core)) throw new FileNotFoundException("找不到代理核心：" + core, core);
            return core;
        }

        private static string GetExportedProfilePath(MelbeToPaths paths)
        {
            // Uses the private profile's file name, placed inside ProfilesDir.
            return Path.Combine(paths.ProfilesDir, Path.GetFileName(paths.PrivateProfilePath));
        }

        private static List<string> ReadActivationHashes(MelbeToPaths paths)
        {
            // Expects a JSON object whose codes array holds the hashes. A missing file makes
            // ReadAllText throw.
            Dictionary<string, List<string>> db = new JavaScriptSerializer().Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(paths.ActivationDbPath, Encoding.UTF8));
            List<string> codes;
            if (db == null || !db.TryGetValue("codes", out codes) || codes == null) throw new InvalidDataException("激活码列表缺少 codes：" + paths.ActivationDbPath);
            return codes;
        }

        private static bool IsActivated(MelbeToPaths paths)
        {
            if (!File.Exists(paths.StatePath)) return false;
            Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(paths.StatePath, Encoding.UTF8));
            object activated;
            // Only a JSON boolean true counts. A string "true" or a missing key means not
            // activated.
            return state != null && state.TryGetValue("activated", out activated) && true.Equals(activated);
        }

        private static void StopCore(MelbeToPaths paths)
        {
            if (!File.Exists(paths.CorePidPath)) return;
            int pid;
            // A pid that does not parse is skipped, but the file is still removed below.
            if (int.TryParse(File.ReadAllText(paths.CorePidPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
            {
                try
                {
                    using (Process process = Process.GetProcessById(pid))
                    {
                        // Kills whatever process now holds the recorded id and waits up to 5000 ms
                        // for it to exit.
                        process.Kill();
                        process.WaitForExit(CoreStartMs);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
                {
                    // The core has already ended.
                }
            }
            // Reached after a kill, or when the core had already ended. Any other exception from
            // the kill propagates and leaves the pid file in place.
            File.Delete(paths.CorePidPath);
        }

        internal static bool CanConnect(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A blocking loopback connect. Only a SocketException counts as not listening;
                    // any other exception propagates.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static NodeProfileInfo ReadNode(string profilePath)
        {
            string[] lines = File.ReadAllLines(profilePath, Encoding.UTF8);
            // Returns null when the first proxy has no name line. Other missing keys come back as
            // empty strings.
            if (FindFirstProxyKey(lines, "name") < 0) return null;
            NodeProfileInfo info = new NodeProfileInfo();
            info.name = ReadFirstProxyValue(lines, "name");
            info.type = ReadFirstProxyValue(lines, "type");
            info.server = ReadFirstProxyValue(lines, "server");
            info.servername = ReadFirstProxyValue(lines, "servername");
            info.wsPath = ReadFirstProxyValue(lines, "path");
            // Key matching is case-sensitive, so only a capitalised Host header is read.
            info.wsHost = ReadFirstProxyValue(lines, "Host");
            IPAddress address;
            // An empty server or a host name gives false.
            info.serverIsIp = IPAddress.TryParse(info.server, out address);
            return info;
        }

        private static string ReadFirstProxyValue(string[] lines, string key)
        {
            int index = FindFirstProxyKey(lines, key);
            if (index < 0) return "";
            string line = lines[index];
            return line.Substring(line.IndexOf(key + ":", StringComparison.Ordinal) + key.Length + 1).Trim().Trim('"', '\'');
        }

        /// <summary>
        /// The line of key inside the first entry of the top-level proxies list, or -1. Nested keys
        /// such as ws-opts' path and headers' Host count as the entry's own.
        /// </summary>
        private static int FindFirstProxyKey(string[] lines, string key)
        {
            // Only an unindented "proxies:" line starts the search, though trailing spaces are
            // allowed.
            int index = Array.FindIndex(lines, l => l.TrimEnd() == "proxies:");
            if (index < 0) return -1;
            int itemIndent = -1;
            for (index++; index < lines.Length; index++)
            {
                string text = lines[index].Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) continue;
                // Indentation counts leading whitespace characters, spaces and tabs alike.
                int indent = lines[index].Length - lines[index].TrimStart().Length;
                bool item = text.StartsWith("- ", StringComparison.Ordinal);
                // Any unindented key after the list ends the proxies section.
                if (indent == 0 && !item) return -1;
                // A dash at or left of the first item's indent starts the second proxy, so the
                // search stops there. Deeper dashes inside the first entry belong to nested lists
                // and are passed over.
                if (item && itemIndent >= 0 && indent <= itemIndent) return -1;
                if (item)
                {
                    if (itemIndent < 0) itemIndent = indent;
                    // The dash is removed so a key on the item line itself, such as "- name: a",
                    // can match.
                    text = text.Substring(2).TrimStart();
                }
                if (itemIndent >= 0 && text.StartsWith(key + ":", StringComparison.Ordinal)) return index;
            }
            return -1;
        }
    }
}
