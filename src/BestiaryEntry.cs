using System;

namespace MecaBestias
{
    /// <summary>Un registro del Bestiario: cuántas han caído, cuántas domadas y sus rasgos conocidos.</summary>
    [Serializable]
    public class BestiaryEntry
    {
        /// <summary>
        /// Kept in PlayerProfile.bestiary and serialized with the profile.
        /// </summary>
        public string speciesId;
        public bool seen;
        public int kills, tames;
        public int traitMask;      // bit por EnemyTrait
        public int rewardsClaimed;
    }
}
