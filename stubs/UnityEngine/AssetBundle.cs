// Stand-in for Unity's AssetBundle: a missing file loads as null; Unity's bundle format isn't read, so a found bundle holds no assets.
using System.IO;

namespace UnityEngine
{
    public sealed partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path) };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return new T[0];
        }
    }
}
