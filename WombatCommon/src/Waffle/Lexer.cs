/*
 * Turns Waffle script text into tokens on demand, one character at a time, with a small state
 * machine. The caller loads text with BeginLexFromString or BeginLexFromFile and then pulls tokens
 * with LexNext, using Peek to look one token ahead; Peek caches its token so the next LexNext
 * returns it. SetCurrentCharacterType classes each character as a TokenType, and the InternalState
 * decides whether that character extends the current token, ends it, or opens a string, comment or
 * multi-character operator. Keywords and word operators are recognised only once an identifier has
 * ended.
 */
using System;

namespace WombatCommon.Waffle
{
	internal class Lexer
	{
		/// <summary>
		/// Reset to Whitespace at the start of every scan, so a partial token never carries across
		/// calls.
		/// </summary>
		private InternalState m_currentState;
		private string m_currentFile;
		private int m_currentLine;
		/// <summary>
		/// Position of the next unread character. A token that ends on a delimiter leaves it
		/// pointing at that delimiter, so the next call reads the delimiter again.
		/// </summary>
		private int m_currentIndex;
		/// <summary>
		/// Holds at most one token read ahead by Peek; LexNext hands it out and clears it before
		/// scanning further.
		/// </summary>
		private Token m_lastPeekResult;
		private char m_currentChar;
		/// <summary>
		/// Reuses TokenType as a character class for m_currentChar, set before each state step.
		/// </summary>
		private TokenType m_currentCharType;

		public enum TokenType
		{
			// Basic stuff
			Unknown,
			Whitespace,
			Identifier,
			String,
			Number,
			OpenBrace,
			CloseBrace,
			Colon,
			DoubleQuote,
			Error,
			EndOfFile,
			EndOfLine,
			OpenSquareBracket,
			CloseSquareBracket,

			// Operators
			AssignTo,
			Exclamation,
			ForwardSlash,
			SingleLineComment,
			MultilineComment,
			Asterisk,
			OpenBracket,
			CloseBracket,
			Dot,
			Math,
			Comparison,
			LessThan,
			GreaterThan,
			ReadSimple,
			ReadComplex,
			Comma,

			// Keywords
			If,
			Else,
			While
		}

		public class Token
		{
			public TokenType TokenType;
			/// <summary>
			/// Holds the token's source text as a string, numbers included, which stay unparsed
			/// (hex stays as "0x...").
			/// </summary>
			public object TokenData;
			/// <summary>
			/// Counts from zero, since m_currentLine starts at its default; the EndOfFile token
			/// leaves it unset.
			/// </summary>
			public int Line;
		}

		public enum InternalState
		{
			Whitespace,
			Identifier,
			String,
			StringEscape,
			Number,
			ForwardSlash,
			SingleLineComment,
			MultilineComment,
			LessThan,
			GreaterThan,
			AssignTo,
			Exclamation
		}

		/// <summary>
		/// Matching is case-insensitive, so "IF" and "If" both become If, while TokenData keeps the
		/// spelling as written. Read keywords become ReadSimple or ReadComplex, and like, and and
		/// or become Math tokens so that they act as binary operators.
		/// </summary>
		private void DetectKeywords(Token token)
		{
			if (token.TokenType == TokenType.Identifier)
			{
				string keyword = ((string)token.TokenData).ToLower();
				switch (keyword)
				{
					case "if":
						token.TokenType = TokenType.If;
						break;
					case "else":
						token.TokenType = TokenType.Else;
						break;
					case "signed8":
					case "unsigned8":
					case "signed16":
					case "unsigned16":
					case "signed16be":
					case "unsigned16be":
					case "unsigned24":
					case "unsigned24be":
					case "signed32":
					case "unsigned32":
					case "unsigned32be":
					case "string":
						token.TokenType = TokenType.ReadSimple;
						break;
					case "data":
					case "pascal-string":
					case "dirty-string":
					case "fixed-string":
						token.TokenType = TokenType.ReadComplex;
						break;
					case "like":
						token.TokenType = TokenType.Math;
						break;
					case "and":
						token.TokenType = TokenType.Math;
						break;
					case "or":
						token.TokenType = TokenType.Math;
						break;
				}
			}
		}

