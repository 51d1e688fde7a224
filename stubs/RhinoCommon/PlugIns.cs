// Stand-in of Rhino (not the real RhinoCommon): the application, plug-in, command and panel
// members the NORTAZA plug-ins call, doing plain work for the stand-in host (Host.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>
        /// Always false in this stub, unlike RhinoCommon, which returns true when Rhino runs on
        /// macOS.
        /// </summary>
        public static bool RunningOnOSX { get { return false; } }
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static event EventHandler Closing;

        /// <summary>
        /// Prints to standard output in this stub, unlike RhinoCommon, which writes to Rhino's
        /// command-line history.
        /// </summary>
        public static void WriteLine(string message) { Console.WriteLine(message); }

        internal static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }
        internal static void RaiseClosing() { Closing?.Invoke(null, EventArgs.Empty); }
    }
}

namespace Rhino.FileIO
{
    public class FileReadOptions { }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup, WhenNeeded }
    public enum LoadReturnCode { Success }

    /// <summary>Keeps values in memory for the life of the host.</summary>
    public class PersistentSettings
    {
        /// <summary>
        /// Nothing is written to disk in this stub, unlike RhinoCommon, which saves plug-in
        /// settings so they are still there after a restart.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool GetBool(string key, bool defaultValue)
        {
            bool value;
            return TryGetBool(key, out value) ? value : defaultValue;
        }

        public void SetBool(string key, bool value) { _values[key] = value; }

        public bool TryGetBool(string key, out bool value)
        {
            object o;
            value = _values.TryGetValue(key, out o) && o is bool && (bool)o;
            return o is bool;
        }
    }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();

        internal Guid Id { get; set; }
        internal string Name { get; set; }
        public PersistentSettings Settings { get; } = new PersistentSettings();
        public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }

        /// <summary>"&lt;root&gt;/&lt;name&gt; (&lt;id&gt;)/settings", root being the host's plug-in settings folder.</summary>
        public string SettingsDirectory
        {
            get
            {
                string dir = Path.Combine(SettingsRoot, Name + " (" + Id.ToString("D") + ")", "settings");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>$XDG_CONFIG_HOME/RhinoStandIn/Plug-ins, else ~/.config/RhinoStandIn/Plug-ins.</summary>
        private static string SettingsRoot
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Path.Combine(config, "RhinoStandIn", "Plug-ins");
            }
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) { return LoadReturnCode.Success; }
        protected virtual void OnShutdown() { }

        /// <summary>True when the plug-in with that id is loaded; the stand-in has no list of installed plug-ins to load from.</summary>
        public static bool LoadPlugIn(Guid pluginId)
        {
            return Loaded.Any(p => p.Id == pluginId);
        }

        public static PersistentSettings GetPluginSettings(Guid plugInId, bool load)
        {
            PlugIn plugIn = Loaded.FirstOrDefault(p => p.Id == plugInId);
            return plugIn == null ? null : plugIn.Settings;
        }

        internal string Load()
        {
            string error = "";
            return OnLoad(ref error) == LoadReturnCode.Success ? null : (error == "" ? "load failed" : error);
        }

        internal void Shutdown() { OnShutdown(); }

        /// <summary>Loads an assembly's plug-in class and commands as the host does at startup.</summary>
        internal static PlugIn LoadFrom(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = assembly.GetTypes().First(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            PlugIn plugIn = (PlugIn)Activator.CreateInstance(type);
            plugIn.Id = Guid.Parse(assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>().Value);
            plugIn.Name = assembly.GetName().Name;
            Loaded.Add(plugIn);
            foreach (Type t in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
                Command.All.Add((Command)Activator.CreateInstance(t));
            return plugIn;
        }
    }

    public class FileTypeList
    {
        internal readonly List<string> Extensions = new List<string>();

        /// <summary>
        /// Always returns 0 in this stub, unlike RhinoCommon, which returns the index of the file
        /// type it added.
        /// </summary>
        public int AddFileType(string description, IEnumerable<string> extensions)
        {
            Extensions.AddRange(extensions.Select(e => e.TrimStart('.').ToLowerInvariant()));
            return 0;
        }
    }

    public abstract class FileImportPlugIn : PlugIn
    {
        protected abstract FileTypeList AddFileTypes(FileReadOptions options);
        protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options);

        internal bool Reads(string extension)
        {
            return AddFileTypes(new FileReadOptions()).Extensions.Contains(extension.TrimStart('.').ToLowerInvariant());
        }

        internal bool Read(string filename, RhinoDoc doc) { return ReadFile(filename, 0, doc, new FileReadOptions()); }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }
    public enum RunMode { Interactive }

    public abstract class Command
    {
        internal static readonly List<Command> All = new List<Command>();
        private static int _running;

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>True while a command runs or a dialog waits for its answer.</summary>
        public static bool InCommand() { return _running > 0; }

        /// <summary>Runs any action as a command would, so InCommand is true meanwhile.</summary>
        internal static T Running<T>(Func<T> action)
        {
            _running++;
            try { return action(); }
            finally { _running--; }
        }

        internal Result Run(RhinoDoc doc) { return Running(() => RunCommand(doc, RunMode.Interactive)); }
    }
}

namespace Rhino.UI
{
    public enum PanelType { System }

    public static class RhinoEtoApp
    {
        private static Eto.Forms.Window _main;
        public static Eto.Forms.Window MainWindow { get { return _main ?? (_main = new Eto.Forms.Form { Title = "Rhino" }); } }
    }

    /// <summary>Registered panel types by Guid; at most one instance of each is open.</summary>
    public static class Panels
    {
        internal static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        internal static readonly Dictionary<Guid, string> Captions = new Dictionary<Guid, string>();
        internal static readonly Dictionary<Guid, Eto.Forms.Control> Open = new Dictionary<Guid, Eto.Forms.Control>();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon, PanelType panelType)
        {
            Registered[type.GUID] = type;
            Captions[type.GUID] = caption;
            RhinoApp.WriteLine("Panel registered: " + caption + " (icon " + icon.Width + "x" + icon.Height + ")");
        }

        public static bool IsPanelVisible(Guid panelId) { return Open.ContainsKey(panelId); }

        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            if (Open.ContainsKey(panelId))
                return;
            var panel = (Eto.Forms.Control)Activator.CreateInstance(Registered[panelId]);
            Open[panelId] = panel;
            RhinoApp.WriteLine("Panel opened: " + Captions[panelId]);
            Controls.EtoHost.Raise(panel, "OnLoad");
        }

        public static void ClosePanel(Guid panelId)
        {
            Eto.Forms.Control panel;
            if (!Open.TryGetValue(panelId, out panel))
                return;
            Open.Remove(panelId);
            Controls.EtoHost.Raise(panel, "OnUnLoad");
            RhinoApp.WriteLine("Panel closed: " + Captions[panelId]);
        }
    }
}
