// Stand-in for BDArmory's BulletInfo: a kind of round, read from a BULLET config node by name.
using System.Collections.Generic;
using System.Globalization;

namespace BDArmory.Bullets
{
    public partial class BulletInfo
    {
        public string name { get; private set; }
        /// <summary>mm</summary>
        public float caliber = 20f;
        /// <summary>kg</summary>
        public float bulletMass = 0.1f;
        /// <summary>m/s</summary>
        public float bulletVelocity = 1000f;
        /// <summary>kg of TNT; above 0 the round explodes where it strikes.</summary>
        public float tntMass;

        private static GameDatabase readFrom;
        private static readonly Dictionary<string, BulletInfo> bullets = new Dictionary<string, BulletInfo>();

        private BulletInfo(string name)
        {
            this.name = name;
        }

        /// <summary>The kind of that name from the game's BULLET nodes, or a new one with the default values.</summary>
        internal static BulletInfo Get(string name)
        {
            if (readFrom != GameDatabase.Instance)
            {
                readFrom = GameDatabase.Instance;
                bullets.Clear();
                foreach (ConfigNode node in readFrom.GetConfigNodes("BULLET"))
                {
                    string n = node.GetValue("name");
                    if (n == null) continue;
                    var b = new BulletInfo(n);
                    b.caliber = Read(node, "caliber", b.caliber);
                    b.bulletMass = Read(node, "bulletMass", b.bulletMass);
                    b.bulletVelocity = Read(node, "bulletVelocity", b.bulletVelocity);
                    b.tntMass = Read(node, "tntMass", b.tntMass);
                    bullets[n] = b;
                }
            }
            if (!bullets.TryGetValue(name, out BulletInfo info)) bullets[name] = info = new BulletInfo(name);
            return info;
        }

        private static float Read(ConfigNode node, string key, float otherwise)
        {
            return float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : otherwise;
        }
    }
}
