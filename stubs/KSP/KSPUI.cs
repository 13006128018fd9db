// Stand-in for KSP's UI roots (KSP.UI): the canvases, made in flight with a few panels each (nothing is drawn), and the portrait gallery (none exists).
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI
{
    public partial class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }

        public Canvas mainCanvas;
        public Canvas appCanvas;
        public Camera uiCamera;

        /// <summary>The flight UI: the main canvas (altimeter, navball, staging) and the app canvas (toolbar, resources).</summary>
        public static UIMasterController Create()
        {
            var go = new GameObject("_UIMaster");
            var m = go.AddComponent<UIMasterController>();
            m.mainCanvas = MakeCanvas(go.transform, "MainCanvas", ("Altimeter", new Vector2(0f, 500f)), ("NavBall", new Vector2(0f, -420f)), ("StageManager", new Vector2(-880f, -200f)));
            m.appCanvas = MakeCanvas(go.transform, "AppCanvas", ("ApplicationLauncher", new Vector2(930f, 200f)), ("ResourceDisplay", new Vector2(760f, 380f)));
            return m;
        }

        private static Canvas MakeCanvas(Transform parent, string name, params (string name, Vector2 position)[] panels)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            go.transform.SetParent(parent, false);
            foreach (var (panelName, position) in panels)
            {
                var panel = new GameObject(panelName, typeof(RectTransform));
                panel.transform.SetParent(go.transform, false);
                ((RectTransform)panel.transform).anchoredPosition = position;
            }
            return go.GetComponent<Canvas>();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace KSP.UI.Screens.Flight
{
    /// <summary>The crew portraits at the bottom right.</summary>
    public partial class KerbalPortraitGallery : MonoBehaviour
    {
        public static KerbalPortraitGallery Instance { get; private set; }

        public List<KerbalPortrait> ActiveCrewItems = new List<KerbalPortrait>();
    }

    public partial class KerbalPortrait : MonoBehaviour
    {
    }
}
