/*
 * Internal marker exception with no data, identified by its type alone.
 */
using System;

namespace WombatCommon.Exceptions {
    internal class UnclampableDataStreamException : Exception {
        public UnclampableDataStreamException() {
        }
    }
}
