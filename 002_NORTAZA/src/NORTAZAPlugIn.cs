/*
 * Rhino plug-in entry point and its commands. On load it registers the panel, passes the assembly
 * folder to NORTAZABridge.Initialize, and waits for the first idle event to start the bridge and a
 * UI timer that calls Tick every TickIntervalSeconds. Closing and shutdown both stop the timer
 * before stopping the bridge. The file picker and ImportPath helpers are shared by the
 * import-from-disk command, and a second command reopens the panel.
 */
using System;
using System.Drawing;
using System.IO;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.Controls;

namespace NORTAZA
{
    /// <summary>
    /// Platform detection helpers.
    /// </summary>
    static class NORTAZAPlatform
    {
        /// <summary>True when running on Windows. On macOS (and anything else) this is false.</summary>
        public static bool IsWindows { get; } = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>True when running on macOS (OSX).</summary>
        public static bool IsMac { get; } = global::Rhino.Runtime.HostUtils.RunningOnOSX;
    }

    /// <summary>
    /// Prefixes each message and swallows failures, so logging never throws into the catch blocks
    /// that call it.
    /// </summary>
    static class NORTAZALog
    {
        public static void Write(string message)
        {
            try { RhinoApp.WriteLine("[NORTAZA] " + message); } catch { }
        }
    }

    public class CalvaNiaPlugIn : PlugIn
    {
        public const string PanelIconResource = "CalvaNia.Resources.NORTAZA.ico";

        public CalvaNiaPlugIn()
        {
            // Instance is set here; the static settings helpers fall back or do nothing while it
            // is null.
            Instance = this;
        }

        public static CalvaNiaPlugIn Instance { get; private set; }

        /// <summary>
        /// Loading at startup makes OnLoad, and with it the bridge, run when Rhino starts rather
        /// than on first command use.
        /// </summary>
        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }

        /// <summary>
        /// Any exception from the settings store returns the fallback.
        /// </summary>
        public static bool GetSetting(string key, bool fallback)
        {
            try { return Instance == null ? fallback : Instance.Settings.GetBool(key, fallback); } catch { return fallback; }
        }

        public static void SetSetting(string key, bool value)
        {
            try { if (Instance != null) Instance.Settings.SetBool(key, value); } catch { }
        }

        private Eto.Forms.UITimer _timer;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // A registration failure is logged and loading continues, so the bridge still runs
                // without its panel.
                Panels.RegisterPanel(this, typeof(NORTAZAPanel), "NORTAZA Bridge", LoadPanelIcon(), PanelType.System);
            }
            catch (Exception ex)
            {
                NORTAZALog.Write("Panel registration failed: " + ex.Message);
            }

            // Its folder is where FindBridgeExe looks for the bridge executable.
            string pluginDir = Path.GetDirectoryName(typeof(CalvaNiaPlugIn).Assembly.Location);
            NORTAZABridge.Initialize(pluginDir);

            // Background work is deferred until Rhino is first idle.
            RhinoApp.Idle += OnFirstIdle;
            // ShutdownBridge can run twice, from Closing and OnShutdown. The second call has no
            // effect because the timer is already null and Stop returns when the bridge is not
            // started.
            RhinoApp.Closing += OnClosing;
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Falls back to the generic application icon if the embedded resource is missing or cannot
        /// be read.
        /// </summary>
        private static Icon LoadPanelIcon()
        {
            try
            {
                using (var stream = typeof(CalvaNiaPlugIn).Assembly.GetManifestResourceStream(PanelIconResource))
                {
                    if (stream != null)
                        return new Icon(stream, new Size(32, 32));
                }
            }
            catch { }

            return SystemIcons.Application;
        }

        /// <summary>Derive the asset name, import the path, and report the outcome.</summary>
        public static bool ImportPath(string path)
        {
            // RunImport does not throw, so success is read back from State.Status afterwards.
            string assetName = NORTAZAImporter.DeriveAssetNameForPath(path);
            NORTAZABridge.RunImport(path, assetName, assetName);
            return NORTAZABridge.State.Status != "error";
        }

        /// <summary>Prompt for an NORTAZA asset — a zip or any file inside an extracted folder.</summary>
        public static string PickAsset(Control owner)
        {
            var dialog = new OpenFileDialog();
            dialog.Title = "Select an NORTAZA asset (.zip, or any file inside an asset folder)";
            dialog.MultiSelect = false;
            dialog.Filters.Add(new FileFilter("NORTAZA Asset", ".nortaza", ".zip", ".fbx", ".png", ".jpg", ".jpeg", ".webp", ".exr", ".tif", ".tiff"));
            dialog.Filters.Add(new FileFilter("All Files", ".*"));

            // Without an owner control, the dialog is parented to Rhino's main window.
            var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog(RhinoEtoApp.MainWindow);
            return result == DialogResult.Ok && !string.IsNullOrEmpty(dialog.FileName) ? dialog.FileName : null;
        }

        /// <summary>
        /// Unsubscribes first so this runs only once. If Start throws, the error is logged and no
        /// timer is created, leaving the bridge idle.
        /// </summary>
        private void OnFirstIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnFirstIdle;
            try
            {
                NORTAZABridge.Start();
                _timer = new Eto.Forms.UITimer();
                // BridgeCheckTicks counts in these ticks.
                _timer.Interval = NORTAZABridge.TickIntervalSeconds;
                // Eto's UITimer fires on the UI thread, so Tick and any import it triggers run
                // there.
                _timer.Elapsed += (s, a) => NORTAZABridge.Tick();
                _timer.Start();
            }
            catch (Exception ex)
            {
                NORTAZALog.Write("Bridge start failed: " + ex.Message);
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            ShutdownBridge();
        }

        protected override void OnShutdown()
        {
            ShutdownBridge();
            base.OnShutdown();
        }

        private void ShutdownBridge()
        {
            try
            {
                if (_timer != null)
                {
                    // The timer is stopped before NORTAZABridge.Stop so no further Tick runs
                    // against a stopped bridge.
                    _timer.Stop();
                    _timer = null;
                }
            }
            catch { }
            NORTAZABridge.Stop();
        }
    }

    [System.Runtime.InteropServices.Guid("D06D506D-84C0-42ED-862D-71D46D4C8C5B")]
    public class CalvaNiaCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "CalvaNia"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The panel id comes from the Guid attribute on the panel type.
            Guid panelId = typeof(NORTAZAPanel).GUID;
            // A visible panel is closed and then reopened, so the command always ends with the
            // panel open.
            if (Panels.IsPanelVisible(panelId))
                Panels.ClosePanel(panelId);
            Panels.OpenPanel(panelId, true);
            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("AEEEA12B-68E8-43D0-AC57-3C8651BBDB2F")]
    public class NORTAZAImportFromDiskCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "NORTAZAImportFromDisk"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string path = CalvaNiaPlugIn.PickAsset(null);
            // A cancelled or empty selection ends the command with Cancel before any import.
            if (string.IsNullOrEmpty(path))
                return Result.Cancel;

            return CalvaNiaPlugIn.ImportPath(path) ? Result.Success : Result.Failure;
        }
    }
}
