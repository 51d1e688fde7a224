/*
 * Adds a Rhino file-import entry for .nortaza and .zip files and hands each read to a public
 * static ImportPath method, found by reflection in a separately loaded CalvaNia assembly. ReadFile
 * gets that method from FindImportMethod. FindImportMethod first scans the loaded assemblies; if
 * the method is not there, it asks Rhino to load the plug-in with the stored id and scans once
 * more. The method is called with only the file name, and only a returned boolean true counts as a
 * successful import.
 */
using System;
using System.Reflection;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace NORTAZA.FileImport
{
    public class DrabeNixPlugIn : FileImportPlugIn
    {
        private static readonly Guid MainPlugInId = new Guid("4C3E6594-0CE6-4C27-9F03-2EE2208F0291");
        private const string MainAssemblyName = "CalvaNia";
        private const string MainTypeName = "NORTAZA.CalvaNiaPlugIn";

        protected override FileTypeList AddFileTypes(FileReadOptions options)
        {
            FileTypeList list = new FileTypeList();
            list.AddFileType("NORTAZA Asset (*.nortaza, *.zip)", new string[] { "nortaza", "zip" });
            return list;
        }

        protected override bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options)
        {
            MethodInfo import = FindImportMethod();
            if (import == null)
            {
                RhinoApp.WriteLine("[NORTAZA] NORTAZA Asset Importer is not loaded; cannot import " + filename);
                return false;
            }

            try
            {
                object result = import.Invoke(null, new object[] { filename });
                // Any other result, including null or a value that is not a bool, is reported to
                // Rhino as a failed read.
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions thrown inside the target in a TargetInvocationException,
                // so the inner exception holds the meaningful message.
                Exception real = ex.InnerException ?? ex;
                RhinoApp.WriteLine("[NORTAZA] Import failed: " + real.Message);
                return false;
            }
        }

        private static MethodInfo FindImportMethod()
        {
            MethodInfo cached = LookupImportMethod();
            if (cached != null) return cached;

            try
            {
                // Load errors are ignored here; if the second lookup still returns null, ReadFile
                // prints the not-loaded message.
                PlugIn.LoadPlugIn(MainPlugInId);
            }
            catch
            {
            }

            return LookupImportMethod();
        }

        private static MethodInfo LookupImportMethod()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName name;
                try
                {
                    // An assembly whose name cannot be read is skipped instead of ending the scan.
                    name = assembly.GetName();
                }
                catch
                {
                    continue;
                }
                if (!string.Equals(name.Name, MainAssemblyName, StringComparison.Ordinal))
                    continue;

                Type t = assembly.GetType(MainTypeName, false);
                if (t == null) continue;

                MethodInfo method = t.GetMethod("ImportPath", BindingFlags.Public | BindingFlags.Static);
                // The first loaded assembly that has both the type and the method wins, and later
                // assemblies are not checked.
                if (method != null) return method;
            }
            return null;
        }
    }
}
