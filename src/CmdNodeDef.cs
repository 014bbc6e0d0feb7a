namespace MecaBestias
{
    /// <summary>
    /// Single node definition for the Command (talent) tree — three spec candidacies
    /// (Volatil / Estático / Iónico), each with its own branches. Veteran nodes
    /// (sub &lt; 0) are the class base; Maestría nodes (sub = a
    /// MasteryPerk.Mastery* civilian) charge mastery and gate two-class spec picks.
    /// </summary>
    [System.Serializable]
    public class CmdNodeDef
    {
        public string id;
        public string name;
        public string desc;
        public int spec;
        /// <summary>-1 Ver · 0 Volatil · 1 Estático · 2 Iónico · 3 Suprema.</summary>
        public int branch;
        /// <summary>MasteryPerk index for Maestría nodes; -1 for Veteran nodes.</summary>
        public int sub;
        /// <summary>
        /// Mastery holds only at exactly tier 3 with sub &gt;= 0, and Veteran only at tier 4 or
        /// above with sub &lt; 0, so a node with sub &lt; 0 below tier 4 is neither. Supreme reads
        /// branch alone and can overlap both.
        /// </summary>
        public int tier;
        public int maxRank;
        public float perRank;
        public int minLevel;

        /// <summary>Maestría civilian node (charges mastery, counts toward the cap).</summary>
        public bool Mastery => sub >= 0 && tier == 3;
        /// <summary>Suprema pick.</summary>
        public bool Supreme => branch == 3;
        /// <summary>Veteran node at tier 4 or above.</summary>
        public bool Veteran => sub < 0 && tier >= 4;
    }
}
