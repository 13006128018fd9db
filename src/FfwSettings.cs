namespace FarFutureWeaponry
{
    /// <summary>
    /// The Living Flesh missile's single difficulty affordance: the chance that each crewmember aboard a craft
    /// its warhead touches is taken over. A field handed to HighLogic.CurrentGame.Parameters is read live, so a
    /// change in the mid-game settings menu takes effect on the very next hit with no craft reload.
    /// </summary>
    public class FfwSettings : GameParameters.CustomParameterNode
    {
        public override string Title
        {
            get { return "Living Flesh"; }
        }

        public override string DisplaySection
        {
            get { return "Far Future Weaponry"; }
        }
        public override string Section
        {
            get { return "Far Future Weaponry"; }
        }
        public override int SectionOrder
        {
            get { return 1; }
        }

        public override GameParameters.GameMode GameMode
        {
            get { return GameParameters.GameMode.ANY; }
        }

        public override bool HasPresets
        {
            get { return false; }
        }

        /// <summary>
        /// The current chance as a probability, read fresh on every call. Before the settings exist there is
        /// nothing to read, and the default of 0.25 is returned.
        /// </summary>
        public static float PossessionChance
        {
            get
            {
                // The null-conditional chain yields null when no game is loaded.
                var s = HighLogic.CurrentGame?.Parameters?.CustomParams<FfwSettings>();
                // Clamped in case a stored value lies outside 0 to 1.
                return s != null ? UnityEngine.Mathf.Clamp01(s.possessionChance) : 0.25f;
            }
        }

        /// <summary>
        /// 21 steps over 0 to 1 give 5% increments, shown as whole percents.
        /// </summary>
        [GameParameters.CustomFloatParameterUI("Possession chance",
            toolTip = "The chance that each Kerbal aboard a craft hit by a Living Flesh Missile is taken over",
            minValue = 0f, maxValue = 1f, stepCount = 21, displayFormat = "P0")]
        public float possessionChance = 0.25f;
    }
}
