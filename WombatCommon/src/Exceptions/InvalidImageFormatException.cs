/*
 * Exception that reports a format problem for a named codec; the codec and reason appear only in
 * ToString, because the base message is left at its default.
 */
using System;

namespace WombatCommon.Exceptions {
    public class InvalidImageFormatException : Exception {
        private string m_codec;
        private string m_reason;

        public InvalidImageFormatException(string codec, string reason) {
            m_codec = codec;
            m_reason = reason;
        }

        public override string ToString() {
            return string.Format("Error with format {0}: {1}", m_codec, m_reason);
        }
    }
}
