/*
 * Runs the host as a child process whose data and config homes point into a fresh temp folder, and
 * collects everything it prints. Start launches the host, Type feeds it commands or pauses, and
 * Finish sends Exit and returns the captured text; Run joins Start and Finish. Outputs maps each
 * started process to its buffer; Finish reads that buffer, and Dispose uses the map to kill hosts
 * still running before deleting the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NORTAZA.Tests
{
    /// <summary>
    /// Runs the README's start command (the stand-in host with the plug-ins, bin/Rhino bin/RhinoCommon.exe ...) on a private data
    /// folder, typing lines into it; "sleep N" waits N seconds instead. Kills the bridges it started.
    /// </summary>
    sealed class HostRun : IDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries to the folder holding NORTAZA.sln. Hosts
        /// run from there with relative bin/ paths.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new Guid for each run keeps repeated or parallel runs in separate folders.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "nortaza-test-" + Guid.NewGuid().ToString("N"));
        public string Data { get { return Path.Combine(Dir, "data", "NORTAZA"); } }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "NORTAZA.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public readonly System.Collections.Generic.Dictionary<Process, StringBuilder> Outputs = new System.Collections.Generic.Dictionary<Process, StringBuilder>();

        public Process Start(params string[] plugIns)
        {
            // With no plug-ins given, CalvaNia.dll and NORTAZAFileImport.dll are both loaded. Each
            // name is passed as a bin/ path after RhinoCommon.exe.
            var info = new ProcessStartInfo(Path.Combine(Root, "bin", "Rhino"), "bin/RhinoCommon.exe " + string.Join(" ", (plugIns.Length > 0 ? plugIns : new[] { "CalvaNia.dll", "NORTAZAFileImport.dll" }).Select(p => "bin/" + p)))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
            var process = Process.Start(info);
            var output = new StringBuilder();
            // Output lines arrive on another thread, so the buffer is locked here and again when
            // Finish reads it.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            Outputs[process] = output;
            return process;
        }

        public static void Type(Process process, params string[] lines)
        {
            foreach (string line in lines)
            {
                if (line.StartsWith("sleep "))
                    Thread.Sleep((int)(double.Parse(line.Substring(6)) * 1000));
                else
                    process.StandardInput.WriteLine(line);
            }
        }

        /// <summary>Types the lines and Exit, and returns what the host printed.</summary>
        public string Finish(Process process, params string[] lines)
        {
            Type(process, lines);
            Type(process, "Exit");
            // Closing input after Exit ends the host's input. A host still running after 60
            // seconds is killed, and the second WaitForExit also waits for the redirected output
            // to drain before the buffer is read.
            process.StandardInput.Close();
            if (!process.WaitForExit(60000))
                process.Kill();
            process.WaitForExit();
            lock (Outputs[process]) return Outputs[process].ToString();
        }

        /// <summary>Starts the host with the plug-ins, types the lines and Exit.</summary>
        public string Run(params string[] lines)
        {
            return Finish(Start(), lines);
        }

        public void Dispose()
        {
            // Bridges started by the hosts are killed by matching their command line, and hosts
            // still running are killed. A folder that cannot be deleted is left in place.
            Process.Start("pkill", "-f NORTAZABridge.exe").WaitForExit();
            foreach (Process host in Outputs.Keys.Where(p => !p.HasExited))
                host.Kill();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
