// Stand-in for ModuleManager: applies the `@TYPE[pattern] { ... }` patches in the loaded configs before parts are compiled.
using System.Linq;
using System.Text.RegularExpressions;

namespace ModuleManager
{
    public static class Patcher
    {
        /// <summary>
        /// Each top-level `@TYPE[pattern]` node adds its values and child nodes to every config of that type whose
        /// name matches the pattern (`*` and `?` wildcards); the patch nodes themselves leave the database.
        /// </summary>
        public static void Apply(GameDatabase database)
        {
            var patches = database.root.AllConfigs.Where(c => c.type.StartsWith("@")).ToList();
            foreach (UrlDir.UrlConfig patch in patches)
            {
                database.root.AllConfigs.Remove(patch);
                Match m = Regex.Match(patch.type, @"^@(\w+)\[([^\]]+)\]$");
                if (!m.Success)
                {
                    UnityEngine.Debug.LogWarning("[ModuleManager] unsupported patch " + patch.type);
                    continue;
                }
                var name = new Regex("^" + Regex.Escape(m.Groups[2].Value).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
                int applied = 0;
                foreach (UrlDir.UrlConfig target in database.root.AllConfigs.Where(c => c.type == m.Groups[1].Value && name.IsMatch(c.name)))
                {
                    foreach (ConfigNode.Value v in patch.config.values) target.config.AddValue(v.name, v.value);
                    foreach (ConfigNode n in patch.config.nodes) target.config.AddNode(n.CreateCopy());
                    applied++;
                }
                UnityEngine.Debug.Log($"[ModuleManager] {patch.url}: patched {applied} config(s).");
            }
        }
    }
}
