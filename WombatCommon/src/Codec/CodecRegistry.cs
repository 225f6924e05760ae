/*
 * Keeps one shared codec instance per name in a static dictionary, so registering a codec under a
 * name already present replaces the earlier one. RegisterBase adds the built-in codecs. Get looks
 * one up by name and returns null when it is absent. Reset and ResetAll forward the matching call
 * to every registered codec.
 */
using System.Collections.Generic;
using WombatCommon.Codec;

namespace WombatCommon.Codec
{
    //.............................................
    public static class CodecRegistry
    {
        //.........................................................
        public static Dictionary<string, ICodec> m_codecs = new Dictionary<string, ICodec>();

        //.........................................................
        public static void RegisterBase()
        {
            Register(new CodecImage());
            Register(new CodecImageB800Text());
            Register(new CodecPalette());
            Register(new CodecSound());
            Register(new CodecImageLayout());
            Register(new CodecLevel());
            Register(new CodecLevelLayer());
            Register(new CodecLevelObject());
            Register(new CodecText());
            Register(new CodecPropertyList());
        }

        //.........................................................
        public static void Register(ICodec codec)
        {
            // Keyed by Name() with the default comparer, which is case-sensitive, so names that
            // differ only in case stay separate entries.
            m_codecs[codec.Name()] = codec;
            return;
        }

        //.........................................................
        public static void Unregister(ICodec codec)
        {
            // Removes by name, so it drops whatever codec currently holds that name, even if that
            // is a different instance.
            m_codecs.Remove(codec.Name());
            return;
        }

        //.........................................................
        public static void Reset()
        {
            foreach (var pair in m_codecs)
            {
                pair.Value.Reset();
            }
        }

        //.........................................................
        public static void ResetAll()
        {
            foreach (var pair in m_codecs)
            {
                pair.Value.ResetAll();
            }
        }

        //.........................................................
        public static ICodec Get(string name)
        {
            if (!m_codecs.ContainsKey(name))
                return null;
            return m_codecs[name];
        }
    }
}
