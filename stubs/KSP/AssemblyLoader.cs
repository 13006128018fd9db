// Stand-in for KSP's AssemblyLoader: the installed mods' assemblies, by name.
using System.Collections.Generic;
using System.Reflection;

public static partial class AssemblyLoader
{
    /// <summary>The installed assemblies; the host adds each mod it installs.</summary>
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    public partial class LoadedAssembly
    {
        public string name;
        public Assembly assembly;

        public LoadedAssembly(Assembly assembly, string name)
        {
            this.assembly = assembly;
            this.name = name;
        }
    }

    /// <summary>
    /// A type by its name (plain or full) among the loaded assemblies, then the game's own
    /// (Assembly-CSharp): how part modules, addons and scenarios are found.
    /// </summary>
    public static System.Type GetClassByName(string typeName)
    {
        foreach (LoadedAssembly a in loadedAssemblies)
        {
            System.Type t = Find(a.assembly, typeName);
            if (t != null) return t;
        }
        return Find(typeof(AssemblyLoader).Assembly, typeName);
    }

    /// <summary>Every type of the loaded assemblies, in load order: where addons, scenarios and settings pages are found.</summary>
    internal static IEnumerable<System.Type> LoadedTypes()
    {
        foreach (LoadedAssembly a in loadedAssemblies)
            foreach (System.Type t in a.assembly.GetTypes())
                yield return t;
    }

    private static System.Type Find(Assembly asm, string typeName)
    {
        System.Type t = asm.GetType(typeName);
        if (t != null) return t;
        foreach (System.Type x in asm.GetTypes())
            if (x.Name == typeName) return x;
        return null;
    }
}
