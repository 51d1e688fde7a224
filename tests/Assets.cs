/*
 * Builds throwaway inputs for the tests. Files makes a folder whose files each hold their own
 * name, TextureSet and Zip add a named texture folder and its archive on top of that, and Fbx
 * writes a tiny ASCII scene with two meshes and two materials.
 */
using System.IO;
using System.IO.Compression;

namespace NORTAZA.Tests
{
    /// <summary>Small assets in NORTAZA's naming; map files only need their names.</summary>
    static class Assets
    {
        /// <summary>
        /// Creates dir if needed and writes each name as both file name and content, so no file is
        /// empty. It returns dir, so calls can be nested as TextureSet does.
        /// </summary>
        public static string Files(string dir, params string[] names)
        {
            Directory.CreateDirectory(dir);
            foreach (string name in names)
                File.WriteAllText(Path.Combine(dir, name), name);
            return dir;
        }

        public static string TextureSet(string parent, string name = "_01_nortaza_Fabric_01_")
        {
            return Files(Path.Combine(parent, name), "Fabric_a23dtex.txt", "Fabric_albedo.png", "Fabric_normal.png", "Fabric_roughness.png", "Fabric_metallic.png");
        }

        public static string Zip(string folder, string extension = ".zip")
        {
            // The archive sits beside the folder, so _01_nortaza_Fabric_01_ gives
            // _01_nortaza_Fabric_01_.zip. CreateFromDirectory throws if that file already exists,
            // so each folder is zipped once per extension.
            string archive = folder + extension;
            ZipFile.CreateFromDirectory(folder, archive);
            return archive;
        }

        /// <summary>An ASCII FBX with the meshes Seat (Wood) and Legs (Metal).</summary>
        public static string Fbx(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, @"; FBX 7.4.0 project file
FBXHeaderExtension:  {
}
Objects:  {
	Geometry: 100, ""Geometry::Seat"", ""Mesh"" {
		Vertices: *6 {
			a: 0,0,0,1,2,3
		}
	}
	Geometry: 101, ""Geometry::Legs"", ""Mesh"" {
		Vertices: *3 {
			a: 4,5,6
		}
	}
	Model: 200, ""Model::Seat"", ""Mesh"" {
	}
	Model: 201, ""Model::Legs"", ""Mesh"" {
	}
	Material: 300, ""Material::Wood"", """" {
	}
	Material: 301, ""Material::Metal"", """" {
	}
}
Connections:  {
	C: ""OO"",200,0
	C: ""OO"",201,0
	C: ""OO"",100,200
	C: ""OO"",101,201
	C: ""OO"",300,200
	C: ""OO"",301,201
}
");
            return path;
        }
    }
}
