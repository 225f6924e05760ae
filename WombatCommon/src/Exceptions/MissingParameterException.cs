/*
 * Exception that holds the name of a missing parameter and keeps no message of its own.
 */
using System;

namespace WombatCommon.Exceptions {
    public class MissingParameterException : Exception {
        private string m_parameter;

        public MissingParameterException(string parameter) {
            m_parameter = parameter;
        }
    }
}
