namespace App.Planning
{
    /// <summary>
    /// Stats and Offsets are held by value, so editing an Assignment's copy leaves the source
    /// untouched.
    /// </summary>
    internal struct Assignment
    {
        public int Number1;
        public double Value1, Value2;
        public int Number2, Number3;
        public double Value3;
        public ProfileStats Stats;
        public Offsets Offsets;
        public ReferenceClusterCondition Condition;
        public string Text;
    }

    /// <summary>
    /// Text1 and Text2 start as null, not empty, so check them before use.
    /// </summary>
    internal struct Notice
    {
        public string Text1;
        public double Value;
        public bool Flag1,
            Flag2,
            Flag3;
        public string Text2;
    }

    internal struct Dimensions
    {
        public double Value1, Value2, Value3, Value4, Value5, Value6, Value7;
        public string Text;
    }
}
