// Stand-in for KSP's PopupDialog: a dialog box, here one log line with its title and message.
using UnityEngine;

public partial class PopupDialog : MonoBehaviour
{
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title,
        string message, string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal, string titleExtra)
    {
        Debug.Log("[Popup] " + title + ": " + message.Replace("\n", " / "));
        var dialog = new GameObject(dialogName).AddComponent<PopupDialog>();
        if (persistAcrossScenes) DontDestroyOnLoad(dialog.gameObject);
        return dialog;
    }
}
