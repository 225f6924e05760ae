/*
 * Generates a PC-speaker style tone as 16-bit mono PCM at 44100 samples per second. Run reads the
 * frequency, sample count and divisor from the symbol table and has WriteFrequency write that many
 * two-byte samples to a memory stream. It then adds the stream to resultsList as a "sound" result
 * with format symbols, and returns the input unchanged. The field t lives on the instance, so
 * later calls continue the waveform's phase.
 */
using System;
using System.Collections.Generic;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecSoundPCSPEAKER
{
    public class Codec : ICodecAssembly
    {
        private double dt = 1.0 / 44100.0;
        private double t = 0.0;
        public string GetName()
        {
            return "sound-PC-SPEAKER";
        }

        public HashSet<string> GetImplement()
        {
            return new HashSet<string>() { "sound" };
        }

        private void WriteFrequency(int freq, int time, int freqdiv, DataStreamMemory result)
        {
            double value;
            int valueAs16bit;
            int valueLow, valueHigh;
            for (int sample = 0; sample < time; sample++)
            {
                if (freq != 0)
                    value = 5000.0 * Math.Sin(2.0 * Math.PI * freqdiv / freq * t);
                else
                    value = 0.0;
                // Only the sign of the sine is kept, giving a square wave of +5000 or -5000.
                if (value > 1.0)
                    value = 5000.0;
                if (value < 1.0)
                    value = -5000.0;
                t += dt;
                valueAs16bit = (int)value;
                valueLow = valueAs16bit & 0xff;
                // The arithmetic shift keeps the sign, so -5000 (0xEC78) is written low byte
                // first: 0x78, then -20, which becomes 0xEC.
                valueHigh = valueAs16bit >> 8;
                result.WriteUnsigned8((byte)(valueLow));
                result.WriteUnsigned8((byte)(valueHigh));
            }
        }


        public ICodec.Result Run(DataStreamBase input, SymbolTable symbols, List<ICodec.Result> resultsList)
        {
            var output = new DataStreamMemory();
            WriteFrequency(symbols.GetOrThrowInt("frequency"), symbols.GetOrThrowInt("frequency-write-time"), symbols.GetOrThrowInt("frequency-divisor"), output);


            // Configure symbol table
            var outputSymbols = symbols.CloneAllNoRootUnflattenedNoFile();
            outputSymbols.Add("channels", 1L);
            outputSymbols.Add("samples-per-second", 44100L);
            outputSymbols.Add("bits-per-sample", 16L);

            // Write the stream buffer to the next thing.
            output.Seek(0, System.IO.SeekOrigin.Begin);
            resultsList.Add(new ICodec.Result("sound", outputSymbols, output, null));

            return new ICodec.Result(null, null, input, null);
        }
    }
}
