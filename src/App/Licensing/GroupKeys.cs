/*
 * Typed tuple subclasses serve as composite grouping keys. Each constructor passes its arguments
 * to the Tuple base in the order given. Accessor methods return Item1, Item2 and so on under
 * readable names. Equality and hashing come entirely from the base, compared item by item.
 */
using System;

namespace App.Licensing
{
    // Grouping keys: Tuple gives the value equality that grouping needs.
    public sealed class LogRowPair<T1, T2> : Tuple<T1, T2>
    {
        /// <summary>
        /// Argument order is part of the key, so swapping log and row gives a different key. Null
        /// items are accepted, and two nulls in the same position compare equal.
        /// </summary>
        public LogRowPair(T1 log, T2 row) : base(log, row) { }
        public T1 Log() => Item1;
        public T2 Row() => Item2;
    }

    /// <summary>
    /// The accessors are methods, not properties, so callers write key.VetoReason(). The three- to
    /// five-item classes below follow the same pattern, each adding one item at the position its
    /// constructor gives it.
    /// </summary>
    public sealed class VetoAuditPair<T1, T2> : Tuple<T1, T2>
    {
        public VetoAuditPair(T1 vetoReason, T2 auditMode) : base(vetoReason, auditMode) { }
        public T1 VetoReason() => Item1;
        public T2 AuditMode() => Item2;
    }

    public sealed class VetoAuditSubtype<T1, T2, T3> : Tuple<T1, T2, T3>
    {
        public VetoAuditSubtype(T1 vetoReason, T2 auditMode, T3 subtype) : base(vetoReason, auditMode, subtype) { }
        public T1 VetoReason() => Item1;
        public T2 AuditMode() => Item2;
        public T3 Subtype() => Item3;
    }

    public sealed class VetoAuditAssist<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
    {
        public VetoAuditAssist(T1 vetoReason, T2 auditMode, T3 fiveMinAssist, T4 oneMinExec) : base(vetoReason, auditMode, fiveMinAssist, oneMinExec) { }
        public T1 VetoReason() => Item1;
        public T2 AuditMode() => Item2;
        public T3 FiveMinAssist() => Item3;
        public T4 OneMinExec() => Item4;
    }

    public sealed class VetoAuditSubtypeAssist<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5>
    {
        public VetoAuditSubtypeAssist(T1 vetoReason, T2 auditMode, T3 subtype, T4 fiveMinAssist, T5 oneMinExec) : base(vetoReason, auditMode, subtype, fiveMinAssist, oneMinExec) { }
        public T1 VetoReason() => Item1;
        public T2 AuditMode() => Item2;
        public T3 Subtype() => Item3;
        public T4 FiveMinAssist() => Item4;
        public T5 OneMinExec() => Item5;
    }
}
