using System.Collections.Generic;

namespace WombatCommon.Codec
{
    /// <summary>
    /// A final codec ends the decode chain. It joins the matching decode results into one BakedData
    /// and can write it to a file.
    /// </summary>
    public abstract class ICodecFinal : ICodec
    {
        //...................................................
        public class BakedData
        {
            /// <summary>
            /// SaveFile is called on the producer, which expects Object to be its own baked type.
            /// </summary>
            public ICodecFinal Producer;
            public string DataName;
            public object Object;
        }

        //...................................................
        /// <summary>
        /// Take codec results that have been invoked as 
        /// 'Decode' and produce baked data.
        /// </summary>
        public abstract BakedData Bake(List<ICodec.Result> results);

        //...................................................
        /// <summary>
        /// Save a bitmap, or whatever you produced to
        /// disk from a Bake call.
        /// </summary>
        public abstract void SaveFile(BakedData data, string filename);

        //...................................................
        /// <summary>
        /// Get the suggested file extension for this produced output.
        /// </summary>
        public abstract string GetSaveExtension();
    }
}
