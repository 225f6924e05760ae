/*
 * Forwards a layer's table and stream unchanged as a level-layer result, which
 * CodecImage.BakeDecode builds into a DrawableObjectLevelLayer; preload produces nothing.
 */
namespace WombatCommon.Codec
{
	public class CodecLevelLayer : ICodec
	{
		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			return new Result("level-layer", symbolTable, input, viewable);
		}

		public override string Name()
		{
			return "level-layer";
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
