namespace WombatCommon.Codec
{
	public class CodecLevelObject : ICodec
	{
		/// <summary>
		/// Returns null, so a level object adds nothing to the baked output.
		/// </summary>
		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			// Decoding doesn't do anything special with a level object yet
			return null;
		}

		public override string Name()
		{
			return "level-object";
		}

		public override Result Preload(SymbolTable symbols)
		{
			return null;
		}

		public override void Reset()
		{
		}

		public override void ResetAll()
		{
		}
	}
}
