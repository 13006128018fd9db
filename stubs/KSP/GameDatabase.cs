// Stand-in for KSP's GameDatabase: every .cfg under the GameData folders, read into url-named config nodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class GameDatabase
{
    public static GameDatabase Instance { get; private set; } = new GameDatabase();

    public UrlDir root = new UrlDir();

    private readonly List<string> folders = new List<string>();

    /// <summary>
    /// Starts a fresh database and reads every .cfg file under each GameData folder (in path order).
    /// Each top-level node of a file is one UrlConfig, its url "folder/path/file/name" relative to GameData.
    /// </summary>
    public static void Load(params string[] gameDataFolders)
    {
        Instance = new GameDatabase();
        foreach (string folder in gameDataFolders)
        {
            if (!Directory.Exists(folder)) continue;
            string full = Path.GetFullPath(folder);
            Instance.folders.Add(full);
            var files = Directory.GetFiles(full, "*.cfg", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string rel = file.Substring(full.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                string fileUrl = rel.Substring(0, rel.Length - ".cfg".Length);
                foreach (ConfigNode node in ConfigNode.Load(file).nodes)
                    Instance.root.AllConfigs.Add(new UrlDir.UrlConfig(fileUrl, node));
            }
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return root.AllConfigs.Where(c => c.type == typeName).Select(c => c.config).ToArray();
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName)
    {
        return root.AllConfigs.Where(c => c.type == typeName).ToArray();
    }

    /// <summary>Image files aren't decoded here, and the mod ships none: every texture is missing (null).</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        return null;
    }

    /// <summary>Whether a model file (.mu) exists at that url under a GameData folder.</summary>
    public bool ExistsModel(string url)
    {
        return folders.Any(f => File.Exists(Path.Combine(f, url + ".mu")));
    }
}

/// <summary>Stand-in for KSP's UrlDir: the loaded config files' nodes.</summary>
public partial class UrlDir
{
    public readonly List<UrlConfig> AllConfigs = new List<UrlConfig>();

    /// <summary>One top-level node of a .cfg file: type is the node's name, name its `name` value.</summary>
    public partial class UrlConfig
    {
        public string type;
        public string name;
        public string url;
        public ConfigNode config;

        public UrlConfig(string fileUrl, ConfigNode config)
        {
            this.config = config;
            type = config.name;
            name = config.GetValue("name") ?? type;
            url = fileUrl + "/" + name;
        }
    }
}
