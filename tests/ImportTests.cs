/*
 * Drives the host through HostRun to import texture sets, baked textures and models, then checks
 * what its List command prints about objects, materials and groups. Assets builds each input with
 * the nortaza folder naming. Seats pulls out the Seat bounds in print order, which shows whether a
 * model was turned, and FbxSettings writes the FBX plug-in's YToZ entry to switch that turn. One
 * test calls NORTAZAImporter's name helpers directly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NORTAZA.Tests
{
    public class ImportTests
    {
        private static string[] Seats(string output)
        {
            // Captures the text after bounds= on each line for the Seat object, one entry per
            // listed Seat.
            return Regex.Matches(output, "\"Seat\" material=\\S+ bounds=(\\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private static string Model(string dir)
        {
            // A model folder: the FBX with the a23dmod suffix, plus two maps named after the FBX's
            // Wood material.
            Assets.Fbx(Path.Combine(dir, "Chair_a23dmod.fbx"));
            return Assets.Files(dir, "Wood_albedo.png", "Wood_roughness.png");
        }

        private static string FbxSettings(string root, string file, string value)
        {
            // The file sits under the config home that HostRun gives the host. file selects the
            // language variant, and value is written as is, so a test can also write something
            // other than True or False.
            string path = Path.Combine(root, "config", "RhinoStandIn", "Plug-ins", "FBX (14d5de39-a978-4b61-8504-af2a208665ed)", "settings", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<entry key=\"FBX YToZ\">" + value + "</entry>");
            return path;
        }

        [Fact]
        public void TextureSetFromFolderZipAndNortazaLandsOnTheSelection()
        {
            using (var run = new HostRun())
            {
                string folder = Assets.TextureSet(Path.Combine(run.Dir, "assets"));
                // The same folder as both .zip and .nortaza, plus a copy of the zip in a download
                // folder that is imported twice.
                string zip = Assets.Zip(folder), nortaza = Assets.Zip(folder, ".nortaza");
                string download = Path.Combine(run.Dir, "download", Path.GetFileName(zip));
                Directory.CreateDirectory(Path.GetDirectoryName(download));
                File.Copy(zip, download);
                // SelAll selects both meshes, so the folder, both download imports and the
                // .nortaza apply to 2 objects each; after SelNone the last zip applies to 0.
                // Importing the download twice fills both download and download_01, and the listed
                // maps point into folder_01, beside the existing folder.
                string output = run.Run("Import " + Assets.Fbx(Path.Combine(run.Dir, "cube.fbx")), "SelAll", "NORTAZAImportFromDisk", folder,
                    "Import " + download, "Import " + download, "Import " + nortaza, "SelNone", "Import " + zip, "List");

                Assert.Equal(4, Regex.Matches(output, "Texture imported and applied to 2 object\\(s\\)").Count);
                Assert.Contains("Texture imported and applied to 0 object(s)", output);
                Assert.True(Directory.Exists(download.Replace(".zip", "")) && Directory.Exists(download.Replace(".zip", "_01")));
                Assert.Matches("\"Seat\" material=NORTAZA_Fabric_\\d+ ", output);
                Assert.Contains("  base=1,1,1,1 metallic=1 roughness=1 emission=0,0,0,0 clearcoat=0 alphaFromBaseColor=False\n  Bump: " + folder + "_01/Fabric_normal.png (linear)\n  PBR_BaseColor: "
                    + folder + "_01/Fabric_albedo.png\n  PBR_Metallic: " + folder + "_01/Fabric_metallic.png (linear)\n  PBR_Roughness: " + folder + "_01/Fabric_roughness.png (linear)", output);
            }
        }

        [Fact]
        public void BakedTextureGoesOnTheSelectionWithItsAlpha()
        {
            using (var run = new HostRun())
            {
                // Only a baked PNG with the Wood token. It becomes NORTAZA_Wood_n, with the image
                // as base colour and alphaFromBaseColor on.
                string baked = Path.Combine(Assets.Files(Path.Combine(run.Dir, "bake"), "x_Wood_baked_1.png"), "x_Wood_baked_1.png");
                string output = run.Run("Import " + Assets.Fbx(Path.Combine(run.Dir, "cube.fbx")), "SelAll", "NORTAZAImportFromDisk", baked, "List");

                Assert.Contains("Baked texture imported and applied to 2 object(s)", output);
                Assert.Matches("\"Legs\" material=NORTAZA_Wood_\\d+ ", output);
                Assert.Contains("  base=1,1,1,1 metallic=0 roughness=0.5 emission=0,0,0,0 clearcoat=0 alphaFromBaseColor=True\n  PBR_BaseColor: " + baked + "\n", output);
            }
        }

        [Fact]
        public void ModelGetsItsMapsIsTurnedZUpGroupedAndSelected()
        {
            using (var run = new HostRun())
            {
                string model = Model(Path.Combine(run.Dir, "_02_nortaza_Chair_01_"));
                string empty = Assets.Files(Path.Combine(run.Dir, "_03_nortaza_Empty_01_"), "Empty_a23dmod.txt");
                // YToZ is False, and the bounds show the model turned as (x,y,z) to (x,-z,y). Seat
                // (0,0,0)..(1,2,3) becomes (0,-3,0)..(1,0,2), and Legs (4,5,6) becomes (4,-6,5).
                FbxSettings(run.Dir, "settings-en.xml", "False");
                // A map file inside the model folder is given as the source. The Empty folder has
                // the model marker but no .fbx, so the second import fails.
                string output = run.Run("NORTAZAImportFromDisk", Path.Combine(model, "Wood_albedo.png"), "NORTAZAImportFromDisk", empty, "List");

                // Seat's Wood material is renamed with a number and gets the two maps, and the
                // group is named after the Chair token with that same number. Legs keeps Metal as
                // it is, and both objects end selected.
                Assert.Matches("Object (\\S+) Mesh \"Seat\" material=Wood_(\\d+) bounds=\\(0,-3,0\\)..\\(1,0,2\\) selected\nObject (\\S+) Mesh \"Legs\" material=Metal bounds=\\(4,-6,5\\)..\\(4,-6,5\\) selected\n"
                    + "Material \"Metal\" \\S+\nMaterial \"Wood_\\2\" \\S+\n  base=1,1,1,1 metallic=0 roughness=1 emission=0,0,0,0 clearcoat=0 alphaFromBaseColor=False\n"
                    + "  PBR_BaseColor: \\S+Wood_albedo.png\n  PBR_Roughness: \\S+Wood_roughness.png \\(linear\\)\nGroup \"NORTAZA_Chair_\\2\": \\1, \\3", output);
                Assert.Contains("Import failed: No NORTAZA model (.fbx) found in " + empty, output);
            }
        }

        [Fact]
        public void FileImportHandsArchivesToTheMainPlugIn()
        {
            using (var run = new HostRun())
            {
                string nortaza = Assets.Zip(Assets.TextureSet(Path.Combine(run.Dir, "assets")), ".nortaza");
                string broken = Path.Combine(Assets.Files(run.Dir, "broken.zip"), "broken.zip");
                // alone loads only the file-import plug-in, which cannot hand the archive on. both
                // loads the main plug-in too; there broken.zip, a text file named .zip, fails
                // inside the importer.
                string alone = run.Finish(run.Start("NORTAZAFileImport.dll"), "Import " + nortaza);
                string both = run.Run("Import " + nortaza, "Import " + broken);

                Assert.Contains("[NORTAZA] NORTAZA Asset Importer is not loaded; cannot import " + nortaza + "\nImport failed: " + nortaza, alone);
                Assert.Contains("Texture imported and applied to 0 object(s)\nImport succeeded: " + nortaza, both);
                Assert.Contains("[NORTAZA] Error: Import failed: ", both);
                Assert.Contains("Import failed: " + broken, both);
            }
        }

        [Fact]
        public void AssetNamesComeFromTheTokenAfterNortaza()
        {
            // The name is the token after nortaza, matched in any case and with any number of
            // underscores; a trailing extracted folder is looked past, and a missing token gives
            // null. DeriveAssetNameForPath also accepts an archive or a file inside the folder.
            Assert.Equal("Fabric", NORTAZAImporter.DeriveAssetName("/a/_01_nortaza_Fabric_01_001_"));
            Assert.Equal("Wood", NORTAZAImporter.DeriveAssetName("/a/x__NORTAZA__Wood/"));
            Assert.Equal("Fabric", NORTAZAImporter.DeriveAssetName("/a/_01_nortaza_Fabric_01_/extracted"));
            Assert.Null(NORTAZAImporter.DeriveAssetName("/a/_01_nortaza_"));
            Assert.Null(NORTAZAImporter.DeriveAssetName("/a/plain"));
            Assert.Equal("Wood", NORTAZAImporter.DeriveAssetNameForPath("/a/_01_nortaza_Wood_.zip"));
            Assert.Equal("Stone", NORTAZAImporter.DeriveAssetNameForPath("/a/_09_nortaza_Stone_/Stone_albedo.png"));
            Assert.Null(NORTAZAImporter.DeriveAssetNameForPath("Stone_albedo.png"));
        }

        [Fact]
        public void MapsAreFoundByPatternInTheResolvedFolder()
        {
            using (var run = new HostRun())
            {
                string outer = Path.Combine(run.Dir, "_05_nortaza_Mix_01_");
                // Of the two albedo files, the .jpg is the one expected. A translucency roughness
                // map stands in for roughness when there is no plain roughness map. A clear coat
                // map sets clearcoat to 1, and an emissive map sets emission to 1,1,1,1.
                Assets.Files(Path.Combine(outer, "extracted"), "M_a23dtex.txt", "M_albedo.png", "M_albedo.jpg", "M_translucency roughness.png",
                    "M_clear coat.png", "M_clear coat roughness.png", "M_emissive.png", "M_ambient occlusion.png");
                Assets.Files(outer, "notes.txt");
                string lone = Path.Combine(run.Dir, "_06_nortaza_Lone_01_");
                // The maps are read from the subfolder that holds the a23dtex marker: extracted
                // for Mix and inner for Lone. Here a plain roughness map wins over translucency
                // roughness.
                Assets.Files(Path.Combine(lone, "inner"), "L_a23dtex.txt", "L_roughness.png", "L_translucency roughness.png");
                string output = run.Run("NORTAZAImportFromDisk", outer, "NORTAZAImportFromDisk", lone, "List");

                string mix = Path.Combine(outer, "extracted") + "/M_";
                Assert.Contains("Material \"NORTAZA_Mix_", output);
                Assert.Contains("  base=1,1,1,1 metallic=0 roughness=1 emission=1,1,1,1 clearcoat=1 alphaFromBaseColor=False\n  PBR_BaseColor: " + mix + "albedo.jpg\n  PBR_Roughness: " + mix
                    + "translucency roughness.png (linear)\n  PBR_Clearcoat: " + mix + "clear coat.png (linear)\n  PBR_ClearcoatRoughness: " + mix + "clear coat roughness.png (linear)\n  PBR_Emission: "
                    + mix + "emissive.png\n  PBR_AmbientOcclusion: " + mix + "ambient occlusion.png (linear)\n", output);
                Assert.Contains("Material \"NORTAZA_Lone_", output);
                Assert.Contains("  PBR_Roughness: " + Path.Combine(lone, "inner") + "/L_roughness.png (linear)", output);
            }
        }

        [Fact]
        public void FbxYToZIsReadFromTheFbxPlugInsSettingsFile()
        {
            using (var run = new HostRun())
            {
                string model = Model(Path.Combine(run.Dir, "_02_nortaza_Chair_01_"));
                // One host imports the model five times while the settings change between imports;
                // Seats lists the five bounds in order.
                var host = run.Start();
                HostRun.Type(host, "NORTAZAImportFromDisk", model, "sleep 1");
                // With no file the first import keeps the FBX axes, and this German False turns
                // the second.
                FbxSettings(run.Dir, "settings-de.xml", "False");
                HostRun.Type(host, "NORTAZAImportFromDisk", model, "sleep 1");
                // This English True is dated a day back, so it is older and the German False still
                // turns the model.
                File.SetLastWriteTimeUtc(FbxSettings(run.Dir, "settings-en.xml", "True"), System.DateTime.UtcNow.AddDays(-1));
                HostRun.Type(host, "NORTAZAImportFromDisk", model, "sleep 1");
                string own = Directory.GetDirectories(Path.Combine(run.Dir, "config", "RhinoStandIn", "Plug-ins"), "CalvaNia (*")[0];
                // A newer settings-en.xml in CalvaNia's own folder, holding only its name and no
                // YToZ entry, gives unturned bounds, and so does the value maybe that follows.
                Assets.Files(Path.Combine(own, "settings"), "settings-en.xml");
                HostRun.Type(host, "NORTAZAImportFromDisk", model, "sleep 1");
                FbxSettings(run.Dir, "settings-en.xml", "maybe");
                string output = run.Finish(host, "NORTAZAImportFromDisk", model, "List");

                Assert.Equal(new[] { "(0,0,0)..(1,2,3)", "(0,-3,0)..(1,0,2)", "(0,-3,0)..(1,0,2)", "(0,0,0)..(1,2,3)", "(0,0,0)..(1,2,3)" }, Seats(output));
            }
        }
    }
}
