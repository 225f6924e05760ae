/*
 * Defines the error types of the script engine. Runtime errors derive from WaffleRuntimeErrorBase,
 * whose ToString gives an optional "Function: " prefix that each subclass follows with its own
 * message. Compile errors derive from WaffleCompileErrorBase, which stores a line that the
 * messages print one higher. The messages live only in the ToString overrides, which replace
 * Exception.ToString and so include no stack trace.
 */
using System;
using System.Linq;
using static WombatCommon.Waffle.Lexer;

namespace WombatCommon.Waffle
{
    public class RuntimeMissingCodecException : WaffleRuntimeErrorBase
    {
        string m_codec;

        public RuntimeMissingCodecException(string codec)
        {
            m_codec = codec;
        }

        public override string ToString()
        {
            // Example: with Function set to "decode" and codec "foo", the text is "decode: Cannot
            // find codec foo".
            return base.ToString() + "Cannot find codec " + m_codec;
        }
    }

    public class RuntimeCannotFindFileException : WaffleRuntimeErrorBase
    {
        string m_name;

        public RuntimeCannotFindFileException(string name)
        {
            m_name = name;
        }

        public override string ToString()
        {
            // ViewableObject throws this both for an unresolved filename and for an export path
            // that leaves its base directory.
            return base.ToString() + "Cannot find " + m_name;
        }
    }

    public class RuntimeOutOfDataException : WaffleRuntimeErrorBase
    {
        public RuntimeOutOfDataException()
        {
        }

        public override string ToString()
        {
            return base.ToString() + "Ran out of data!";
        }
    }

    public class RuntimeValueOutOfRangeException : WaffleRuntimeErrorBase
    {
        string m_name;
        /// <summary>
        /// Only the offending value is shown; no allowed range is stored with it.
        /// </summary>
        int m_value;

        public RuntimeValueOutOfRangeException(string name, int value)
        {
            m_name = name;
            m_value = value;
        }

        public override string ToString()
        {
            return base.ToString() + "Value " + m_name + " has out of range value: " + m_value;
        }
    }

    /// <summary>
    /// A plain Exception outside both families, with no message and no line.
    /// </summary>
    public class FileFormatCannotDeduceNameException : Exception
    {
        public FileFormatCannotDeduceNameException()
            : base()
        {
        }
    }

    class LexerInvalidCharacterException : WaffleCompileErrorBase
    {
        char m_character;

        public LexerInvalidCharacterException(int line, char character)
            : base(line)
        {
            m_character = character;
        }

        public override string ToString()
        {
            return "Invalid character '" + m_character.ToString() + "' on line " + (Line + 1);
        }
    }

    class LexerInvalidEscapeSequenceException : WaffleCompileErrorBase
    {
        char m_character;

        public LexerInvalidEscapeSequenceException(int line, char character)
            : base(line)
        {
            m_character = character;
        }

        public override string ToString()
        {
            // For a bad q, this prints: Invalid escape sequence \'q' on line N.
            return "Invalid escape sequence \\'" + m_character.ToString() + "' on line " + (Line + 1);
        }
    }

    class ParserUnexpectedTokenException : WaffleCompileErrorBase
    {
        TokenType[] m_expected;
        TokenType m_received;

        /// <summary>
        /// Takes its line from the received token.
        /// </summary>
        public ParserUnexpectedTokenException(TokenType[] expected, Token received)
            : base(received.Line)
        {
            m_expected = expected;
            m_received = received.TokenType;
        }

        public ParserUnexpectedTokenException(TokenType expected, Token received)
            : base(received.Line)
        {
            m_expected = new TokenType[] { expected };
            m_received = received.TokenType;
        }

        public override string ToString()
        {
            // Expected token types are joined with commas and no spaces.
            string s = string.Join(",", m_expected.Select(w => w.ToString()));
            return "Expected " + s + ", but got " + m_received.ToString() + " instead on line " + (Line + 1);
        }
    }

    /// <summary>
    /// SymbolTable throws this for missing variables, and Table.Find throws it for a missing key,
    /// using the key's text as the name.
    /// </summary>
    class RuntimeCannotFindVariableException : WaffleRuntimeErrorBase
    {
        string m_name;

        public RuntimeCannotFindVariableException(string name)
        {
            m_name = name;
        }

        public override string ToString()
        {
            return base.ToString() + "Cannot find variable \"" + m_name + "\"";
        }
    }

    /// <summary>
    /// SymbolTable's typed getters also throw this for a missing name, so the message can mean
    /// absent as well as mistyped.
    /// </summary>
    class RuntimeInvalidTypeException : WaffleRuntimeErrorBase
    {
        string m_name;

        public RuntimeInvalidTypeException(string name)
        {
            m_name = name;
        }

        public override string ToString()
        {
            return base.ToString() + m_name + " was of wrong type!";
        }
    }

    public class RuntimeOperatorMismatchException : WaffleRuntimeErrorBase
    {
        string m_operator;
        string m_type0;
        string m_type1;

        public RuntimeOperatorMismatchException(string op, string type0, string type1)
        {
            m_operator = op;
            m_type0 = type0;
            m_type1 = type1;
        }

        public override string ToString()
        {
            return base.ToString() + "Operator " + m_operator + " cannot be used on types " + m_type0 + " and " + m_type1;
        }
    }

    public class RuntimeSignatureMismatchException : WaffleRuntimeErrorBase
    {
        public override string ToString()
        {
            return base.ToString() + "Signature doesn't match!";
        }
    }

    class WaffleCompileErrorBase : Exception
    {
        int m_line;

        /// <summary>
        /// The line is stored as given; every message adds one when printing it.
        /// </summary>
        public WaffleCompileErrorBase(int line)
        {
            m_line = line;
        }

        public int Line
        {
            get { return m_line; }
        }
    }

    public class WaffleRuntimeErrorBase : Exception
    {
        public override string ToString()
        {
            // Function is a public field that none of the constructors here set, so the prefix
            // appears only when a caller fills it in.
            if (Function != null)
                return Function + ": ";
            return "";
        }

        public string Function;
    }
}
