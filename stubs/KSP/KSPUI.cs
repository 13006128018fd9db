// Stand-in for KSP's UI roots (KSP.UI): the canvases and the portrait gallery. There is no UI here, so none exists.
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
