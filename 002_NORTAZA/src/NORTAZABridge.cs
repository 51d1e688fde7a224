/*
 * Connects this Rhino process to a separate bridge program through files under a per-user data
 * folder and a localhost HTTP status probe. Initialize only computes paths. Start then creates the
 * folders, settles the config file, launches the bridge executable if it does not answer, and
 * writes this process id into the heartbeat file. Tick, called repeatedly by a timer, reprobes the
 * bridge every BridgeCheckTicks calls and keeps the heartbeat claimed only while no other live
 * Rhino process holds it. While this process holds it, Tick mirrors fresh bridge status into the
 * shared State and imports at most one inbox job. Stop gives up the claim, and listeners learn of
 * State changes through Changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Rhino;

namespace NORTAZA
{
    /// <summary>
    /// Cross-platform bridge transport. Rhino-side: heartbeat election, inbox polling,
    /// and import queueing.
    /// </summary>
    public sealed class NORTAZABridgeState
    {
        /// <summary>
        /// True while the heartbeat file holds this process id, as last seen by Tick, MakeActive or
        /// Stop.
        /// </summary>
        public bool Active;
        public string Status = "idle";
        public string Asset = "";
        public string Message = "";
        public string Time = "";
        /// <summary>
        /// Result of the last EnsureBridgeRunning call; it stays true until Start probes the
        /// bridge.
        /// </summary>
        public bool Online = true;
    }

    public static class NORTAZABridge
    {
        public const string Software = "rhino";
        public const int BridgePort = 46328;
        public const double TickIntervalSeconds = 1.0;
        /// <summary>
        /// A status file whose "ts" is more than this many seconds behind the current clock is
        /// ignored.
        /// </summary>
        private const double StatusFreshSeconds = 10.0;
        /// <summary>
        /// Counted in Tick calls, so at the one-second TickIntervalSeconds the bridge is probed
        /// about every ten seconds.
        /// </summary>
        private const int BridgeCheckTicks = 10;

        public static readonly NORTAZABridgeState State = new NORTAZABridgeState();
        /// <summary>
        /// Written to and compared against the heartbeat file to tell this Rhino instance apart
        /// from others.
        /// </summary>
        private static readonly int MyPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// UTF-8 without a byte-order mark, so the heartbeat and config files hold only their text.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static string _bridgeDir;
        private static string _inboxDir;
        private static string _heartbeatFile;
        private static string _statusFile;
        private static string _configFile;
        private static string _bridgeExe;
        private static bool _started;
        /// <summary>
        /// Set for the length of one Tick so that a second call arriving before it finishes returns
        /// at once.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Key of the last status applied by ApplyBridgeStatus; a repeated key is skipped.
        /// </summary>
        private static string _lastStageKey;
        /// <summary>
        /// Ticks since the last bridge probe; compared with BridgeCheckTicks.
        /// </summary>
        private static int _sinceCheck;

        public static event EventHandler Changed;

        public static string BridgeDirectory { get { return _bridgeDir; } }

        /// <summary>
        /// Only builds paths and creates nothing on disk; Start returns early unless this has run
        /// first.
        /// </summary>
        public static void Initialize(string pluginDirectory)
        {
            _bridgeDir = AppDataDir();
            // The inbox is a directory of job files, while the heartbeat path is a single file
            // named after Software.
            _inboxDir = Path.Combine(_bridgeDir, "inbox", Software);
            _heartbeatFile = Path.Combine(_bridgeDir, "heartbeat", Software);
            _statusFile = Path.Combine(_bridgeDir, "status", "rhino.json");
            _configFile = Path.Combine(_bridgeDir, "config", "rhino.json");
            string exeName = NORTAZAPlatform.IsWindows ? "NORTAZABridge.exe" : "NORTAZABridge";
            _bridgeExe = FindBridgeExe(pluginDirectory, exeName);
        }

        /// <summary>
        /// Tries the plugin folder, its Bridge subfolder, then its parent folder, and returns the
        /// first path that exists. When none exists it still returns the first candidate, so
        /// callers must check existence themselves, as EnsureBridgeRunning does.
        /// </summary>
        private static string FindBridgeExe(string pluginDirectory, string name)
        {
            if (string.IsNullOrEmpty(pluginDirectory))
                return null;

            string[] candidates = new[]
            {
                Path.Combine(pluginDirectory, name),
                Path.Combine(pluginDirectory, "Bridge", name),
                Path.Combine(Path.GetDirectoryName(pluginDirectory) ?? pluginDirectory, name),
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                    return candidate;
            }
            return candidates[0];
        }

        /// <summary>
        /// Windows: %APPDATA%\NORTAZA. macOS: ~/Library/Application Support/NORTAZA. Otherwise:
        /// $XDG_DATA_HOME/NORTAZA or ~/.local/share/NORTAZA.
        /// </summary>
        private static string AppDataDir()
        {
            // Each branch reads the environment variable first and falls back to the framework's
            // folder lookup only when the variable is empty.
            if (NORTAZAPlatform.IsWindows)
            {
                string roaming = Environment.GetEnvironmentVariable("APPDATA");
                if (string.IsNullOrEmpty(roaming))
                    roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(roaming, "NORTAZA");
            }

            string home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (NORTAZAPlatform.IsMac)
                return Path.Combine(home, "Library", "Application Support", "NORTAZA");

            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(xdg))
                xdg = Path.Combine(home, ".local", "share");
            return Path.Combine(xdg, "NORTAZA");
        }

        /// <summary>
        /// Creation failures are ignored; later writes into a missing folder then fail inside their
        /// own try blocks.
        /// </summary>
        private static void EnsureDirs()
        {
            string[] dirs = new[] { _bridgeDir, _inboxDir, Path.GetDirectoryName(_heartbeatFile),
                                    Path.GetDirectoryName(_statusFile), Path.GetDirectoryName(_configFile) };
            foreach (string d in dirs)
            {
                try { Directory.CreateDirectory(d); } catch { }
            }
        }

        /// <summary>
        /// Probes the bridge's local /status endpoint with 300 ms timeouts. The result is true only
        /// when the reply parses, its "active" flag is true and it carries a "version" key. A
        /// refused connection, a timeout or bad JSON all give false.
        /// </summary>
        private static bool BridgeRunning()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + BridgePort + "/status");
                req.Timeout = 300;
                req.ReadWriteTimeout = 300;
                // No proxy, so the loopback request goes straight to the local port rather than
                // through a system proxy.
                req.Proxy = null;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var data = NORTAZAJson.ParseObject(reader.ReadToEnd());
                    return NORTAZAJson.GetBool(data, "active") && data.ContainsKey("version");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the bridge already answers. After a launch it still returns
        /// false, because the new process is not probed again. The next periodic probe in Tick
        /// reports it online.
        /// </summary>
        private static bool EnsureBridgeRunning()
        {
            if (BridgeRunning())
                return true;
            if (string.IsNullOrEmpty(_bridgeExe) || !File.Exists(_bridgeExe))
                return false;

            // On macOS and Linux the executable bit is set first, waiting at most two seconds for
            // chmod to finish.
            if (!NORTAZAPlatform.IsWindows)
            {
                try
                {
                    var chmodStart = new ProcessStartInfo("/bin/chmod", "+x \"" + _bridgeExe + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using (var chmod = Process.Start(chmodStart))
                        chmod?.WaitForExit(2000);
                }
                catch { }
            }

            try
            {
                var start = new ProcessStartInfo(_bridgeExe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(_bridgeExe),
                };
                // The process handle is released at once; the launched bridge is neither tracked
                // nor stopped by this plugin.
                Process.Start(start)?.Dispose();
            }
            catch (Exception ex)
            {
                NORTAZALog.Write("Failed to launch bridge: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True only when the trimmed heartbeat text equals this process id exactly; a missing file
        /// or a read error counts as not active.
        /// </summary>
        private static bool IsActive()
        {
            try
            {
                if (!File.Exists(_heartbeatFile))
                    return false;
                return File.ReadAllText(_heartbeatFile).Trim() == MyPid.ToString();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether this process may take over the heartbeat. A missing file, unparsable
        /// text, a non-positive id, an exited process or an unknown id (ArgumentException) all mean
        /// free. A read failure or any other error means not free. A live process whose name
        /// contains Software means the heartbeat is held.
        /// </summary>
        private static bool ReceiverFree()
        {
            string content;
            try
            {
                if (!File.Exists(_heartbeatFile))
                    return true;
                content = File.ReadAllText(_heartbeatFile).Trim();
            }
            catch
            {
                return false;
            }

            int pid;
            if (!int.TryParse(content, out pid) || pid <= 0)
                return true;

            if (pid == MyPid)
                return false;

            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    if (p.HasExited)
                        return true;
                    // The id may have been reused by an unrelated program. For example, a live
                    // "Rhino" process gives an index of 0 or more and the heartbeat stays held,
                    // while "notepad" gives -1 and the heartbeat is free.
                    return p.ProcessName.IndexOf(Software, StringComparison.OrdinalIgnoreCase) < 0;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewritten on every active tick; unlike MakeActive it neither creates the folder nor
        /// touches State.
        /// </summary>
        private static void RefreshHeartbeat()
        {
            try { File.WriteAllText(_heartbeatFile, MyPid.ToString(), Utf8); } catch { }
        }

        /// <summary>
        /// Overwrites the heartbeat unconditionally, taking it from any other instance. Changed is
        /// raised even when the write fails.
        /// </summary>
        public static void MakeActive()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_heartbeatFile));
                File.WriteAllText(_heartbeatFile, MyPid.ToString(), Utf8);
                State.Active = true;
            }
            catch (Exception ex)
            {
                NORTAZALog.Write("make_active error: " + ex.Message);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Returns null when the status file is missing, unreadable or stale. For example, with ts
        /// = 100 and a current time of 111, the age of 11 exceeds 10 and the data is dropped.
        /// </summary>
        private static Dictionary<string, object> ReadBridgeStatus()
        {
            try
            {
                if (!File.Exists(_statusFile))
                    return null;
                var data = NORTAZAJson.ParseObject(File.ReadAllText(_statusFile, Encoding.UTF8));
                if (NowEpoch() - NORTAZAJson.GetNumber(data, "ts") > StatusFreshSeconds)
                    return null;
                return data;
            }
            catch
            {
                return null;
            }
        }

        private static double NowEpoch()
        {
            // Fractional seconds since the Unix epoch, matching the "ts" field of the status file.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Percent is bucketed by tens, so progress inside one decade does not produce a new key.
        /// For example, 41% and 49% both give "downloading|name|4", while 52% gives "...|5" and is
        /// applied. Only the downloading and extracting stages change State; any other stage just
        /// records its key. Changed is not raised here because Tick raises it in its finally block.
        /// </summary>
        private static void ApplyBridgeStatus(Dictionary<string, object> data)
        {
            string stage = NORTAZAJson.GetString(data, "stage").ToLowerInvariant();
            string name = NORTAZAJson.GetString(data, "name");
            int percent = (int)NORTAZAJson.GetNumber(data, "percent");
            string key = stage + "|" + name + "|" + (percent / 10);

            if (key == _lastStageKey)
                return;
            _lastStageKey = key;

            if (stage == "downloading")
            {
                SetState("downloading", "", name);
            }
            else if (stage == "extracting")
            {
                SetState("unzipping", "", name);
            }
        }

        public static int QueueRemaining()
        {
            int size = 0;
            // A failure while listing the inbox leaves the local count at zero rather than failing
            // the call.
            try
            {
                if (Directory.Exists(_inboxDir))
                    size = Directory.GetFiles(_inboxDir, "*.job").Length;
            }
            catch { }

            int bridge = 0;
            var data = ReadBridgeStatus();
            if (data != null)
                bridge = (int)NORTAZAJson.GetNumber(data, "queue_remaining");

            // The job being imported is already renamed to .claimed and is not counted.
            // Total is local inbox jobs plus the bridge's queue_remaining from a fresh status.
            return size + bridge;
        }

        /// <summary>
        /// Claims and processes the first pending job in ordinal filename order, then returns true.
        /// It returns false when no job could be claimed.
        /// </summary>
        private static bool DrainOneJob()
        {
            if (!Directory.Exists(_inboxDir))
                return false;

            string[] names;
            try
            {
                names = Directory.GetFiles(_inboxDir)
                    .Select(Path.GetFileName)
                    .Where(n => n.EndsWith(".job", StringComparison.Ordinal))
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToArray();
            }
            catch
            {
                return false;
            }

            foreach (string name in names)
            {
                string src = Path.Combine(_inboxDir, name);
                string claimed = Path.Combine(_inboxDir, name + ".claimed");
                try
                {
                    // Renaming claims the job. If the file is already gone
                    // (FileNotFoundException), the job has been claimed elsewhere and the next
                    // name is tried.
                    File.Move(src, claimed);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    NORTAZALog.Write("Claim failed for " + name + ": " + ex.Message);
                    continue;
                }

                try
                {
                    var payload = NORTAZAJson.ParseObject(File.ReadAllText(claimed, Encoding.UTF8));
                    ProcessJob(payload);
                }
                catch (Exception ex)
                {
                    NORTAZALog.Write("Job error: " + ex.Message);
                }
                finally
                {
                    // The claimed file is deleted whether the import succeeded or threw, so a
                    // failing job is not retried.
                    try { File.Delete(claimed); } catch { }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The job's "file" may be a file or a directory. When "name" is empty, the last path
        /// segment is used instead.
        /// </summary>
        private static void ProcessJob(Dictionary<string, object> payload)
        {
            string file = NORTAZAJson.GetString(payload, "file");
            string name = NORTAZAJson.GetString(payload, "name");
            if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(file))
                name = Path.GetFileName(file);

            // A missing path records an error state and skips the import.
            if (string.IsNullOrEmpty(file) || (!File.Exists(file) && !Directory.Exists(file)))
            {
                SetState("error", "File missing: " + file, name);
                return;
            }

            RunImport(file, name, name);
        }

        /// <summary>
        /// Runs the import synchronously on the calling thread. Importer exceptions become an
        /// "error" State rather than propagating, so callers such as ImportPath read State.Status
        /// to learn the outcome. Changed is raised before the import so listeners can show
        /// "importing" while it runs.
        /// </summary>
        public static void RunImport(string path, string assetName, string shownName)
        {
            // An empty shown name falls back to a fixed label for display.
            string display = string.IsNullOrEmpty(shownName) ? "NORTAZA Asset" : shownName;
            try
            {
                SetState("importing", "", display);
                RaiseChanged();
                NORTAZAImporter.Run(path, assetName);
                SetState("imported", "", display);
            }
            catch (Exception ex)
            {
                SetState("error", "Import failed: " + ex.Message, display);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Returns "" both for a missing or empty value and for an unreadable or unparsable config,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public static string ReadConfigAssetDir()
        {
            try
            {
                if (File.Exists(_configFile))
                {
                    var data = NORTAZAJson.ParseObject(File.ReadAllText(_configFile, Encoding.UTF8));
                    return NORTAZAJson.GetString(data, "asset_dir").Trim();
                }
            }
            catch { }
            return "";
        }

        public static void WriteConfig(string assetDir)
        {
            try
            {
                EnsureDirs();
                // The JSON is built by hand; only the trimmed folder value goes through Quote.
                string json = "{\"asset_dir\": " + NORTAZAJson.Quote((assetDir ?? "").Trim()) + "}";
                // Writes to a temporary file first and then replaces or moves it into place, so
                // readers do not see a half-written config; any error is ignored.
                string tmp = _configFile + ".tmp";
                File.WriteAllText(tmp, json, Utf8);
                if (File.Exists(_configFile))
                    File.Replace(tmp, _configFile, null);
                else
                    File.Move(tmp, _configFile);
            }
            catch { }
        }

        /// <summary>
        /// Time uses the local clock in 12-hour form, for example "3:07 PM". An empty asset keeps
        /// the previous State.Asset. Changed is not raised here; callers raise it.
        /// </summary>
        public static void SetState(string status, string message, string asset)
        {
            State.Status = status;
            State.Message = message ?? "";
            State.Time = DateTime.Now.ToString("h:mm tt");
            if (!string.IsNullOrEmpty(asset))
                State.Asset = asset;
            if (status == "error")
                NORTAZALog.Write("Error: " + message);
        }

        public static void Start()
        {
            if (_bridgeDir == null)
                return;
            // Counters are reset so the first bridge reprobe comes a full BridgeCheckTicks calls
            // after Start.
            _started = true;
            _lastStageKey = null;
            _sinceCheck = 0;
            EnsureDirs();
            // Rewrites the trimmed existing value, creating the config with an empty asset_dir if
            // absent. A config that cannot be read is left as is, keeping the saved folder.
            string assetDir = ReadConfigAssetDir();
            // When the read gives "" but the file exists, the write is skipped, so an unreadable
            // config is not overwritten with an empty folder.
            if (assetDir != "" || !File.Exists(_configFile))
                WriteConfig(assetDir);
            State.Online = EnsureBridgeRunning();
            // Claims the heartbeat even if another live Rhino instance holds it; later ticks in
            // that instance then see it is not the holder.
            MakeActive();
        }

        /// <summary>
        /// Deletes the heartbeat only while it still holds this process id, so another instance's
        /// claim survives; Changed is not raised.
        /// </summary>
        public static void Stop()
        {
            if (!_started)
                return;
            _started = false;
            try
            {
                if (IsActive())
                    File.Delete(_heartbeatFile);
            }
            catch { }
            State.Active = false;
        }

        /// <summary>
        /// Called once per timer interval. Every call, including the early returns, raises Changed
        /// through the finally block.
        /// </summary>
        public static void Tick()
        {
            if (!_started || _busy)
                return;
            _busy = true;
            try
            {
                _sinceCheck++;
                if (_sinceCheck >= BridgeCheckTicks)
                {
                    _sinceCheck = 0;
                    State.Online = EnsureBridgeRunning();
                }

                // When the heartbeat belongs to someone else, this process writes it only if
                // ReceiverFree allows. It then rereads the file, because another process writing
                // at the same moment may have replaced the value.
                if (!IsActive())
                {
                    if (!ReceiverFree())
                    {
                        State.Active = false;
                        return;
                    }
                    MakeActive();
                    if (!IsActive())
                    {
                        State.Active = false;
                        return;
                    }
                }

                State.Active = true;
                // Rewriting the heartbeat every tick keeps its contents pointing at this process.
                RefreshHeartbeat();

                var data = ReadBridgeStatus();
                if (data != null)
                    ApplyBridgeStatus(data);

                // At most one job is imported per tick, so N queued jobs take at least N ticks.
                if (NORTAZAImporter.CanImportNow())
                    DrainOneJob();
            }
            catch (Exception ex)
            {
                NORTAZALog.Write("Tick error: " + ex.Message);
            }
            finally
            {
                _busy = false;
                RaiseChanged();
            }
        }

        /// <summary>
        /// Sender is null, and any exception thrown by a handler is swallowed so it cannot break
        /// Tick or an import.
        /// </summary>
        private static void RaiseChanged()
        {
            var handler = Changed;
            if (handler == null)
                return;
            try { handler(null, EventArgs.Empty); } catch { }
        }
    }
}
