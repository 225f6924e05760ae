/*
 * Bakes every 'sound' result into one block of PCM bytes and writes it out as a WAV file through
 * NAudio. Decode only wraps the table and stream. Bake reads the format fields from each sound's
 * table and concatenates all their raw bytes. SaveFile builds a WaveFormat from those fields and
 * writes the bytes under a WAV header.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace WombatCommon.Codec
{
    //###################################################
    /// <summary>
    /// Takes 'sound' and manages a single sound.
    /// </summary>
    public class CodecSound : ICodecFinal
    {
        //.........................................................
        public class BakedSound
        {
            public int sampleRate;
            public int bitsPerSample;
            public int channels;
            public byte[] soundData;
        }

        //.........................................................
        public override ICodec.Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
        {
            return new Result("sound", symbolTable, input, viewable);
        }

        //.........................................................
        public override string GetSaveExtension()
        {
            return "wav";
        }

        //.........................................................
        public override ICodecFinal.BakedData Bake(List<Result> results)
        {
            var bakedSound = new BakedSound();
            // Built up front but returned only if at least one sound result is found.
            var bakedData = new BakedData { DataName = "sound", Object = bakedSound, Producer = this };

            // take the sound/kernel and convert it to a WAV sound
            var data = new List<byte>();

            // Check that at least one exists
            bool hasSound = false;
            // This first pass only checks for a sound result, so with none Bake returns null and
            // nothing is saved.
            foreach (var result in results)
            {
                if (result.CodecName == "sound")
                {
                    hasSound = true;
                    break;
                }
            }
            if (!hasSound)
                return null;

            foreach (var result in results)
            {
                if (result.CodecName == "sound")
                {
                    // All three keys must exist on every sound table or GetOrThrowInt throws. Each
                    // pass overwrites the format fields, so with sounds at 22050 and 44100 Hz the
                    // baked rate is 44100 while the bytes of both are kept.
                    bakedSound.sampleRate = result.Table.GetOrThrowInt("samples-per-second");
                    bakedSound.bitsPerSample = result.Table.GetOrThrowInt("bits-per-sample");
                    bakedSound.channels = result.Table.GetOrThrowInt("channels");
                    // Appends the stream's bytes in result order, taking Size cast to int as the
                    // count.
                    data.AddRange(result.DataStream.ReadBytes((int)result.DataStream.Size));
                }
            }
            bakedSound.soundData = data.ToArray();

            return bakedData;
        }

        //.........................................................
        public override void SaveFile(ICodecFinal.BakedData data, string filename)
        {
            var sound = data.Object as CodecSound.BakedSound;
            // The WAV header takes rate, bit depth and channel count from the baked fields. The
            // using block disposes the writer so that NAudio finalizes the header lengths.
            var wave = new WaveFormat(sound.sampleRate, sound.bitsPerSample, sound.channels);
            using (var writer = new WaveFileWriter(filename, wave))
            {
                writer.Write(sound.soundData, 0, sound.soundData.Length);
            }

        }

        //.........................................................
        public override string Name()
        {
            return "sound";
        }

        //.........................................................
        /// <summary>
        /// Sound doesn't need preloading.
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
