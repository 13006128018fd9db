/*
 * Lazily creates one persistent glitch component whose timer runs on real time, so it ignores game
 * time scale. OnGUI draws random translucent bars on each repaint while the timer runs. When the
 * UI option is on, Grab snapshots the top-level panels of two canvases. LateUpdate then jitters
 * those panels from the stored originals, and Restore puts them back when the timer ends or the
 * object is destroyed.
 */
using System.Collections.Generic;
using KSP.UI;
using UnityEngine;

namespace FarFutureWeaponry;

// Brief digital glitch: scanline flashes + jittered, recoloured, squashed UI panels. The panels are
// jittered from LateUpdate so it runs after the KSP UI has been laid out. The UI part is opt-in
// because it writes into the UI.
internal sealed class ScreenGlitch : MonoBehaviour
{
    static ScreenGlitch instance;
    float until, length, strength;
    bool ui;
    readonly List<Panel> panels = new List<Panel>();

    public static void Play(float seconds, float strength, bool ui = false)
    {
        if (instance == null)
        {
            var go = new GameObject("FFW screen glitch");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ScreenGlitch>();
        }
        // A new call restarts the timer and replaces strength; calls do not stack.
        instance.until = Time.realtimeSinceStartup + seconds;
        instance.length = seconds;
        instance.strength = strength;
        instance.enabled = true;
        // Snapshots only when UI jitter turns on, so jittered positions are never captured as
        // originals.
        if (ui && !instance.ui) instance.Grab();
        // UI jitter stays on until Restore, even if a later call passes false.
        instance.ui |= ui;
    }

    void Grab()
    {
        panels.Clear();
        var m = UIMasterController.Instance;
        if (m == null) return;
        foreach (var canvas in new[] { m.mainCanvas, m.appCanvas })
        {
            if (canvas == null) continue;
            foreach (Transform child in canvas.transform)
            {
                var rt = child as RectTransform;
                if (rt == null || !child.gameObject.activeInHierarchy) continue;
                var group = child.GetComponent<CanvasGroup>();
                var added = group == null;
                // A CanvasGroup is added where missing so alpha can be changed, and AddedGroup
                // marks it for removal later.
                if (added) group = child.gameObject.AddComponent<CanvasGroup>();
                panels.Add(new Panel { Rt = rt, Pos = rt.anchoredPosition, Scale = rt.localScale, Group = group, AddedGroup = added, Alpha = group.alpha });
            }
        }
    }

    void LateUpdate()
    {
        float t = until - Time.realtimeSinceStartup;
        if (t <= 0f)
        {
            if (ui) Restore();
            // Disabling stops both LateUpdate and OnGUI until the next Play.
            enabled = false;
            return;
        }
        if (!ui) return;
        // fade holds at strength for the first third of the glitch, then falls to zero: with
        // length 1 and 0.4 s left, it is 0.6 × strength.
        float fade = strength * Mathf.Clamp01(t / length * 1.5f);
        for (int i = 0; i < panels.Count; i++)
        {
            var p = panels[i];
            // Skips panels destroyed since the snapshot.
            if (p.Rt == null) continue;
            bool slice = Random.value < 0.35f * fade;
            // Each frame starts again from the stored original, so offsets never build up.
            p.Rt.anchoredPosition = p.Pos + (slice ? new Vector2(Random.Range(-40f, 40f), Random.Range(-6f, 6f)) * fade : Vector2.zero);
            p.Rt.localScale = slice && Random.value < 0.3f ? Vector3.Scale(p.Scale, new Vector3(Random.Range(0.85f, 1.2f), Random.Range(0.6f, 1.05f), 1f)) : p.Scale;
            if (p.Group != null) p.Group.alpha = slice && Random.value < 0.5f ? p.Alpha * Random.Range(0.1f, 0.7f) : p.Alpha;
        }
    }

    void Restore()
    {
        for (int i = 0; i < panels.Count; i++)
        {
            var p = panels[i];
            if (p.Rt == null) continue;
            p.Rt.anchoredPosition = p.Pos;
            p.Rt.localScale = p.Scale;
            if (p.Group != null)
            {
                // Only groups this class added are destroyed; existing groups get their alpha
                // back.
                if (p.AddedGroup) Destroy(p.Group);
                else p.Group.alpha = p.Alpha;
            }
        }
        panels.Clear();
        ui = false;
    }

    void OnGUI()
    {
        float t = until - Time.realtimeSinceStartup;
        // Drawing only on Repaint keeps the bars to one set per frame.
        if (t <= 0f || Event.current.type != EventType.Repaint) return;
        float fade = strength * Mathf.Clamp01(t / length * 1.5f);
        // Up to 14 bars at full fade.
        int bars = Mathf.CeilToInt(14f * fade);
        var prev = GUI.color;
        for (int i = 0; i < bars; i++)
        {
            float y = Random.value * Screen.height;
            float h = Random.Range(2f, 28f) * fade;
            float skew = Random.Range(-60f, 60f) * fade;
            Color c = Random.value < 0.5f ? new Color(0.2f, 1f, 0.9f) : (Random.value < 0.5f ? new Color(1f, 0.2f, 0.6f) : Color.white);
            c.a = Random.Range(0.08f, 0.35f) * fade;
            GUI.color = c;
            GUI.DrawTexture(new Rect(skew, y, Screen.width, h), Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    void OnDestroy() { Restore(); }

    private sealed class Panel
    {
        public RectTransform Rt;
        public Vector2 Pos;
        public Vector3 Scale;
        public CanvasGroup Group;
        public bool AddedGroup;
        public float Alpha;
    }
}
