/*
 * Discovers codec plug-ins in DLLs and calls them through reflection.
 * AssemblyCodecRegistry.LoadAssemblies scans a folder and wraps the first ICodecAssembly type of
 * each DLL in an AssemblyCodec. It keys that codec by the name its GetName returns, in one static
 * dictionary that Has, GetImplements and Invoke then look up. Each AssemblyCodec call creates a
 * new instance of the plug-in type, so no plug-in state carries over between calls. LoadAssemblies
 * must run before any lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WombatCommon.Codec {
    class AssemblyCodec {
        private Assembly m_assembly;
        private Type m_type = null;

        public HashSet<string> GetImplements() {
            return m_implements;
        }

        /// <summary>
        /// Stays an empty set unless the plug-in type has a public GetImplement method; the field
        /// initializer runs before the constructor body, so this default survives when no such
        /// method is found.
        /// </summary>
        private HashSet<string> m_implements = new HashSet<string>();

        public AssemblyCodec(Assembly assembly, Type t) {
            m_assembly = assembly;

            if (t.GetMethod("GetImplement") != null) { // overriden by child class
                // A throwaway instance is made only to read the set; if GetImplement returns
                // anything other than a HashSet<string>, the cast throws InvalidCastException.
                object thisCodec = Activator.CreateInstance(t);
                m_implements = (HashSet<string>)t.InvokeMember("GetImplement",
                        BindingFlags.InvokeMethod, null, thisCodec, new object[] { });
            }

            m_type = t;
        }

        public DataStreamBase Invoke(DataStreamBase stream, SymbolTable table, List<ICodec.Result> resultsList) {
            // A fresh instance per call, so the plug-in's Run never sees fields left by an earlier
            // run.
            object thisCodec = Activator.CreateInstance(m_type);
            ICodec.Result result = (ICodec.Result)m_type.InvokeMember("Run",                
                BindingFlags.InvokeMethod, null, thisCodec, new object[] { stream, table, resultsList });

            if (result != null) {
                // Memory streams are rewound so the caller reads the output from its first byte;
                // other stream types keep whatever position Run left.
                if (result.DataStream != null && result.DataStream is DataStreamMemory) {
                    result.DataStream.Seek(0, SeekOrigin.Begin);
                }

                return result.DataStream;
            } else {
                return null;
            }
        }

        public string GetName() {
            object thisCodec = Activator.CreateInstance(m_type);
            return (string)m_type.InvokeMember("GetName", BindingFlags.InvokeMethod, null, thisCodec, new object[0]);
        }
    }

    public static class AssemblyCodecRegistry {
        private static Dictionary<string, AssemblyCodec> m_assemblyCodecs = new Dictionary<string, AssemblyCodec>();

        public static void LoadAssemblies(string path) {
            AppDomain.CurrentDomain.AppendPrivatePath("assemblies");

            foreach (var file in Directory.GetFiles(path, "*.dll")) {
                // DLLs whose path contains either name are skipped, so those libraries are never
                // scanned for codec types.
                if (!file.Contains("WombatCommon") && !file.Contains("NAudio")) {
                    var name = AssemblyName.GetAssemblyName(file);
                    var assembly = AppDomain.CurrentDomain.Load(name);

                    foreach (var type in assembly.GetTypes()) {
                        if (typeof(ICodecAssembly).IsAssignableFrom(type)) {
                            var codec = new AssemblyCodec(assembly, type);
                            // Dictionary.Add throws ArgumentException if two DLLs report the same
                            // name, which also stops the scan of the remaining files.
                            m_assemblyCodecs.Add(codec.GetName(), codec);
                            break; // first valid type is assumed to be the class in the assembly
                        }
                    }
                }
            }
        }

        public static bool Has(string name) {
            return m_assemblyCodecs.ContainsKey(name);
        }

        public static HashSet<string> GetImplements(string name) {
            // Unlike Invoke, an unknown name throws KeyNotFoundException here, so call Has first.
            return m_assemblyCodecs[name].GetImplements();
        }

        public static DataStreamBase Invoke(string name, DataStreamBase stream, SymbolTable table, List<ICodec.Result> resultsList) {
            // Null comes back both for an unknown name and for a codec whose Run returned no
            // result, so callers can't tell the two apart.
            if (Has(name)) {
                return m_assemblyCodecs[name].Invoke(stream, table, resultsList);
            } else {
                return null;
            }
        }
    }
}