		private void SetCurrentCharacterType(char character)
		{
			// Only ASCII letters and underscore start identifiers, and digits are checked next.
			// Every other character goes through the switch, where unlisted ones such as '+' or
			// '-' are classed as Unknown.
			if ((character >= 'a' && character <= 'z') ||
				(character >= 'A' && character <= 'Z') ||
				character == '_')
			{
				m_currentCharType = TokenType.Identifier;
				return;
			}
			if (CurrentChar >= '0' && CurrentChar <= '9')
			{
				m_currentCharType = TokenType.Number;
				return;
			}
			else
			{
				switch (character)
				{
					case '(':
						m_currentCharType = TokenType.OpenBracket;
						break;
					case ')':
						m_currentCharType = TokenType.CloseBracket;
						break;
					case '}':
						m_currentCharType = TokenType.CloseBrace;
						break;
					case ':':
						m_currentCharType = TokenType.Colon;
						break;
					case '.':
						m_currentCharType = TokenType.Dot;
						break;
					case '"':
						m_currentCharType = TokenType.DoubleQuote;
						break;
					case '{':
						m_currentCharType = TokenType.OpenBrace;
						break;
					case '=':
						m_currentCharType = TokenType.AssignTo;
						break;
					case '!':
						m_currentCharType = TokenType.Exclamation;
						break;
					case '\n':
						m_currentCharType = TokenType.EndOfLine;
						break;
					case '*':
						m_currentCharType = TokenType.Asterisk;
						break;
					case '/':
						m_currentCharType = TokenType.ForwardSlash;
						break;
					case '<':
						m_currentCharType = TokenType.LessThan;
						break;
					case '>':
						m_currentCharType = TokenType.GreaterThan;
						break;
					case '[':
						m_currentCharType = TokenType.OpenSquareBracket;
						break;
					case ',':
						m_currentCharType = TokenType.Comma;
						break;
					case ']':
						m_currentCharType = TokenType.CloseSquareBracket;
						break;
					case '\t':
					case ' ':
						m_currentCharType = TokenType.Whitespace;
						break;
					default:
						m_currentCharType = TokenType.Unknown;
						break;
				}
			}
		}

		private bool IsCurrent(TokenType tokenType)
		{
			return m_currentCharType == tokenType;
		}

		private Token Emit(TokenType type, object obj)
		{
			return new Token()
			{
				TokenType = type,
				TokenData = obj
			};
		}

		/// <summary>
		/// Returns a finished token when the current character stands alone, or null otherwise,
		/// which lets callers use it as a test. The characters * + % - &amp; | ^ become Math tokens
		/// carrying that character; ignoreDash removes '-' from the set so that identifiers such as
		/// pascal-string keep their dash.
		/// </summary>
		private Token SingleCharacterToken(bool emitNewLine = false, bool ignoreDash = false)
		{
			if (IsCurrent(TokenType.OpenBrace))
				return new Token() { TokenData = "{", TokenType = TokenType.OpenBrace, Line = m_currentLine };
			else if (IsCurrent(TokenType.CloseBrace))
				return new Token() { TokenData = "}", TokenType = TokenType.CloseBrace, Line = m_currentLine };
			else if (IsCurrent(TokenType.OpenBracket))
				return new Token() { TokenData = "(", TokenType = TokenType.OpenBracket, Line = m_currentLine };
			else if (IsCurrent(TokenType.CloseBracket))
				return new Token() { TokenData = ")", TokenType = TokenType.CloseBracket, Line = m_currentLine };
			else if (IsCurrent(TokenType.OpenSquareBracket))
				return new Token() { TokenData = "[", TokenType = TokenType.OpenSquareBracket, Line = m_currentLine };
			else if (IsCurrent(TokenType.CloseSquareBracket))
				return new Token() { TokenData = "]", TokenType = TokenType.CloseSquareBracket, Line = m_currentLine };
			else if (IsCurrent(TokenType.Comma))
				return new Token() { TokenData = ",", TokenType = TokenType.Comma, Line = m_currentLine };
			else if (IsCurrent(TokenType.Colon))
				return new Token() { TokenData = ":", TokenType = TokenType.Colon, Line = m_currentLine };
			else if (IsCurrent(TokenType.Dot))
				return new Token() { TokenData = ".", TokenType = TokenType.Dot, Line = m_currentLine };
			else if (IsCurrent(TokenType.Asterisk) ||
					  CurrentChar == '+' ||
					  CurrentChar == '%' ||
					  (ignoreDash == false && CurrentChar == '-') ||
					  CurrentChar == '&' ||
					  CurrentChar == '|' ||
					  CurrentChar == '^')
				return new Token() { TokenData = CurrentChar.ToString(), TokenType = TokenType.Math, Line = m_currentLine };
			else if (IsCurrent(TokenType.EndOfLine))
			{
				// Only the call that actually consumes the newline passes emitNewLine, so probing
				// calls leave the count alone. The token reports the line it ends: m_currentLine 3
				// becomes 4, and the token's Line is 3.
				if (emitNewLine)
					m_currentLine += 1;
				return new Token() { TokenData = "\n", TokenType = TokenType.EndOfLine, Line = m_currentLine - 1 };
			}
			return null;
		}

