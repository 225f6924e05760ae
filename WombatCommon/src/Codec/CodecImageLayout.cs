namespace WombatCommon.Codec
{
    //###################################################
    /// <summary>
    /// Takes 'image-layout' and is simply passed through
    /// to the ViewableImageToolAdv to interpret for 
    /// drawing purposes.
    /// </summary>
    public class CodecImageLayout : ICodec
    {
        //.........................................................
        public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
        {
            // The result has no baking step. It only carries the table and stream on for drawing
            // code to read.
            return new Result("image-layout", symbolTable, input, viewable);
        }

        //.........................................................
        public override string Name()
        {
            return "image-layout";
        }

        //.........................................................
        /// <summary>
        /// Keep image layout codecs around after preload.
        /// </summary>
        public override Result Preload(SymbolTable symbols)
        {
            // Unlike the other codecs, preload returns a result, so this codec's table survives
            // the preload pass.
            return new Result("image-layout", symbols);
        }

        //.........................................................
        public override void Reset()
        {
        }

        //.........................................................
        public override void ResetAll()
        {
        }
    }
}
