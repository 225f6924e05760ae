/*
 * Marker exception with no data; callers tell it apart by its type alone.
 */
using System;

namespace WombatCommon.Exceptions {
    public class SeekStackEmptyException : Exception {
        public SeekStackEmptyException() {
        }
    }
}