		/// <summary>
		/// Decides whether a character ends an identifier or a number: any single-character token,
		/// plus =, !, /, &lt; and &gt;.
		/// </summary>
		private bool IsSpecialCharacter(bool ignoreDash = false)
		{
			if (SingleCharacterToken(false, ignoreDash) != null)
				return true;
			else if (IsCurrent(TokenType.AssignTo) || IsCurrent(TokenType.Exclamation))
				return true;
			else if (IsCurrent(TokenType.ForwardSlash) || IsCurrent(TokenType.LessThan) || IsCurrent(TokenType.GreaterThan))
				return true;

			return false;
		}

		private char CurrentChar
		{
			get { return m_currentChar; }
		}

		private char NextChar
		{
			get { return m_currentIndex >= m_currentFile.Length ? '\0' : m_currentFile[m_currentIndex + 1]; }
		}

		public Token Peek()
		{
			if (m_lastPeekResult != null)
				return m_lastPeekResult;

			m_lastPeekResult = LexNext();
			return m_lastPeekResult;
		}

		/// <summary>
		/// Each LexNext here consumes the token that Peek just cached, so the loop stops with the
		/// first non-newline token cached for the caller.
		/// </summary>
		public void IgnoreAllNewlines()
		{
			while (Peek().TokenType == TokenType.EndOfLine)
			{
				LexNext();
			}
		}

