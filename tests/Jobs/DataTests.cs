using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FfwHost;
using Xunit;

namespace FarFutureWeaponry.Tests.Jobs
{
    public class DataTests
    {
        [Fact]
        public void EveryPartLoadsWithoutAWarningAndShowsItsModulesWithTheirFields()
        {
            string dir = Path.Combine(Scene.FindRoot(), "GameData", "FarFutureWeaponry", "Parts");
            string[] names = Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            string scene = string.Concat(names.Select((n, i) =>
                "VESSEL { name = " + n + "  position = " + i * 40 + ",200,0  PART { name = " + n + " } }\n")) + "REPORT { }";
            string[] log = Scene.RunHere(scene).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            // GameData read, patched and compiled into parts (the mod's and the stock ones) without a word of complaint
            Assert.DoesNotContain(log.TakeWhile(l => l != "[host] main menu"), l => l.StartsWith("[WRN]") || l.StartsWith("[ERR]") || l.StartsWith("[EXC]"));

            // the REPORT: part -> module -> the fields it shows
            var shown = new Dictionary<string, Dictionary<string, HashSet<string>>>();
            Dictionary<string, HashSet<string>> modules = null;
            foreach (string line in log.SkipWhile(l => !l.StartsWith("REPORT")))
            {
                Match p = Regex.Match(line, @"^  \[\d+\] (\w+) ");
                Match m = Regex.Match(line, @"^    (\w+): (.*)$");
                if (p.Success) shown[p.Groups[1].Value] = modules = new Dictionary<string, HashSet<string>>();
                else if (m.Success && modules != null)
                    modules[m.Groups[1].Value] = new HashSet<string>(Regex.Matches(m.Groups[2].Value, @"(\w+)=(?:""[^""]*""|\([^)]*\)|\S+)")
                        .Cast<Match>().Select(f => f.Groups[1].Value));
            }

            foreach (string name in names)
            {
                Assert.True(shown.ContainsKey(name), name + " is not in the REPORT");
                Assert.Contains("ModuleFFWRust", shown[name].Keys);
                // every module of the config is there, and every value the config gives is one of its fields
                ConfigNode part = ConfigNode.Load(Path.Combine(dir, name, name + ".cfg")).GetNodes("PART")[0];
                foreach (ConfigNode module in part.GetNodes("MODULE"))
                {
                    string type = module.GetValue("name");
                    Assert.True(shown[name].ContainsKey(type), name + ": no " + type);
                    foreach (ConfigNode.Value v in module.values)
                        if (v.name != "name") Assert.True(shown[name][type].Contains(v.name), name + ": " + type + " has no field " + v.name);
                }
            }

            // every part module of the mod sits on at least one part
            var onParts = new HashSet<string>(shown.Values.SelectMany(m => m.Keys));
            Assert.All(typeof(ModuleFFWRust).Assembly.GetTypes().Where(t => typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract),
                t => Assert.Contains(t.Name, onParts));
            // and the patch puts rust on every part of the data, the stock ones too
            Assert.All(PartLoader.LoadedPartsList.Where(a => a.partUrl != ""),
                a => Assert.NotNull(a.partPrefab.GetComponent<ModuleFFWRust>()));
        }
    }
}
