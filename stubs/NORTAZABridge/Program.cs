// Stand-in of the companion bridge program (the real one downloads assets and hands them to Rhino).
// It answers the status probe on the loopback port and treats each new .zip/.nortaza file or folder
// in config/rhino.json's asset_dir as a finished download: it reports "downloading" and, for an
// archive, "extracting" in status/rhino.json, then drops a job into inbox/rhino.
// It runs until it is killed (pkill -f NORTAZABridge.exe); a second copy exits at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NORTAZABridgeStandIn
{
    static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string DataDir = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is string xdg && xdg != ""
            ? xdg : Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share"), "NORTAZA");

        static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:46328/");
            try { listener.Start(); }
            catch (Exception) { return; }
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();

            string watched = AssetDir();
            var known = new HashSet<string>(Entries(watched));
            var queue = new Queue<string>();
            while (true)
            {
                string dir = AssetDir();
                if (dir != watched)
                {
                    // A new asset folder: what it already holds is not a new download.
                    watched = dir;
                    known = new HashSet<string>(Entries(dir));
                    queue.Clear();
                }
                foreach (string entry in Entries(dir).Where(known.Add))
                    queue.Enqueue(entry);
                if (queue.Count > 0)
                    Deliver(queue.Dequeue(), queue, known);
                else
                    Thread.Sleep(500);
            }
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/status" ? "{\"active\": true, \"version\": \"0.1-standin\"}" : "{}");
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/status" ? 200 : 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string AssetDir()
        {
            try
            {
                var config = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(DataDir, "config", "rhino.json")));
                return config.TryGetValue("asset_dir", out object dir) ? (dir as string ?? "").Trim() : "";
            }
            catch (Exception) { return ""; }
        }

        private static IEnumerable<string> Entries(string dir)
        {
            if (dir == "" || !Directory.Exists(dir))
                return new string[0];
            return Directory.GetDirectories(dir).Concat(Directory.GetFiles(dir).Where(IsArchive)).OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        private static bool IsArchive(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".zip" || ext == ".nortaza";
        }

        /// <summary>The token after "nortaza" in the file name, else the name without extension.</summary>
        private static string AssetName(string path)
        {
            string bare = Path.GetFileNameWithoutExtension(path.TrimEnd('/'));
            string[] tokens = bare.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            int at = Array.FindIndex(tokens, t => t.Equals("nortaza", StringComparison.OrdinalIgnoreCase));
            return at >= 0 && at + 1 < tokens.Length ? tokens[at + 1] : bare;
        }

        private static void Deliver(string path, Queue<string> queue, HashSet<string> known)
        {
            string name = AssetName(path);
            string file = path;
            foreach (int percent in new[] { 0, 25, 50, 75, 100 })
                Report("downloading", name, percent, queue.Count, 600);

            if (IsArchive(path))
            {
                // Extracted to "<asset_dir>/<name>/extracted", the layout the importer looks into.
                file = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                known.Add(file);
                string target = Path.Combine(file, "extracted");
                if (Directory.Exists(target))
                    Directory.Delete(target, true);
                Report("extracting", name, 0, queue.Count, 900);
                ZipFile.ExtractToDirectory(path, target);
                Report("extracting", name, 100, queue.Count, 900);
            }
            Report("done", name, 100, queue.Count, 0);

            string inbox = Path.Combine(DataDir, "inbox", "rhino");
            Directory.CreateDirectory(inbox);
            string job = Path.Combine(inbox, DateTime.UtcNow.Ticks.ToString("D20") + ".job");
            File.WriteAllText(job + ".tmp", Json.Serialize(new Dictionary<string, object> { { "file", file }, { "name", name } }));
            File.Move(job + ".tmp", job);
        }

        private static void Report(string stage, string name, int percent, int queueRemaining, int holdMilliseconds)
        {
            string statusDir = Path.Combine(DataDir, "status");
            Directory.CreateDirectory(statusDir);
            double ts = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var status = new Dictionary<string, object> { { "ts", ts }, { "stage", stage }, { "name", name }, { "percent", percent }, { "queue_remaining", queueRemaining } };
            string file = Path.Combine(statusDir, "rhino.json");
            File.WriteAllText(file + ".tmp", Json.Serialize(status));
            if (File.Exists(file))
                File.Delete(file);
            File.Move(file + ".tmp", file);
            Thread.Sleep(holdMilliseconds);
        }
    }
}
