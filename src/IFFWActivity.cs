namespace FarFutureWeaponry
{
    // Activity of an emitter: Activity is its intensity 0-1, LastEvent the
    // time it last changed.
    public interface IFFWActivity
    {
        /// <summary>
        /// This interface does not clamp the value to 0-1.
        /// </summary>
        float Activity { get; }
        float LastEvent { get; }
    }
}
