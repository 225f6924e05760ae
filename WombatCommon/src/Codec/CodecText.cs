/*
 * Joins the text of every 'text' result into one string and saves it as a .txt file. Each result
 * contributes its table's string-data entry if there is one. Otherwise it contributes the
 * remaining bytes of its data stream, decoded as ASCII with trailing zero characters stripped.
 * Results are appended in list order with no separator.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WombatCommon.Codec
{
    //###################################################
    /// <summary>
    /// Takes 'text' and bakes it into a single string.
    /// </summary>
    class CodecText : ICodecFinal
    {
        //.........................................................
        public override ICodecFinal.BakedData Bake(List<Result> results)
        {
            var text = new StringBuilder();

            // Tracks whether any text result was seen. Present but empty text still bakes to an
            // empty string, while no text results at all give null.
            bool success = false;
            foreach (var result in results)
            {
                if (result.CodecName != "text")
                    continue;

                success = true;

                // A null table skips straight to the stream path, so that result must carry a
                // DataStream.
                if (result.Table != null && result.Table.Has("string-data"))
                    text.Append(result.Table.GetOrThrowString("string-data"));
                else
                {
                    // remove 0's
                    var buffer = Encoding.ASCII.GetString(result.DataStream.ReadBytes((int)result.DataStream.BytesRemaining));
                    // Only trailing NULs are removed: "AB\0C\0\0" becomes "AB\0C" and keeps the
                    // inner zero.
                    while (buffer.Length > 0 && buffer[buffer.Length - 1] == 0)
                        buffer = buffer.Substring(0, buffer.Length - 1);
                    text.Append(buffer);
                }
            }
            // no output
            if (!success)
                return null;

            // all done
            var resultObj = new BakedData();
            resultObj.DataName = "text";
            resultObj.Object = text.ToString();
            resultObj.Producer = this;

            return resultObj;
        }

        //.........................................................
        public override string GetSaveExtension()
        {
            return "txt";
        }

        //.........................................................
        public override void SaveFile(ICodecFinal.BakedData data, string filename)
        {
            // The Object is the string built by Bake. WriteAllText replaces any existing file.
            System.IO.File.WriteAllText(filename, (data.Object as string).ToString());
        }

        //.........................................................
        public override ICodec.Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
        {
            return new Result("text", symbolTable, input, viewable);
        }

        //.........................................................
        public override string Name()
        {
            return "text";
        }

        //.........................................................
        /// <summary>
        /// Text doesn't need preloading.
        /// </summary>
        public override ICodec.Result Preload(SymbolTable symbols)
        {
            return null;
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
