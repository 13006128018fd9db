// Stand-in for Unity's Animation, AnimationState and Animator: playback settings kept; nothing is animated.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>One clip's playback state on an Animation.</summary>
    public sealed partial class AnimationState
    {
        public float speed { get; set; } = 1f;
    }

    /// <summary>Legacy animation: its clips' states, enumerable.</summary>
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();

        public bool playAutomatically { get; set; } = true;

        /// <summary>Stops every clip: nothing plays here.</summary>
        public void Stop() { }

        public IEnumerator GetEnumerator() { return states.GetEnumerator(); }
    }

    public sealed partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
