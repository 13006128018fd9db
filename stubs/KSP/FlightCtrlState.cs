// Stand-in for KSP's FlightCtrlState: one physics frame's flight controls, handed to OnFlyByWire handlers.
public partial class FlightCtrlState
{
    public float pitch;
    public float yaw;
    public float roll;
    public float mainThrottle;
    public float wheelThrottle;
    public float wheelSteer;

    /// <summary>All controls to neutral, throttle closed.</summary>
    public void Neutralize()
    {
        pitch = yaw = roll = 0f;
        mainThrottle = 0f;
        wheelThrottle = wheelSteer = 0f;
    }

    public void CopyFrom(FlightCtrlState st)
    {
        pitch = st.pitch;
        yaw = st.yaw;
        roll = st.roll;
        mainThrottle = st.mainThrottle;
        wheelThrottle = st.wheelThrottle;
        wheelSteer = st.wheelSteer;
    }
}

/// <summary>A handler that may change a vessel's controls before they act (Vessel.OnFlyByWire).</summary>
public delegate void FlightInputCallback(FlightCtrlState st);
