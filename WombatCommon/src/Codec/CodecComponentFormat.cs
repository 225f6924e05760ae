using System.Collections.Generic;

namespace WombatCommon.Codec
{
	/// <summary>
	/// A lot of image codecs have a chunk of memory with a defined order
	/// and literal bits. This object handles reading the format
	/// </summary>
	public class CodecComponentFormat
	{
		public bool IsIndexed { get; private set; }
		public bool HasAlpha { get; private set; }
		public int TotalBits { get; private set; }
		public string FullName { get; private set; }

		public enum FormatTypes
		{
			Unknown,
			Alpha,
			Red,
			Green,
			Blue,
			Index,
			None
		}

		public class FormatField
		{
			public FormatTypes Type;
			public int StartAt;
			public int Length;
			public int EndAt { get { return StartAt + Length; } }
		}

		// The fields this format breaks out as
		List<FormatField> m_fields = new List<FormatField>();
		/// <summary>
		/// Wraps the list in a new read-only view on each call; fields keep the order they have in
		/// the string.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<FormatField> Fields { get { return m_fields.AsReadOnly(); } }

		// Parse the format string
		public CodecComponentFormat(string format, string allowedCharacters)
		{
			// Every field takes exactly two characters, so an odd length cannot be split; an empty
			// string passes and yields no fields and a TotalBits of 0.
			if (format.Length % 2 == 1)
			{
				throw new WombatCommon.Exceptions.InvalidImageFormatException(format, "Must be a sequence of number and format like R6G6B5");
			}

			// Track the characters defined to make sure we don't have it twice
			HashSet<char> dup = new HashSet<char>();

			FullName = format;
			int startAt = 0;
			for (int i = 0; i < format.Length / 2; i++)
			{
				// Which field is this?
				FormatField field = new FormatField();
				field.StartAt = startAt;
				char c = format[(i * 2)];
				switch (c)
				{
				case 'R': field.Type = FormatTypes.Red; break;
				case 'G': field.Type = FormatTypes.Green; break;
				case 'B': field.Type = FormatTypes.Blue; break;
				case 'A':
					HasAlpha = true;
					field.Type = FormatTypes.Alpha;
					break;
				case 'I':
					IsIndexed = true;
					field.Type = FormatTypes.Index;
					break;
				case 'X': field.Type = FormatTypes.None; break;
				default:
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, c.ToString() + " is not a known component, must be one of " + allowedCharacters);
				}

				if (allowedCharacters.IndexOf(c) == -1)
				{
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, c.ToString() + " is not allowed, must be one of " + allowedCharacters);
				}

				// Track duplicates
				if (dup.Contains(c))
				{
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, c.ToString() + " occurs more than once");
				}
				dup.Add(c);

				int bits;
				// Only one character is parsed, so a length can be at most 9 here; the checks
				// below then narrow it to 1–8.
				if (!int.TryParse(format[(i * 2) + 1].ToString(), out bits))
				{
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, format[(i * 2) + 1].ToString() + " is not a number");
				}
				if (bits == 0)
				{
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, c.ToString() + " cannot have a length of 0");
				}
				if (bits > 8)
				{
					throw new WombatCommon.Exceptions.InvalidImageFormatException(format, c.ToString() + " cannot have a length greater than 8");
				}

				TotalBits += bits;
				field.Length = bits;
				m_fields.Add(field);
				startAt += bits;
			}
		}
	}
}
