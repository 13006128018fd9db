// Stand-in for KSP's ScreenMessages: on-screen messages, here one log line each.
using UnityEngine;

public enum ScreenMessageStyle
{
    UPPER_LEFT,
    UPPER_CENTER,
    UPPER_RIGHT,
    LOWER_CENTER,
}

public partial class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;

    public ScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        this.message = message;
        this.duration = duration;
        this.style = style;
    }
}

public partial class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(string message, float duration)
    {
        return PostScreenMessage(message, duration, ScreenMessageStyle.UPPER_CENTER);
    }

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // Only writes the text to the Unity log here, where KSP shows it on screen for the
        // duration.
        Debug.Log("[Screen] " + message);
        return new ScreenMessage(message, duration, style);
    }
}
