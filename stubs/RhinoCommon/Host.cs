// Stand-in of Rhino: the host program. Started with the plug-in assemblies' paths, it loads them,
// raises Idle while it waits for typed commands (one a line on standard input), runs the UI timers
// between them and prints the open panel's texts when they change.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.Controls;

namespace Rhino
{
    static class Host
    {
        private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        private static string _shownTexts = "";

        public static int Main(string[] args)
        {
            Eto.Platform.Initialize(new EtoHost());
            foreach (string path in args)
            {
                try
                {
                    PlugIn plugIn = PlugIn.LoadFrom(Path.GetFullPath(path));
                    string error = plugIn.Load();
                    RhinoApp.WriteLine(error == null ? "Loaded " + plugIn.Name : "Load error in " + path + ": " + error);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Load error in " + path + ": " + ex.Message);
                }
            }

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    Lines.Add(line);
                Lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            string command;
            while ((command = NextLine()) != null && !command.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
            {
                try { Execute(command.Trim()); }
                catch (Exception ex) { RhinoApp.WriteLine("Error: " + (ex.InnerException ?? ex).Message); }
            }

            RhinoApp.RaiseClosing();
            foreach (PlugIn plugIn in PlugIn.Loaded)
                plugIn.Shutdown();
            RhinoApp.WriteLine("Exited");
            return 0;
        }

        /// <summary>Waits for the next input line (null at its end), raising Idle and running the timers meanwhile.</summary>
        internal static string NextLine()
        {
            RhinoApp.RaiseIdle();
            while (true)
            {
                ShowPanelTexts();
                string line;
                if (Lines.TryTake(out line, TimeSpan.FromSeconds(EtoHost.NextTimerDue())))
                    return line;
                if (Lines.IsCompleted)
                    return null;
                EtoHost.RunDueTimers();
            }
        }

        private static void ShowPanelTexts()
        {
            string texts = EtoHost.PanelTexts();
            if (texts != _shownTexts && texts != "")
                RhinoApp.WriteLine(texts);
            _shownTexts = texts;
        }

        private static void Execute(string line)
        {
            if (line == "")
                return;
            string[] parts = line.Split(new[] { ' ' }, 2);
            string verb = parts[0];
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            if (verb.Equals("Import", StringComparison.OrdinalIgnoreCase))
            {
                string extension = Path.GetExtension(rest);
                FileImportPlugIn reader = PlugIn.Loaded.OfType<FileImportPlugIn>().FirstOrDefault(p => p.Reads(extension));
                bool ok = Command.Running(() => reader != null ? reader.Read(rest, doc) : doc.Import(rest));
                RhinoApp.WriteLine("Import " + (ok ? "succeeded" : "failed") + ": " + rest);
            }
            else if (verb.Equals("SelAll", StringComparison.OrdinalIgnoreCase))
                doc.Objects.Select(doc.Objects.All.Select(o => o.Id));
            else if (verb.Equals("SelNone", StringComparison.OrdinalIgnoreCase))
                doc.Objects.UnselectAll();
            else if (verb.Equals("List", StringComparison.OrdinalIgnoreCase))
                RhinoApp.WriteLine(doc.Describe());
            else if (verb.Equals("Click", StringComparison.OrdinalIgnoreCase))
            {
                if (!EtoHost.Click(rest))
                    RhinoApp.WriteLine("No button or check box \"" + rest + "\" in an open panel");
            }
            else
            {
                // Commands are matched only by their whole English name, ignoring case, unlike
                // Rhino, which also accepts a leading "_" (English name) or "-" (scripted form),
                // so a typed "_Name" or "-Name" is reported here as an unknown command.
                Command command = Command.All.FirstOrDefault(c => c.EnglishName.Equals(verb, StringComparison.OrdinalIgnoreCase));
                if (command == null)
                    RhinoApp.WriteLine("Unknown command: " + verb);
                else
                    RhinoApp.WriteLine(command.EnglishName + ": " + command.Run(doc));
            }
        }
    }
}
