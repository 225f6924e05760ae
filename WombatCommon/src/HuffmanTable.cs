/*
 * Builds a binary decoding tree for prefix codes. Each added code walks from the root one bit at a
 * time, creating missing nodes, and stores its value at the node where the walk ends.
 */
namespace WombatCommon
{
	public class HuffmanTable
	{
		public class HuffmanEntry
		{
			public HuffmanEntry bit0;
			public HuffmanEntry bit1;
			public uint entry;
		};

		public HuffmanEntry _root = new HuffmanEntry();
		public uint EntryCount;
		
		public void AddEntry(uint bits, int length, uint entry)
		{
			HuffmanEntry active = _root;
			while (length > 0)
			{
				// Tests bits from most significant down; for bits 0b101 with length 3, the path is
				// bit1, bit0, bit1.
				if ((bits & (1 << (length - 1))) == 0)
				{
					if (active.bit0 == null)
						active.bit0 = new HuffmanEntry();
					active = active.bit0;
				}
				else
				{
					if (active.bit1 == null)
						active.bit1 = new HuffmanEntry();
					active = active.bit1;
				}

				length--;
			}
			active.entry = entry;
			// The count rises on every call, even when a repeated code overwrites an earlier
			// entry.
			EntryCount++;
		}
	}
}
