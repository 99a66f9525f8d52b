namespace App.Planning
{
    /// <summary>
    /// gju and gjv are held by value, so editing an Assignment's copy leaves the source
    /// untouched.
    /// </summary>
    internal struct Assignment
    {
        public int A;
        public double gjr, a;
        public int gjs, B;
        public double gjt;
        public ProfileStats gju;
        public Offsets gjv;
        public ReferenceClusterCondition gjw;
        public string gjx;
        public ReferenceClusterCondition ModeMemory => gjw;
    }

    /// <summary>
    /// A and gkb start as null, not empty, so check them before use.
    /// </summary>
    internal struct Notice
    {
        public string A;
        public double gjz;
        public bool gka,
            a,
            B;
        public string gkb;
    }

    internal struct Dimensions
    {
        public double A, a, B, b, C, c, D;
        public string gkd;
    }
}
