/*
 * Builds an Eto panel that shows the bridge's state and lets the user set the asset folder, switch
 * texture application on or off, and import a file. UpdateView fills every label from
 * NORTAZABridge and NORTAZAImporter. It runs at construction, on load, after a folder change and
 * whenever NORTAZABridge.Changed fires. The handler is attached in OnLoad and detached in
 * OnUnLoad, so the static event stops reaching a panel once it is unloaded.
 */
using System;
using Eto.Forms;

namespace NORTAZA
{
    /// <summary>
    /// The NORTAZA Bridge panel: bridge state, queue, asset folder, the apply-to-selected setting and
    /// an import from disk. Refreshed on NORTAZABridge.Changed while it is loaded.
    /// </summary>
    [System.Runtime.InteropServices.Guid("5B8E2C41-7D3A-4F69-A1E0-9C2B6D4F8E17")]
    public class NORTAZAPanel : Panel
    {
        /// <summary>
        /// Each label holds one line of the view and is rewritten in full on every UpdateView.
        /// </summary>
        private readonly Label _online = new Label();
        private readonly Label _active = new Label();
        private readonly Label _status = new Label();
        private readonly Label _message = new Label();
        private readonly Label _queue = new Label();
        private readonly Label _assetDir = new Label();
        private readonly Label _bridgeDir = new Label();
        private readonly CheckBox _apply = new CheckBox { Text = "Apply texture to selected objects" };

        public NORTAZAPanel()
        {
            var chooseFolder = new Button { Text = "Set asset folder..." };
            chooseFolder.Click += (s, e) => ChooseAssetFolder();
            var import = new Button { Text = "Import from disk..." };
            import.Click += (s, e) =>
            {
                // An empty or null path from the picker skips the import.
                string path = CalvaNiaPlugIn.PickAsset(this);
                if (!string.IsNullOrEmpty(path))
                    CalvaNiaPlugIn.ImportPath(path);
            };
            // Checked is a nullable bool, so comparing it to true turns an indeterminate state
            // into false.
            _apply.CheckedChanged += (s, e) => NORTAZAImporter.ApplyTextureToSelected = _apply.Checked == true;

            Content = new StackLayout
            {
                Padding = 6,
                Spacing = 4,
                Items = { _online, _active, _status, _message, _queue, _assetDir, chooseFolder, _apply, import, _bridgeDir },
            };
            // Filled here so the labels have text before the first load. OnLoad refreshes them
            // again because the bridge state can change in between.
            UpdateView();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Subscribed only while loaded, which pairs with the removal in OnUnLoad.
            NORTAZABridge.Changed += OnBridgeChanged;
            UpdateView();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Removed before base.OnUnLoad, so no bridge event updates the labels of a panel that
            // is being taken down.
            NORTAZABridge.Changed -= OnBridgeChanged;
            base.OnUnLoad(e);
        }

        private void OnBridgeChanged(object sender, EventArgs e)
        {
            // Raised on the UI thread, by the bridge timer or an import.
            UpdateView();
        }

        private void ChooseAssetFolder()
        {
            var dialog = new SelectFolderDialog { Title = "Select the NORTAZA asset folder" };
            // An empty string means no folder is configured, and the dialog then keeps its own
            // starting folder.
            string current = NORTAZABridge.ReadConfigAssetDir();
            if (current != "")
                dialog.Directory = current;
            // A cancelled dialog, or one that returns no directory, leaves the configuration
            // unchanged.
            if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(dialog.Directory))
                return;
            NORTAZABridge.WriteConfig(dialog.Directory);
            UpdateView();
        }

        private void UpdateView()
        {
            NORTAZABridgeState state = NORTAZABridge.State;
            _online.Text = "Bridge: " + (state.Online ? "online" : "offline");
            _active.Text = "This Rhino: " + (state.Active ? "active (receives imports)" : "passive");
            // Asset and time are appended only when they are non-empty, so status "done" with
            // asset "chair" and no time shows as "Status: done - chair".
            _status.Text = "Status: " + state.Status + (state.Asset != "" ? " - " + state.Asset : "") + (state.Time != "" ? " at " + state.Time : "");
            _message.Text = state.Message;
            _queue.Text = "Queue: " + NORTAZABridge.QueueRemaining();
            string assetDir = NORTAZABridge.ReadConfigAssetDir();
            _assetDir.Text = "Asset folder: " + (assetDir != "" ? assetDir : "(not set)");
            // The box is set from the importer's current setting, not from its own last state.
            _apply.Checked = NORTAZAImporter.ApplyTextureToSelected;
            _bridgeDir.Text = "Bridge folder: " + NORTAZABridge.BridgeDirectory;
        }
    }
}
