namespace QuanoNia
{
    // One kept hit: when, from whom, what it did, and what was blocked.
    internal sealed class HitRec
    {
        public int A;
        public string Attack = "";
        public float T;
        /// <summary>
        /// D, M and the LiveHit arrays are indexed in Dmg slot order and sized Dmg.Slots.
        /// </summary>
        public float[] D = new float[Dmg.Slots];   // dealt
        public float[] M = new float[Dmg.Slots];   // blocked
        public float[] Ms = new float[Mit.Sources];
        public float Shield;                       // shield kept this much of it
        public bool HasMit;

        /// <summary>
        /// Totals are recomputed on every read and, like Dmg.Sum, ignore negative entries.
        /// </summary>
        public float Total { get { return Dmg.Sum(D); } }
        public float MitTotal { get { return Dmg.Sum(M); } }
    }

    // A hit with its source, dealt and blocked amounts.
    internal sealed class LiveHit
    {
        public float Time;
        public Src Src;
        public float[] D = new float[Dmg.Slots];
        public float[] M = new float[Dmg.Slots];
        public float[] Ms = new float[Mit.Sources];
        public float Shield;
        public bool MitOnly;
    }
}
