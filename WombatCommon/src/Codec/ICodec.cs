namespace WombatCommon.Codec
{
    //############################################################
    /// <summary>
    /// The base class of a codec. Derived by 
    /// implemented codecs.
    /// </summary>
    /// <remarks>
    /// Codec name strings must be unique, case sensative. We
    /// encourage snake case names.
    /// </remarks>
    public abstract class ICodec
    {
        //.........................................................
        /// <summary>
        /// The result of an invocation to a decode function.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Preload results come from the two-argument constructor and decode results from the
            /// four-argument one.
            /// </summary>
            public enum InvokeType
            {
                // Checkout basic things that may contribure globals
                Preload,

                // Actual decoding
                Decode,
            }

            public Result(string codecName, SymbolTable table)
            {
                this.CodecName = codecName;
                this.Invoke = InvokeType.Preload;
                // The table is cloned so the result does not change when the caller's table
                // changes later. A null table throws here.
                this.Table = table.CloneJustThisUnflattenedNoFile();
            }

            public Result(string codecName, SymbolTable table, DataStreamBase dataStream, ViewableObject viewableObject)
            {
                this.CodecName = codecName;
                this.Invoke = InvokeType.Decode;
                // Decode tolerates a null table and leaves Table null, so code reading Table must
                // check for that.
                if (table != null)
                    this.Table = table.CloneJustThisUnflattenedNoFile();
                this.DataStream = dataStream;
                this.Viewable = viewableObject;
            }

            public string CodecName;
            public DataStreamBase DataStream;
            public SymbolTable Table;
            public ViewableObject Viewable;
            public InvokeType Invoke;
        }

        //.........................................................
        /// <summary>
        /// Decode a blob of data given that this codec is the one to do it.
        /// The symbol table has already been decoded and possibly unflattened
        /// into the shape you see in the JSON, but the bytes them selves are
        /// not decoded, if there is any bytes.
        /// </summary>
        public abstract Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable);

        //.........................................................
        /// <summary>
        /// Return the name of this codec as it exists in the data files.
        /// Must be unique, case sensative.
        /// </summary>
        public abstract string Name();

        //.........................................................
        /// <summary>
        /// Preload data that this depends on (dependent data). Simply provides a call to give
        /// classes a chance to cache entries before rendering.
        /// </summary>
        public abstract Result Preload(SymbolTable symbols);

        //.........................................................
        /// <summary>
        /// Reset all cached global data (dependent data). Simply provides a call to this codec to ignore
        /// what has been preloaded (a cache flush).
        /// </summary>
        public abstract void Reset();
        /// <summary>
        /// Reset clears the preloaded cache. ResetAll is a separate hook, and every codec shown
        /// leaves both empty.
        /// </summary>
        public abstract void ResetAll();
    }
}
