/*
 * Passes a property list through decoding unchanged, then at bake time turns every property-list
 * result into rows of strings plus a text blob for saving. Decode only wraps the symbol table in a
 * Result. Bake counts the matching results and picks a layout: a single list gives one key/value
 * row per property, while several lists give one row per list holding only values. SaveFile writes
 * the baked text as it is.
 */
using System.Collections.Generic;
using System.Text;

namespace WombatCommon.Codec
{
    //###################################################
    /// <summary>
    /// Reads a property-list, pieces of information stored
    /// into an object. This is a TERMINATE CODEC only.
    /// </summary>
    public class CodecPropertyList : ICodecFinal
    {
        //.........................................................
        public class BakedResult
        {
            public List<string> Rows = new List<string>();
            public List<string> Columns = new List<string>();
            public List<List<string>> Data = new List<List<string>>();
            public string SaveResult = "";
        }

        //.........................................................
        private string Stringify(object obj)
        {
            // Every property value becomes text through its own ToString.
            return obj.ToString();
        }

        //.........................................................
        /// <summary>
        /// The codec is already created, no bitstream is needed.
        /// </summary>
        public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
        {
            return new Result("property-list", symbolTable, input, viewable);
        }

        //.........................................................
        /// <summary>
        /// Return the name of this codec.
        /// </summary>
        public override string Name()
        {
            return "property-list";
        }

        //.........................................................
        /// <summary>
        /// Just a simple object, no preloading necessary.
        /// </summary>
        public override Result Preload(SymbolTable symbols)
        {
            // No Result is produced at preload, so this codec leaves nothing to keep afterwards.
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

        //.........................................................
        public override ICodecFinal.BakedData Bake(List<Result> results)
        {
            var finalResult = new BakedResult();

            // Counting first decides the layout, and with no property lists Bake returns null so
            // there is nothing to save.
            int counter = 0;
            foreach (var result in results)
            {
                if (result.CodecName == "property-list")
                    ++counter;
            }
            if (counter == 0)
                return null;

            var build = new StringBuilder();
            // Example: one list {width:4, height:8} gives Data rows [width,4] and [height,8] and
            // saved text "4" and "8" on separate lines, in the table's enumeration order. The keys
            // go into Data but never into the saved text.
            if (counter == 1)
            {
                foreach (var result in results)
                {
                    if (result.CodecName == "property-list")
                    {
                        // add directly, nothing special for a single property list
                        foreach (var pair in result.Table.Objects)
                        {
                            var row = new List<string>();
                            row.Add(pair.Key);
                            var text = Stringify(pair.Value);
                            row.Add(text);

                            build.Append(text);
                            build.AppendLine();

                            finalResult.Data.Add(row);
                        }
                    }
                }
            }
            else
            {
                // Example: two lists {a:1,b:2} and {a:3,b:4} give rows [1,2] and [3,4] and saved
                // lines "1\t2" and "3\t4". Keys are dropped, so columns line up only if every list
                // enumerates its properties in the same order.
                foreach (var result in results)
                {
                    if (result.CodecName == "property-list")
                    {
    
                        var row = new List<string>();

                        foreach (var pair in result.Table.Objects)
                        {
                            var text = Stringify( pair.Value);
                            // Values in a row are separated by tabs, so the saved text of one
                            // list is its values on a single line.
                            if (row.Count > 0)
                                build.Append('\t');
                            row.Add(text);
                            build.Append(text);
                        }

                        build.AppendLine();
                        finalResult.Data.Add(row);
                    }
                }
            }

            finalResult.SaveResult = build.ToString();

            // The wrapper names the data and points back to this codec, so whoever holds it can
            // save it through SaveFile and GetSaveExtension.
            var bakedData = new BakedData();
            bakedData.DataName = "property-list";
            bakedData.Producer = this;
            bakedData.Object = finalResult;
            return bakedData;
        }

        //.........................................................
        public override void SaveFile(ICodecFinal.BakedData data, string filename)
        {
            // The object must be a BakedResult made by Bake. WriteAllText replaces any existing
            // file with the saved text.
            var list = data.Object as CodecPropertyList.BakedResult;
            System.IO.File.WriteAllText(filename, list.SaveResult);
        }

        //.........................................................
        public override string GetSaveExtension()
        {
            return "txt";
        }
    }
}
