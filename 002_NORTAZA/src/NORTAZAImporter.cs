/*
 * Imports a NORTAZA asset (a folder, a .zip or .nortaza archive, a baked image or any file inside
 * an asset folder) into the active Rhino document. Run asks ResolveAsset to classify the path as a
 * baked texture, texture set or model. It then wraps the matching Import method in one undo
 * record. Texture imports build one PBR render material from map files found by wildcard naming,
 * and may apply it to the current selection. Model imports run Rhino's own import, find the new
 * objects by comparing object Ids, and may rotate them upright. They rebuild one material per
 * source material name, delete the leftover imported materials, and group and select the result.
 * The shared seconds stamp keeps material and group names distinct between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Geometry;
using Rhino.UI;
namespace NORTAZA {
  public static class NORTAZAImporter {
    /// <summary>
    /// Compared with the lowercased extension in ResolveAsset, so entries must stay lowercase and
    /// keep their leading dot.
    /// </summary>
    static readonly string[] ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".webp", ".tif", ".tiff", ".exr" };

    // NORTAZA map naming: "<prefix><Name>_<variant>.<ext>".
    static readonly string[][] MapPatterns = new[] {
      new[] { "albedo",               "*{0}*_albedo.*" },
      new[] { "ao",                   "*{0}*_ambient occlusion.*" },
      new[] { "clearCoat",            "*{0}*_clear coat.*" },
      new[] { "clearCoatRoughness",   "*{0}*_clear coat roughness.*" },
      new[] { "emissive",             "*{0}*_emissive.*" },
      new[] { "height",               "*{0}*_height.*" },
      new[] { "ior",                  "*{0}*_ior.*" },
      new[] { "metallic",             "*{0}*_metallic.*" },
      new[] { "normal",               "*{0}*_normal.*" },
      new[] { "opacity",              "*{0}*_opacity.*" },
      new[] { "roughness",            "*{0}*_roughness.*" },
      new[] { "specular",             "*{0}*_specular.*" },
      new[] { "specularLevel",        "*{0}*_specular level.*" },
      new[] { "translucency",         "*{0}*_translucency.*" },
      new[] { "translucencyRoughness","*{0}*_translucency roughness.*" },
      new[] { "transmissive",         "*{0}*_transmissive.*" },
      new[] { "transmissiveColor",    "*{0}*_transmissive color.*" },
      new[] { "transmissiveRadius",   "*{0}*_transmissive radius.*" }
    };

    /// <summary>
    /// Only the texture and baked texture imports read this; model imports always keep the
    /// materials Rhino assigns per object.
    /// </summary>
    public static bool ApplyTextureToSelected {
      get { return CalvaNiaPlugIn.GetSetting("ApplyTextureToSelected", true); }
      set { CalvaNiaPlugIn.SetSetting("ApplyTextureToSelected", value); }
    }

    /// <summary>
    /// Import is only possible when no Rhino command is running and a document is open; Run itself
    /// re-checks only the document.
    /// </summary>
    public static bool CanImportNow() {
      if (Command.InCommand()) return false;
      return RhinoDoc.ActiveDoc != null;
    }

    /// <summary>
    /// Returns the token after the first "nortaza" (any case), or null when it is missing or last.
    /// Empty tokens from doubled underscores are dropped first.
    /// </summary>
    public static string DeriveAssetName(string path) {
      // _01_nortaza_Fabric_01_001_ -> Fabric
      string src = NamedFolder(path);
      // "_01_nortaza_Fabric_01_001_" splits into "", "01", "nortaza", "Fabric", "01", "001", "".
      // Dropping the empty entries leaves the match at index 1, so index 2 is returned.
      var tokens = src.Split('_').Where(s => s.Length > 0).ToArray();
      for (int i = 0; i < tokens.Length; i++) {
        // "x_nortaza" gives null because the first nortaza token is also the last one.
        if (string.Equals(tokens[i], "nortaza", StringComparison.OrdinalIgnoreCase) && i + 1 < tokens.Length)
          return tokens[i + 1];
      }
      return null;
    }

    // For direct file picks, derive the name from the file's folder.
    public static string DeriveAssetNameForPath(string path) {
      // Folders go through NamedFolder, so a folder named "extracted" is named after its parent.
      if (Directory.Exists(path)) return DeriveAssetName(path);
      string ext = Path.GetExtension(path).ToLowerInvariant();
      // Archives are named from the archive name without extension, the same folder name
      // ExtractArchive targets: "_01_nortaza_Wood_.zip" gives "Wood".
      if (ext == ".zip" || ext == ".nortaza")
        return DeriveAssetName(Path.Combine(Path.GetDirectoryName(path) ?? "",
          Path.GetFileNameWithoutExtension(path)));
      // Images, FBX and other files take the name of their containing folder; a bare file name
      // with no directory part gives null.
      string dir = Path.GetDirectoryName(path);
      return string.IsNullOrEmpty(dir) ? null : DeriveAssetName(dir);
    }

    public static void Run(string inputPath, string assetName) {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) throw new InvalidOperationException("No active Rhino document");

      NORTAZAAssetInfo asset = ResolveAsset(inputPath);
      // Whole seconds since the Unix epoch, appended to material and group names so reimports get
      // new names. Two imports within the same second share it.
      string stamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();

      if (!string.IsNullOrEmpty(assetName)) {
        // Only letters, digits, space, '-' and '_' are kept, and an empty result becomes "Asset".
        // The underscores produce names like "NORTAZA_Fabric_<seconds>". This overrides the name
        // from ResolveAsset for every asset type.
        string clean = new string(assetName.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
        // "Fab/ric 2!" keeps "Fabric 2" and becomes "_Fabric 2_". Input made only of removed
        // characters becomes "_Asset_".
        asset.Name = "_" + (clean.Length > 0 ? clean : "Asset") + "_";
      }

      // All document changes of one import become a single undo step. The finally block closes the
      // record and redraws even when an import throws.
      uint undo = doc.BeginUndoRecord("NORTAZA Import");
      try {
        // Type is null when ResolveAsset found no marker files or the path does not exist, which
        // falls through to the throw below.
        if (asset.Type == "BakedTexture") ImportBakedTexture(doc, asset, stamp);
        else if (asset.Type == "Texture") ImportTexture(doc, asset, stamp);
        else if (asset.Type == "Model") ImportModel(doc, asset, stamp);
        else throw new InvalidOperationException("Not an NORTAZA asset: " + inputPath);
      } finally {
        doc.EndUndoRecord(undo);
        doc.Views.Redraw();
      }
    }

    // ------- resolve asset -------
    static NORTAZAAssetInfo ResolveAsset(string inputPath) {
      // Classifies the input and finds the folder that holds the asset files. Type stays null when
      // nothing matches.
      var asset = new NORTAZAAssetInfo();

      // Direct baked image file -> baked texture import
      if (File.Exists(inputPath)) {
        string fileName = Path.GetFileName(inputPath).ToLowerInvariant();
        // The name was lowercased first, so "_baked_" and the extension match in any case.
        if (fileName.Contains("_baked_") && ImageExtensions.Contains(Path.GetExtension(fileName))) {
          asset.Type = "BakedTexture";
          asset.Folder = Path.GetDirectoryName(inputPath);
          asset.File = inputPath;
          string[] parts = Path.GetFileName(inputPath).Split('_');
          // Uses the original-case name: "X_Wood_baked_01.png" splits into "X", "Wood", "baked",
          // "01.png", giving "_Wood_".
          asset.Name = parts.Length > 1 ? "_" + parts[1] + "_" : "_";
          return asset;
        }
      }

      if (Directory.Exists(inputPath)) {
        asset.Folder = Path.GetFullPath(inputPath);
      } else if (File.Exists(inputPath)) {
        string ext = Path.GetExtension(inputPath).ToLowerInvariant();
        if (ext == ".zip" || ext == ".nortaza") {
          // Archives are always extracted to a new folder, see ExtractArchive.
          asset.Folder = ExtractArchive(inputPath);
        } else {
          // Any other file stands for its containing folder.
          asset.Folder = Path.GetDirectoryName(Path.GetFullPath(inputPath));
        }
      } else {
        // A missing path returns with Type null, and Run then reports it as not a NORTAZA asset.
        return asset;
      }

      // Must run before the marker scan, because archives often wrap their files in one inner
      // folder.
      asset.Folder = DescendToAssetFolder(asset.Folder);

      // Files are scanned in the order Directory.GetFiles returns them, which is not guaranteed.
      // The first a23dtex name ends the scan as Texture. An a23dmod name sets Model but scanning
      // continues until an a23dmod .fbx supplies File, so a texture marker seen first can still
      // win.
      foreach (string rawName in Directory.GetFiles(asset.Folder).Select(Path.GetFileName)) {
        string n = rawName.ToLowerInvariant();
        if (n.Contains("a23dtex")) { asset.Type = "Texture"; break; }
        if (n.Contains("a23dmod")) {
          asset.Type = "Model";
          if (n.EndsWith(".fbx", StringComparison.Ordinal)) {
            asset.File = Path.Combine(asset.Folder, rawName);
            break;
          }
        }
      }

      // "_01_nortaza_Wood_" splits into "", "01", "nortaza", "Wood", "", so the second part gives
      // "_01_". Run replaces this when it is given an asset name.
      string name = NamedFolder(asset.Folder);
      string[] nameParts = name.Split('_');
      asset.Name = nameParts.Length > 1 ? "_" + nameParts[1] + "_" : "_";
      return asset;
    }

    // True when the folder holds NORTAZA texture or model files.
    static bool HasAssetFiles(string folder) {
      try {
        // Matches marker text anywhere in a file name, in any case. A missing or unreadable folder
        // counts as having none.
        return Directory.GetFiles(folder).Select(Path.GetFileName).Any(n => {
          string s = n.ToLowerInvariant();
          return s.Contains("a23dtex") || s.Contains("a23dmod");
        });
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// Looks only one level down. A subfolder named "extracted" is preferred, then a lone
    /// subfolder. Otherwise the original folder is returned even when it has no asset files.
    /// </summary>
    static string DescendToAssetFolder(string folder) {
      if (HasAssetFiles(folder)) return folder;
      try {
        var subs = Directory.GetDirectories(folder);
        string nested = subs.FirstOrDefault(d => string.Equals(Path.GetFileName(d), "extracted", StringComparison.OrdinalIgnoreCase));
        if (nested != null && HasAssetFiles(nested)) return nested;
        if (subs.Length == 1 && HasAssetFiles(subs[0])) return subs[0];
      } catch (Exception) {}
      return folder;
    }

    // The folder whose name carries the asset name, skipping the inner "extracted" folder.
    static string NamedFolder(string folder) {
      // Trailing separators are trimmed so "C:\a\b\" yields "b" instead of an empty leaf.
      string trimmed = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string leaf = Path.GetFileName(trimmed);
      if (string.Equals(leaf, "extracted", StringComparison.OrdinalIgnoreCase)) {
        string parent = Path.GetDirectoryName(trimmed);
        if (!string.IsNullOrEmpty(parent)) return Path.GetFileName(parent);
      }
      return leaf;
    }

    // Extracts beside the archive; reimports get a fresh folder.
    static string ExtractArchive(string archive) {
      string target = Path.Combine(Path.GetDirectoryName(archive), Path.GetFileNameWithoutExtension(archive));
      string actual = target;
      int n = 1;
      // If "Wood" is taken by a folder or file, the target becomes "Wood_01", then "Wood_02", and
      // so on. DeriveAssetNameForPath still names the asset from the archive name without that
      // suffix.
      while (Directory.Exists(actual) || File.Exists(actual)) { actual = target + "_" + n.ToString("00"); n++; }
      ZipFile.ExtractToDirectory(archive, actual);
      return actual;
    }

    // ------- file discovery (NORTAZA map naming) -------
    static bool WildcardMatch(string text, string pattern) {
      // Escape turns * and ? into \* and \?, which become .* and . here. The anchors force a
      // whole-name match, and matching ignores case, so "*_albedo.*" matches "Wood_Albedo.png".
      string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
      return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    static string FindTextureFile(string folder, string pattern) {
      // Sorting makes the choice repeatable when several files match one pattern: the
      // alphabetically first wins.
      foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
        if (WildcardMatch(Path.GetFileName(path), pattern)) return path;
      }
      return null;
    }

    static Dictionary<string, string> FindMaps(string folder, string materialName) {
      var maps = new Dictionary<string, string>();
      foreach (var pair in MapPatterns) {
        // An empty material name gives "**_albedo.*", matching any albedo file. Every MapPatterns
        // key is stored, with null for no match, so BuildMaterial can index any key without a
        // missing-key error.
        string pattern = string.Format(pair[1], materialName ?? "");
        maps[pair[0]] = FindTextureFile(folder, pattern);
      }
      return maps;
    }

    static bool HasAnyMap(Dictionary<string, string> maps) {
      return maps.Values.Any(v => v != null);
    }

    // ------- import -------
    static void ImportTexture(RhinoDoc doc, NORTAZAAssetInfo asset, string stamp) {
      // Texture sets search with no material name, so any file with a known map suffix in the
      // folder counts.
      var maps = FindMaps(asset.Folder, "");
      // The name becomes "NORTAZA_Fabric_<seconds>" when asset.Name is "_Fabric_".
      RenderMaterial rm = BuildMaterial(doc, maps, "NORTAZA" + asset.Name + stamp);
      if (ApplyTextureToSelected) {
        int count = ApplyToSelected(doc, rm);
        NORTAZALog.Write("Texture imported and applied to " + count + " object(s)");
      } else NORTAZALog.Write("Texture imported successfully");
    }

    static void ImportBakedTexture(RhinoDoc doc, NORTAZAAssetInfo asset, string stamp) {
      // Uses the same white, 0.5 roughness, non-metal defaults as BuildMaterial, with the baked
      // image as the only map. It is not marked linear because it holds color.
      Material mat = new Material { Name = "NORTAZA" + asset.Name + stamp };
      mat.ToPhysicallyBased();
      PhysicallyBasedMaterial pbr = mat.PhysicallyBased;
      pbr.BaseColor = new Rhino.Display.Color4f(1f, 1f, 1f, 1f);
      pbr.Roughness = 0.5;
      pbr.Metallic = 0;
      AssignMap(pbr, "baked", asset.File, TextureType.PBR_BaseColor, false);
      // The baked texture's alpha drives the object's transparency
      // (alpha 0 = invisible).
      try {
        // A failure here is only logged, and the material is still added without alpha
        // transparency.
        pbr.UseBaseColorTextureAlphaForObjectAlphaTransparencyTexture = true;
      } catch (Exception ex) {
        NORTAZALog.Write("Baked alpha failed: " + ex.Message);
      }
      RenderMaterial rm = AddRenderMaterial(doc, mat);
      if (ApplyTextureToSelected) {
        int count = ApplyToSelected(doc, rm);
        NORTAZALog.Write("Baked texture imported and applied to " + count + " object(s)");
      } else NORTAZALog.Write("Baked texture imported successfully");
    }

    static void ImportModel(RhinoDoc doc, NORTAZAAssetInfo asset, string stamp) {
      // File is set only when ResolveAsset found an a23dmod name ending in .fbx.
      if (string.IsNullOrEmpty(asset.File) || !File.Exists(asset.File))
        throw new FileNotFoundException("No NORTAZA model (.fbx) found in " + asset.Folder);

      // The Id snapshot before the import is the only way new objects are told apart from existing
      // ones.
      var before = new HashSet<Guid>(AllObjects(doc).Select(o => o.Id));
      bool rhinoOk = doc.Import(asset.File);
      var imported = AllObjects(doc).Where(o => !before.Contains(o.Id)).ToList();

      // A false return alone is not fatal when objects still arrived; the import fails only when
      // both happen.
      if (!rhinoOk && imported.Count == 0)
        throw new InvalidOperationException("Rhino could not import " + Path.GetFileName(asset.File));

      // Rotate the new geometry when Rhino's "Map Y to Z" FBX option was off.
      if (!RhinoMapsFbxYToZ()) imported = RotateYUpToZUp(doc, imported);

      // Map the model's own textures onto the Rhino materials it imported.
      var assetMatIds = new HashSet<Guid>();
      // Objects are grouped by their imported material name, compared exactly, so each name gets
      // one rebuilt material.
      var byName = new Dictionary<string, List<RhinoObject>>(StringComparer.Ordinal);
      foreach (var obj in imported) {
        // Every material the FBX brought in becomes a removal candidate, even for objects skipped
        // below for having no material name.
        RenderMaterial src = SourceRenderMaterial(obj);
        if (src != null) assetMatIds.Add(src.Id);
        string materialName = SourceMaterialName(obj);
        if (string.IsNullOrEmpty(materialName)) continue;
        List<RhinoObject> list;
        if (!byName.TryGetValue(materialName, out list)) byName[materialName] = list = new List<RhinoObject>();
        list.Add(obj);
      }

      foreach (var pair in byName) {
        // The name narrows the search, e.g. "*Wood*_albedo.*". A name with no matching files keeps
        // its imported material.
        var maps = FindMaps(asset.Folder, pair.Key);
        if (!HasAnyMap(maps)) {
          NORTAZALog.Write("No texture maps found for material " + pair.Key);
          continue;
        }
        // Named "<source name>_<seconds>", so reimports do not clash with earlier ones.
        RenderMaterial rm = BuildMaterial(doc, maps, pair.Key + "_" + stamp);
        foreach (RhinoObject obj in pair.Value) {
          // A failure on one object is logged, and the rest of that material's objects still get
          // it.
          try { doc.Objects.ModifyRenderMaterial(obj, rm); }
          catch (Exception ex) { NORTAZALog.Write("Assign material failed on " + obj.Id + ": " + ex.Message); }
        }
      }

      // The imported FBX materials are bare duplicates of our PBR ones - drop
      // the ones left unused so the import leaves nothing behind.
      RemoveUnusedMaterials(doc, assetMatIds);

      // Groups.Add returns a negative index on failure. Only a log line follows, and the new
      // objects are still selected.
      if (imported.Count > 0) {
        string groupName = "NORTAZA" + asset.Name + stamp;
        int groupIndex = doc.Groups.Add(groupName, imported.Select(o => o.Id));
        if (groupIndex < 0) NORTAZALog.Write("Could not group imported objects");
        doc.Objects.UnselectAll();
        doc.Objects.Select(imported.Select(o => o.Id));
      }
      NORTAZALog.Write("Model imported successfully (" + imported.Count + " object(s))");
    }

    /// <summary>
    /// Used both to read the FBX import plug-in's settings and to find its settings folder by the
    /// "(&lt;id&gt;)" suffix on the folder name.
    /// </summary>
    static readonly Guid FbxImportPlugInId = new Guid("14d5de39-a978-4b61-8504-af2a208665ed");

    // Rhino's FBX "Map Y to Z" option (plug-in settings, defaults to true).
    static bool RhinoMapsFbxYToZ() {
      try {
        // Plug-in settings are read first, then the XML file. With neither, true is assumed, so
        // the model is not rotated.
        var settings = PlugIn.GetPluginSettings(FbxImportPlugInId, true);
        bool value;
        if (settings != null && settings.TryGetBool("FBX YToZ", out value)) return value;
      } catch (Exception) {}
      bool? fileValue = ReadFbxYToZFromSettingsFile();
      return fileValue ?? true;
    }

    static bool? ReadFbxYToZFromSettingsFile() {
      try {
        var plugin = CalvaNiaPlugIn.Instance;
        if (plugin == null) return null;

        string pluginSettingsDir = plugin.SettingsDirectory;
        // Two GetDirectoryName calls step from this plug-in's settings folder up to the folder
        // that holds each plug-in's own folder.
        string pluginBase = Path.GetDirectoryName(Path.GetDirectoryName(pluginSettingsDir.TrimEnd(Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar)));
        if (string.IsNullOrEmpty(pluginBase) || !Directory.Exists(pluginBase)) return null;

        string marker = "(" + FbxImportPlugInId.ToString("D") + ")";
        string fbxDir = Directory.GetDirectories(pluginBase)
          .FirstOrDefault(d => Path.GetFileName(d).EndsWith(marker, StringComparison.OrdinalIgnoreCase));
        if (fbxDir == null) return null;

        string settingsDir = Path.Combine(fbxDir, "settings");
        if (!Directory.Exists(settingsDir)) return null;

        // Prefer the settings-<languageCode>.xml named like this plug-in's own
        // settings file; otherwise take the most recently written one.
        string preferred = null;
        if (Directory.Exists(pluginSettingsDir))
          preferred = Directory.GetFiles(pluginSettingsDir, "settings-*.xml")
            .Select(Path.GetFileName).FirstOrDefault();

        // The same settings-*.xml file name is reused inside the FBX folder. When no such file
        // exists, the newest file is read instead.
        string settings = preferred != null ? Path.Combine(settingsDir, preferred) : null;
        if (settings == null || !File.Exists(settings))
          settings = Directory.GetFiles(settingsDir, "settings-*.xml")
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (settings == null) return null;

        // Reads the True or False text of the element whose key attribute is "FBX YToZ", ignoring
        // case. Any other value gives null.
        Match m = Regex.Match(File.ReadAllText(settings),
          "key=\"FBX YToZ\">\\s*(True|False)\\s*<", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        return string.Equals(m.Groups[1].Value, "True", StringComparison.OrdinalIgnoreCase);
      } catch (Exception) { return null; }
    }

    // Rotates Y-up geometry 90deg about +X so it stands Z-up in Rhino.
    static List<RhinoObject> RotateYUpToZUp(RhinoDoc doc, List<RhinoObject> objects) {
      // A +90° turn about X maps +Y (0,1,0) onto +Z (0,0,1).
      var xf = Transform.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin);
      var rotated = new List<RhinoObject>();
      foreach (var obj in objects) {
        try {
          // Transform with deleting the original set replaces the object. The list is rebuilt so
          // later steps use the live objects, with the old reference kept when no new one is
          // found.
          Guid newId = doc.Objects.Transform(obj, xf, true);
          var newObj = newId == Guid.Empty ? null : doc.Objects.Find(newId);
          rotated.Add(newObj ?? obj);
        } catch (Exception ex) {
          NORTAZALog.Write("Up-axis fix failed on " + obj.Id + ": " + ex.Message);
          rotated.Add(obj);
        }
      }
      NORTAZALog.Write("Rotated model to Z-up (Rhino's FBX 'Map Y to Z' option is off)");
      return rotated;
    }

    static IEnumerable<RhinoObject> AllObjects(RhinoDoc doc) {
      // Locked, hidden and light objects are included, while grips and deleted objects are left
      // out. ToList takes a snapshot, so later document changes do not disturb callers that
      // enumerate it.
      var settings = new ObjectEnumeratorSettings {
        NormalObjects = true,
        LockedObjects = true,
        HiddenObjects = true,
        IncludeLights = true,
        IncludeGrips = false,
        DeletedObjects = false
      };
      return doc.Objects.GetObjectList(settings).ToList();
    }

    static RenderMaterial SourceRenderMaterial(RhinoObject obj) {
      // Exceptions become null, so callers treat failure as having no material.
      try { return obj.GetRenderMaterial(true); }
      catch (Exception) { return null; }
    }

    // Removes imported asset render materials no object uses any more.
    static void RemoveUnusedMaterials(RhinoDoc doc, HashSet<Guid> candidates) {
      // Only ids collected from the imported FBX materials are ever removed, and only when no
      // object or layer still uses them.
      if (candidates.Count == 0) return;
      var used = new HashSet<Guid>();
      foreach (RhinoObject obj in AllObjects(doc)) {
        RenderMaterial rm = SourceRenderMaterial(obj);
        if (rm != null) used.Add(rm.Id);
      }
      // Layer materials count as used, so a layer-assigned material is kept even if no object
      // refers to it directly.
      foreach (Layer layer in doc.Layers) {
        try {
          RenderMaterial rm = layer.RenderMaterial;
          if (rm != null) used.Add(rm.Id);
        } catch (Exception) {}
      }
      // Copy first: Remove may mutate doc.RenderMaterials' live enumerator.
      foreach (RenderMaterial rm in doc.RenderMaterials.ToList()) {
        if (!candidates.Contains(rm.Id) || used.Contains(rm.Id)) continue;
        try { doc.RenderMaterials.Remove(rm); }
        catch (Exception ex) { NORTAZALog.Write("Could not remove unused material " + rm.Name + ": " + ex.Message); }
      }
    }

    /// <summary>
    /// The render material name is preferred. The plain Material name is a fallback, and null means
    /// the object is skipped for rebuilding.
    /// </summary>
    static string SourceMaterialName(RhinoObject obj) {
      try {
        RenderMaterial rm = obj.GetRenderMaterial(true);
        if (rm != null && !string.IsNullOrEmpty(rm.Name)) return rm.Name;
      } catch (Exception) {}
      try {
        Material mat = obj.GetMaterial(true);
        if (mat != null && !string.IsNullOrEmpty(mat.Name)) return mat.Name;
      } catch (Exception) {}
      return null;
    }

    // Skips lights/annotations: render materials only belong on geometry.
    static int ApplyToSelected(RhinoDoc doc, RenderMaterial material) {
      int count = 0;
      // Only assignments that report success are counted, so the logged count can be smaller than
      // the selection.
      foreach (RhinoObject obj in doc.Objects.GetSelectedObjects(false, false)) {
        if (obj.ObjectType == ObjectType.Light || obj.ObjectType == ObjectType.Annotation) continue;
        try { if (doc.Objects.ModifyRenderMaterial(obj, material)) count++; }
        catch (Exception ex) { NORTAZALog.Write("Apply to selected failed: " + ex.Message); }
      }
      return count;
    }

    /// <summary>
    /// Starts white, non-metal and at 0.5 roughness, then sets a scalar to 1 when its map is
    /// accepted. A missing map leaves the default in place.
    /// </summary>
    static RenderMaterial BuildMaterial(RhinoDoc doc, Dictionary<string, string> maps, string name) {
      Material mat = new Material { Name = name };
      mat.ToPhysicallyBased();
      PhysicallyBasedMaterial pbr = mat.PhysicallyBased;
      pbr.BaseColor = new Rhino.Display.Color4f(1f, 1f, 1f, 1f);
      pbr.Metallic = 0;
      pbr.Roughness = 0.5;

      // Albedo and emissive are color images and are not marked linear. Every other map holds data
      // and is marked linear.
      AssignMap(pbr, "albedo", maps["albedo"], TextureType.PBR_BaseColor, false);
      AssignMap(pbr, "ambient occlusion", maps["ao"], TextureType.PBR_AmbientOcclusion, true);
      if (AssignMap(pbr, "metallic", maps["metallic"], TextureType.PBR_Metallic, true)) pbr.Metallic = 1;
      // With no roughness map, the translucency roughness map is used instead.
      string roughMap = maps["roughness"] ?? maps["translucencyRoughness"];
      if (AssignMap(pbr, "roughness", roughMap, TextureType.PBR_Roughness, true)) pbr.Roughness = 1;
      // The normal map goes into the Bump slot.
      AssignMap(pbr, "normal", maps["normal"], TextureType.Bump, true);
      AssignMap(pbr, "height", maps["height"], TextureType.PBR_Displacement, true);
      AssignMap(pbr, "opacity", maps["opacity"], TextureType.PBR_Alpha, true);
      if (AssignMap(pbr, "emissive", maps["emissive"], TextureType.PBR_Emission, false))
        pbr.Emission = new Rhino.Display.Color4f(1f, 1f, 1f, 1f);
      if (AssignMap(pbr, "clear coat", maps["clearCoat"], TextureType.PBR_Clearcoat, true)) pbr.Clearcoat = 1;
      AssignMap(pbr, "clear coat roughness", maps["clearCoatRoughness"], TextureType.PBR_ClearcoatRoughness, true);
      AssignMap(pbr, "specular level", maps["specularLevel"], TextureType.PBR_Specular, true);
      AssignMap(pbr, "ior", maps["ior"], TextureType.PBR_OpacityIor, true);

      return AddRenderMaterial(doc, mat);
    }

    static bool AssignMap(PhysicallyBasedMaterial pbr, string label, string path, TextureType slot, bool linear) {
      // An empty path returns false without logging; missing maps are expected.
      if (string.IsNullOrEmpty(path)) return false;
      try {
        Texture tex = new Texture { FileName = path, Enabled = true };
        tex.TextureType = slot;
        if (linear) MarkLinear(tex);
        // True only when the PBR material accepts the texture. Rejections and exceptions are
        // logged and return false, so callers never raise a scalar for a map that did not take.
        if (!pbr.SetTexture(tex, slot)) { NORTAZALog.Write("PBR " + label + " was not accepted"); return false; }
        return true;
      } catch (Exception ex) { NORTAZALog.Write("PBR " + label + " failed: " + ex.Message); return false; }
    }

    // Newer Rhino builds expose Texture.TreatAsLinear. Reflection keeps
    // older Rhino builds compiling and loading.
    static readonly PropertyInfo TreatAsLinearProperty =
      typeof(Texture).GetProperty("TreatAsLinear");

    static void MarkLinear(Texture tex) {
      // The property is null on builds without it, and the map then keeps its default color
      // handling.
      if (TreatAsLinearProperty == null || !TreatAsLinearProperty.CanWrite) return;
      try { TreatAsLinearProperty.SetValue(tex, true, null); } catch (Exception) {}
    }

    static RenderMaterial AddRenderMaterial(RhinoDoc doc, Material mat) {
      // The name is copied explicitly onto the render material. A null result throws inside Run's
      // try, so the undo record is still closed.
      RenderMaterial rm = RenderMaterial.FromMaterial(mat, doc);
      if (rm == null) throw new InvalidOperationException("Could not create material " + mat.Name);
      rm.Name = mat.Name;
      doc.RenderMaterials.Add(rm);
      return rm;
    }
  }
}