		public Token LexNext()
		{
			// The peeked token has to come out first, or it would be skipped.
			if (m_lastPeekResult != null)
			{
				Token returnToken = m_lastPeekResult;
				m_lastPeekResult = null;
				return returnToken;
			}

			m_currentState = InternalState.Whitespace;
			string tokenString = "";
			while (m_currentIndex < m_currentFile.Length)
			{
				m_currentChar = m_currentFile[m_currentIndex];
				SetCurrentCharacterType(m_currentChar);
				// Carriage returns are dropped before any state sees them, so CRLF input lexes
				// like LF input.
				if (CurrentChar == '\r')
				{
					m_currentIndex += 1;
					continue;
				}
				switch (m_currentState)
				{
					// Spaces and tabs are skipped, and the first significant character picks the
					// next state. Single-character tokens return at once with the index moved past
					// them; a character that fits nothing throws.
					case InternalState.Whitespace:
						if (IsCurrent(TokenType.Whitespace))
							break;
						else if (IsCurrent(TokenType.Identifier))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.Identifier;
						}
						else if (IsCurrent(TokenType.Number))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.Number;
						}
						else if (IsCurrent(TokenType.DoubleQuote))
						{
							// The opening quote is not stored; the increment at the bottom of the
							// loop steps past it.
							m_currentState = InternalState.String;
						}
						else if (SingleCharacterToken() != null)
						{
							var token = SingleCharacterToken(true);
							m_currentIndex += 1;
							return token;
						}
						else if (IsCurrent(TokenType.AssignTo))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.AssignTo;
						}
						else if (IsCurrent(TokenType.ForwardSlash))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.ForwardSlash;
						}
						else if (IsCurrent(TokenType.GreaterThan))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.GreaterThan;
						}
						else if (IsCurrent(TokenType.LessThan))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.LessThan;
						}
						else if (IsCurrent(TokenType.Exclamation))
						{
							tokenString += CurrentChar;
							m_currentState = InternalState.Exclamation;
						}
						else
						{
							throw new LexerInvalidCharacterException(m_currentLine, CurrentChar);
						}
						break;
					case InternalState.Identifier:
						// A delimiter ends the identifier without being consumed, so "x=1" yields
						// x and then re-reads '=' on the next call. A dash is not a delimiter
						// here, so "a-b" lexes as a single identifier.
						if (IsCurrent(TokenType.Whitespace) || IsSpecialCharacter(ignoreDash: true))
						{
							Token returnToken = new Token() { TokenType = TokenType.Identifier, TokenData = tokenString, Line = m_currentLine };
							DetectKeywords(returnToken);
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
						else if (IsCurrent(TokenType.Identifier))
						{
							tokenString += CurrentChar;
						}
						else if (IsCurrent(TokenType.Number))
						{
							tokenString += CurrentChar;
						}
						else if (CurrentChar == '-')
						{
							tokenString += CurrentChar;
						}
						else if (CurrentChar == '_')
						{
							tokenString += CurrentChar;
						}
						else
						{
							throw new LexerInvalidCharacterException(m_currentLine, CurrentChar);
						}
						break;
					case InternalState.ForwardSlash:
						if (IsCurrent(TokenType.ForwardSlash))
						{
							m_currentState = InternalState.SingleLineComment;
							tokenString = "";
							break;
						}
						else if (IsCurrent(TokenType.Asterisk))
						{
							m_currentState = InternalState.MultilineComment;
							tokenString = "";
							break;
						}
						else
						{
							// Any other character ends a lone '/', which is returned as the
							// division operator with the following character left unread.
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "/",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
					case InternalState.LessThan:
						// Two-character operators advance the index by one before returning,
						// because the return skips the increment at the bottom of the loop. After
						// "<=" the index points past the '='.
						if (IsCurrent(TokenType.AssignTo))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "<=",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else if (IsCurrent(TokenType.LessThan))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "<<",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else
						{
							// A lone '<' leaves the current character unread for the next call.
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "<",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
					case InternalState.GreaterThan:
						if (IsCurrent(TokenType.AssignTo))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = ">=",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else if (IsCurrent(TokenType.GreaterThan))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = ">>",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = ">",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
					case InternalState.SingleLineComment:
						// A line comment ends at its newline, which comes back as an EndOfLine
						// token with empty data and is counted as a line.
						if (CurrentChar == '\n')
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.EndOfLine,
								TokenData = "",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentLine += 1;
							m_currentIndex += 1;
							return returnToken;
						}
						break;
					case InternalState.MultilineComment:
						if (CurrentChar == '\n')
						{
							m_currentLine += 1;
						}
						else if (CurrentChar == '*' && NextChar == '/')
						{
							m_currentIndex += 1;
							m_currentState = InternalState.Whitespace;
						}
						break;
					case InternalState.AssignTo:
						// "==" becomes a Math comparison token, while a lone '=' becomes AssignTo
						// and its following character is left unread.
						if (IsCurrent(TokenType.AssignTo))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "==",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.AssignTo,
								TokenData = "=",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
					case InternalState.Exclamation:
						// "!=" becomes Math, and a lone '!' stays an Exclamation token.
						if (IsCurrent(TokenType.AssignTo))
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Math,
								TokenData = "!=",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							m_currentIndex += 1;
							return returnToken;
						}
						else
						{
							Token returnToken = new Token()
							{
								TokenType = TokenType.Exclamation,
								TokenData = "!",
								Line = m_currentLine
							};
							tokenString = "";
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
					case InternalState.Number:
						{
							// Only "0" followed by 'x' starts a hex literal, after which a–f in
							// either case are accepted. Any other letter after a number, or an x
							// after a different prefix, throws.
							if (tokenString == "0" && CurrentChar == 'x')
							{
								tokenString += CurrentChar;
							}
							else if (IsCurrent(TokenType.Number))
							{
								tokenString += CurrentChar;
							}
							else if (tokenString.StartsWith("0x") && (
								(CurrentChar >= 'A' && CurrentChar <= 'F') || (CurrentChar >= 'a' && CurrentChar <= 'f')))
							{
								tokenString += CurrentChar;
							}
							else if (tokenString == "0x")
							{
								// "0x" followed by a non-hex character such as 'g' returns an
								// Error token without consuming that character.
								return new Token()
								{
									TokenType = TokenType.Error,
									TokenData = "Invalid character",
									Line = m_currentLine
								};
							}
							else if (IsCurrent(TokenType.Whitespace) || IsSpecialCharacter())
							{
								// Here the dash counts as a delimiter, so "5-3" ends the number at
								// '-', which then lexes as a Math token.
								var returnToken = new Token()
								{
									TokenType = TokenType.Number,
									TokenData = tokenString,
									Line = m_currentLine
								};
								tokenString = "";
								m_currentState = InternalState.Whitespace;
								return returnToken;
							}
							else
								throw new LexerInvalidCharacterException(m_currentLine, CurrentChar);
						}
						break;
					case InternalState.String:
						// The string comes back without its quotes. The index is advanced here
						// because the return bypasses the increment at the bottom of the loop.
						if (CurrentChar == '"')
						{
							var returnToken = new Token()
							{
								TokenType = TokenType.String,
								TokenData = tokenString,
								Line = m_currentLine
							};
							tokenString = "";
							m_currentIndex += 1;
							m_currentState = InternalState.Whitespace;
							return returnToken;
						}
						else if (CurrentChar == '\\')
							m_currentState = InternalState.StringEscape;
						else
							tokenString += CurrentChar;
						break;
					case InternalState.StringEscape:
						if (CurrentChar == '"')
							tokenString += '\"';
						else if (CurrentChar == 't')
							tokenString += '\t';
						else if (CurrentChar == 'r')
							tokenString += '\r';
						else if (CurrentChar == 'n')
							tokenString += '\n';
						else if (CurrentChar == '\\')
							tokenString += '\\';
						else if (CurrentChar == 'x')
						{
							// \x must be followed by two hex digits, and this length check makes
							// sure both indices exist. The two digits give one character code from
							// 0 to 255, so "\x7e" appends character 126, and the index then moves
							// past both digits.
							if ((m_currentFile.Length - m_currentIndex) < 3)
								throw new LexerInvalidEscapeSequenceException(m_currentLine, CurrentChar);

							char firstDigit = m_currentFile[m_currentIndex + 1];
							char secondDigit = m_currentFile[m_currentIndex + 2];

							if ((firstDigit < '0' || firstDigit > '9') &&
								 (firstDigit < 'a' || firstDigit > 'f') &&
								 (firstDigit < 'A' || firstDigit > 'F'))
								throw new LexerInvalidEscapeSequenceException(m_currentLine, CurrentChar);

							if ((secondDigit < '0' || secondDigit > '9') &&
								 (secondDigit < 'a' || secondDigit > 'f') &&
								 (secondDigit < 'A' || secondDigit > 'F'))
								throw new LexerInvalidEscapeSequenceException(m_currentLine, CurrentChar);

							int value = int.Parse("" + firstDigit + secondDigit, System.Globalization.NumberStyles.HexNumber);
							tokenString += (Char)value;
							m_currentIndex += 2;
						}
						else
							throw new LexerInvalidEscapeSequenceException(m_currentLine, CurrentChar);
						// After any valid escape the scan returns to String state.
						m_currentState = InternalState.String;
						break;
					default:
						throw new LexerInvalidCharacterException(m_currentLine, CurrentChar);
				}
				m_currentIndex += 1;
			}
			// Running out of input inside a string or block comment throws, with '\0' given as the
			// character; in any other state the scan simply ends.
			if (m_currentState == InternalState.String || m_currentState == InternalState.MultilineComment)
				throw new LexerInvalidCharacterException(m_currentLine, '\0');

			return new Token()
			{
				TokenType = TokenType.EndOfFile
			};
		}

		public void BeginLexFromString(string data)
		{
			// The appended space makes sure a final identifier, number or operator is ended by
			// whitespace inside the loop and returned, instead of being left unfinished when the
			// input runs out.
			m_currentFile = data + " ";
			m_currentChar = m_currentFile[0];
		}

		public void BeginLexFromFile(string filename)
		{
			BeginLexFromString(System.IO.File.ReadAllText(filename));
		}
	}
}
