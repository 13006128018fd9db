// Stand-in for Unity's AssetBundle: a missing file loads as null; Unity's bundle format isn't read. A bundle here is a
// text file naming the shaders it holds, one a line ('#' starts a comment line); it holds no other assets.
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class AssetBundle : Object
    {
        string[] shaders;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return new AssetBundle
            {
                name = Path.GetFileName(path),
                shaders = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray()
            };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return typeof(T) == typeof(Shader) ? shaders.Select(s => (T)(Object)Shader.Find(s)).ToArray() : new T[0];
        }
    }
}
