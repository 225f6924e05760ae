using WombatCommon;

namespace WombatCommon.Codec
{
    //########################################################################
    /// <summary>
    /// Provides a mean by which a C# can create a codec into the
    /// project system.
    /// </summary>
    public interface ICodecAssembly
    {
        //........................................................
        /// <summary>
        /// Get the name of this assembly (for identification).
        /// </summary>
        string GetName();

        //........................................................
        ICodec.Result Run(DataStreamBase input, SymbolTable table, System.Collections.Generic.List<ICodec.Result> resultsList);

        //........................................................
        /// <summary>
        /// Return the set of codec names that this implements.
        /// </summary>
        System.Collections.Generic.HashSet<string> GetImplement();
    }
}
