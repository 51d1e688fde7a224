/*
 * Drives a scripted Rhino host through HostRun and checks the printed text for the NORTAZA Bridge
 * panel and the import-from-disk command. Each test feeds a sequence of typed inputs, with answers
 * to prompts and dialogs following the command that asks for them. It asserts on the combined
 * output and on files left in the bridge data folder.
 */
using System.IO;
using Xunit;

namespace NORTAZA.Tests
{
    public class PanelTests
    {
        [Fact]
        public void CalvaNiaOpensThePanelAndReopensIt()
        {
            using (var run = new HostRun())
            {
                string output = run.Run("CalvaNia", "CalvaNia");
                // The second CalvaNia run must close the open panel before opening it again.
                Assert.Contains("Panel opened: NORTAZA Bridge\nCalvaNia: Success\n--- NORTAZA Bridge ---", output);
                Assert.Contains("Panel closed: NORTAZA Bridge\nPanel opened: NORTAZA Bridge\nCalvaNia: Success", output);
            }
        }

        [Fact]
        public void PanelShowsStateAndWritesItsSettingsBack()
        {
            using (var run = new HostRun())
            {
                string assets = Path.Combine(run.Dir, "assets");
                string texture = Assets.TextureSet(assets);
                Assets.Fbx(Path.Combine(assets, "cube.fbx"));
                string config = Path.Combine(run.Data, "config", "rhino.json");
                var host = run.Start();
                // An empty answer cancels the folder dialog, yet the config is still written with
                // an empty asset_dir. The sleep lets the host settle before the file is read while
                // the host is still running.
                HostRun.Type(host, "CalvaNia", "Click Set asset folder...", "", "sleep 1.5");
                string afterCancel = File.ReadAllText(config);
                // The folder is then set and a cube imported and selected. Clicking the
                // apply-texture entry toggles it from [x] to [ ], so the later texture import runs
                // with applying off. List prints the objects with their materials.
                string output = run.Finish(host, "Click Set asset folder...", assets, "Import " + Path.Combine(assets, "cube.fbx"), "SelAll",
                    "Click Apply texture to selected objects", "Click Import from disk...", texture, "List");

                Assert.Equal("{\"asset_dir\": \"\"}", afterCancel);
                Assert.Equal("{\"asset_dir\": " + NORTAZAJson.Quote(assets) + "}", File.ReadAllText(config));
                // The first panel dump shows the defaults: bridge offline, idle status, empty
                // queue, no asset folder, applying checked.
                Assert.Contains("Bridge: offline\nThis Rhino: active (receives imports)\nStatus: idle\nQueue: 0\nAsset folder: (not set)\n[Set asset folder...]\n[x] Apply texture to selected objects\n[Import from disk...]\nBridge folder: " + run.Data, output);
                Assert.Contains("Asset folder: " + assets, output);
                Assert.Contains("[ ] Apply texture to selected objects", output);
                Assert.Contains("Texture imported successfully", output);
                Assert.Matches("Status: imported - Fabric at ", output);
                Assert.Contains("\"Seat\" material=Wood", output);
            }
        }

        [Fact]
        public void ImportFromDiskSucceedsFailsAndCancels()
        {
            using (var run = new HostRun())
            {
                string texture = Assets.TextureSet(Path.Combine(run.Dir, "assets"));
                string notAsset = Assets.Files(Path.Combine(run.Dir, "other"), "readme.txt");
                // A texture set succeeds, a plain text file is refused, and an empty answer
                // cancels. CalvaNia then shows the status left by the failure.
                string output = run.Run("NORTAZAImportFromDisk", texture, "NORTAZAImportFromDisk", notAsset, "NORTAZAImportFromDisk", "", "CalvaNia");

                Assert.Contains("Dialog: Select an NORTAZA asset (.zip, or any file inside an asset folder)", output);
                // Nothing is selected in this run, so the texture reaches 0 objects.
                Assert.Contains("Texture imported and applied to 0 object(s)\nNORTAZAImportFromDisk: Success", output);
                Assert.Contains("[NORTAZA] Error: Import failed: Not an NORTAZA asset: " + notAsset + "\nNORTAZAImportFromDisk: Failure", output);
                Assert.Contains("NORTAZAImportFromDisk: Cancel", output);
                Assert.Contains("Status: error - NORTAZA Asset at ", output);
            }
        }
    }
}
