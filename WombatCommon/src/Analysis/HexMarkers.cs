/*
 * Records offset-and-length extents in one shared static list, with a nesting counter that turns
 * recording off while any suspension is active. Reset empties the list and also zeroes the
 * counter.
 */
using System.Collections.Generic;

namespace WombatCommon.Analysis
{
    //##############################################################
    /// <summary>
    /// Static class to mark disjoint sets of extents
    /// </summary>
    public static class HexMarkers
    {
        /// <summary>
        /// Nesting depth of suspensions. Each AddSuspension needs a matching RemoveSuspension
        /// before entries are recorded again.
        /// </summary>
        private static int m_suspensions = 0;
        private class Entry
        {
            public long m_start;
            public long m_length;
        }
        private static List<Entry> m_entries = new List<Entry>();

        //.......................................
        /// <summary>
        /// Suspend any marking.
        /// </summary>
        public static void AddSuspension()
        {
            ++m_suspensions;
        }

        //.......................................
        public static void RemoveSuspension()
        {
            --m_suspensions;
        }

        //.......................................
        public static void Reset()
        {
            m_entries.Clear();
            m_suspensions = 0;
        }

        //.......................................
        /// <summary>
        /// Add a simple tag of offset and length
        /// </summary>
        public static void AddEntry(long start, long length)
        {
            // Any nonzero count drops the entry silently, including a negative count left by an
            // extra RemoveSuspension.
            if (m_suspensions != 0)
                return;

            m_entries.Add(new Entry { m_start = start, m_length = length });
        }
    }
}
