/*
 * Passes a level's table and stream through unchanged as a level result, and also emits one at
 * preload, so CodecImage.Bake can open and close a stacking container.
 */
namespace WombatCommon.Codec
{
	public class CodecLevel : ICodec
	{
		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			return new Result("level", symbolTable, input, viewable);
		}

		public override string Name()
		{
			return "level";
		}

		public override Result Preload(SymbolTable symbols)
		{
			return new Result("level", symbols);
		}

		public override void Reset()
		{
		}

		public override void ResetAll()
		{
		}
	}
}
