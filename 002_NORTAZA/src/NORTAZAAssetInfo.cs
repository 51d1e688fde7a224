/*
 * Holds an asset's type, folder, file and name; the name defaults to an underscore.
 */
namespace NORTAZA
{
    sealed class NORTAZAAssetInfo
    {
        public string Type;
        public string Folder;
        public string File;
        public string Name = "_";
    }
}
