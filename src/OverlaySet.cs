using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// One overlay per part of a vessel, kept in step with the part list so parts
    /// added or lost get the treatment too.
    internal sealed class OverlaySet
    {
        readonly Dictionary<Part, PartOverlay> byPart = new Dictionary<Part, PartOverlay>();
        readonly List<PartOverlay> list = new List<PartOverlay>();
        readonly List<Part> gone = new List<Part>();
        /// <summary>
        /// -1 matches no part count, so the first Sync always builds, even for a vessel with no
        /// parts.
        /// </summary>
        int count = -1;

        public List<PartOverlay> Overlays => list;
        public int Count => list.Count;

        public void Sync(Vessel v, Shader shader, string name, bool follow = true)
        {
            // Only a change in the part count triggers a rebuild.
            if (v == null || v.parts.Count == count) return;
            count = v.parts.Count;
            gone.Clear();
            // A part that has left its vessel (decoupled, swapped off) keeps its reference,
            // so it has to be dropped explicitly; its overlay vanishes with it.
            foreach (var kv in byPart) if (kv.Key == null || kv.Key.vessel != v) gone.Add(kv.Key);
            // Removals are collected first because the dictionary can't change while it is
            // enumerated.
            foreach (Part p in gone) { if (byPart[p] != null) byPart[p].Destroy(); byPart.Remove(p); }
            foreach (Part p in v.parts)
            {
                if (p == null || byPart.ContainsKey(p)) continue;
                var o = new PartOverlay(p, shader, name, follow);
                // A part with no hull meshes keeps a null entry, so it isn't rebuilt on every
                // sync.
                if (o.Empty) { o.Destroy(); byPart[p] = null; } else byPart[p] = o;
            }
            list.Clear();
            foreach (PartOverlay o in byPart.Values) if (o != null) list.Add(o);
        }

        public void Clear()
        {
            foreach (PartOverlay o in byPart.Values) if (o != null) o.Destroy();
            byPart.Clear();
            list.Clear();
            // Resetting the count makes the next Sync rebuild from scratch.
            count = -1;
        }
    }
}
