/*
 * Holds named values for scripts in a chain of scopes: each table keeps its own dictionary and
 * falls back to its parent for lookups, removals and assignments, while Add always writes into the
 * current scope. A stack of data streams can be pushed so that the names remaining-bytes, size and
 * position are read live from the top stream instead of the dictionary. Numbers are stored as
 * boxed long and narrowed to int by the typed getters, which throw a runtime type error on a
 * missing or wrongly typed value. The nested Table class is a separate ordered key/value list for
 * lookup tables that can have list and wildcard keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WombatCommon.Codec;
using WombatCommon.Waffle;

namespace WombatCommon
{
    public class SymbolTable
    {
        /// <summary>
        /// Next outer scope; null marks the root, where Get, Has, Remove and SetLocal stop
        /// searching.
        /// </summary>
        SymbolTable m_parent;

        public static int PerfSymRead { get { return 0; } set { } }
        public static int PerfSymWrite { get { return 0; } set { } }
        public static int PerfSymSearch { get { return 0; } set { } }
        public static int PerfSymCreate { get { return 0; } set { } }

        /// <summary>
        /// Only the top stream is consulted. PushStream and PopStream must be paired around work on
        /// a nested stream, and popping an empty stack throws InvalidOperationException.
        /// </summary>
        Stack<DataStreamBase> m_stream = new Stack<DataStreamBase>();

        /// <summary>
        /// A null value counts as absent in Get and falls through to the parent.
        /// </summary>
        protected Dictionary<string, object> m_objects = new Dictionary<string, object>();

        public SymbolTable() { m_parent = null; }
        public SymbolTable(SymbolTable parent) { m_parent = parent; }
        public SymbolTable(DataStreamBase stream, SymbolTable parent) { m_stream.Push(stream); m_parent = parent; }

        public IReadOnlyDictionary<string, object> Objects
        {
            get { return m_objects; }
        }

        public static object CreateBlankArray(object size)
        {
            // size must be a boxed long, because unboxing any other numeric type throws. A size of
            // 3 gives a list of three 0L entries.
            long lSize = (long)size;
            List<object> ret = Enumerable.Repeat<object>(0L, (int)lSize).ToList<object>();
            return ret;
        }

        public string GetString(string name)
        {
            // Looks only in this scope, not in parents, and returns an empty string both for a
            // missing name and for a non-string value.
            if (!m_objects.ContainsKey(name))
                return "";

            var val = m_objects[name];
            if (val is string)
                return val as string;
            else
                return "";
        }

        public bool Has(string name)
        {
            // The stream pseudo-names exist only while a stream is pushed, matching what Get can
            // return.
            if (m_stream.Count > 0)
            {
                if (name == "remaining-bytes" || name == "size" || name == "position")
                    return true;
            }

            if (m_objects.ContainsKey(name))
                return true;

            if (m_parent == null)
                return false;

            return m_parent.Has(name);
        }

        public int GetOrThrowInt(string name)
        {
            // A missing name yields null from Get, so it also ends in the wrong-type exception
            // rather than a not-found one. The long is truncated to int.
            var ret = Get(name);
            if (ret is long)
                return (int)(long)ret;
            throw new RuntimeInvalidTypeException(name);
        }

        public string GetOrThrowString(string name)
        {
            var ret = Get(name);
            if (ret is string)
                return ret.ToString();
            throw new RuntimeInvalidTypeException(name);
        }

        public object GetOrThrow(string name)
        {
            var ret = Get(name);
            // Only null counts as missing, so a stored 0L or empty string is returned.
            if (ret == null)
                throw new WombatCommon.Waffle.RuntimeCannotFindVariableException(name);

            return ret;
        }

        public void PushStream(DataStreamBase stream)
        {
            m_stream.Push(stream);
        }

        public void PopStream()
        {
            m_stream.Pop();
        }

        public void Inc(string name)
        {
            // The value may come from an outer scope, but the incremented long is written into
            // this scope. Afterwards it shadows the outer value rather than changing it.
            int val = GetOrThrowInt(name);
            val++;
            Add(name, (long)val);
        }

        public object Get(string name)
        {
            if (m_stream.Count > 0)
            {
                // These names shadow any dictionary entry of the same name. For example, with the
                // top stream at Size 100 and Position 40, remaining-bytes returns 60.
                if (name == "remaining-bytes")
                    return m_stream.Peek().Size - m_stream.Peek().Position;
                if (name == "size")
                    return m_stream.Peek().Size;
                if (name == "position")
                    return m_stream.Peek().Position;
            }

            object ret = null;
            // TryGetValue leaves ret null when the name is absent, so missing and null-valued
            // entries are both passed on to the parent.
            m_objects.TryGetValue(name, out ret);

            if (ret == null)
            {
                if (m_parent == null)
                    return null;

                return m_parent.Get(name);
            }

            return ret;
        }

        public int GetIntOrDefault(string name, int defaultValue)
        {
            var ret = Get(name);
            if (ret == null)
                return defaultValue;
            if (ret is long)
                return (int)(long)ret;
            throw new RuntimeInvalidTypeException(name);
        }

        public string GetStringOrDefault(string name, string defaultValue)
        {
            var ret = Get(name);
            if (ret == null)
                return defaultValue;
            if (ret is string)
                return (string)ret;
            throw new RuntimeInvalidTypeException(name);
        }

        public void Remove(string key)
        {
            // Deletes only from the nearest scope that holds the key; an outer scope with the same
            // key keeps its value.
            if (m_objects.ContainsKey(key))
            {
                m_objects.Remove(key);
                return;
            }

            if (m_parent != null)
            {
                m_parent.Remove(key);
            }
        }

        public void Add(string name, string val)
        {
            m_objects[name] = val;
        }
        public void Add(string name, object val)
        {
            m_objects[name] = val;

            // Only this object overload has the offset hook. The first offset added in a child is
            // copied to the parent as first-offset, unless some scope from the parent upward
            // already has one. Calls whose argument is statically long or string take the other
            // overloads and skip this hook.
            if (name == "offset")
            {
                if (m_parent != null && !m_parent.Has("first-offset"))
                    m_parent.Add("first-offset", val);
            }
        }
        public void Add(string name, long val)
        {
            m_objects[name] = val;
        }

        public void Add(SymbolTable b)
        {
            // Values pass through the object overload, so a copied offset also triggers the
            // first-offset hook.
            foreach (var kv in b.m_objects)
                Add(kv.Key, kv.Value);
        }

        public SymbolTable AddOrReturnScopeDown(string name)
        {
            // Always returns a fresh child scope. An existing child table under the same name is
            // discarded, while a non-table value with that name throws NotImplementedException.
            if (m_objects.ContainsKey(name))
            {
                if (m_objects[name] is SymbolTable)
                    m_objects.Remove(name);
                else
                    throw new NotImplementedException();
            }
            SymbolTable tab = new SymbolTable(this);
            // An empty name gives a parented scope that is not stored in this table.
            if (name != "")
                m_objects.Add(name, tab);
            return tab;
        }

        public SymbolTable GetParent()
        {
            return m_parent;
        }

        public SymbolTable CloneJustThisUnflattenedNoFile()
        {
            // Copies only this scope's entries, sharing the value objects, and keeps the same
            // parent.
            SymbolTable ret = new SymbolTable();
            foreach (var a in m_objects)
            {
                ret.Add(a.Key, a.Value);
            }
            // The parent is set after copying, so the offset hook in Add has no parent to write
            // first-offset into.
            ret.m_parent = m_parent;
            return ret;
        }

        public bool HasStream()
        {
            return m_stream != null;
        }

        public SymbolTable CloneAllNoRootUnflattenedNoFile()
        {
            // Flattens every scope except the root into one parentless table.
            SymbolTable ret = new SymbolTable();

            SymbolTable parent = this;
            var parentStack = new Stack<SymbolTable>();
            // Stops before the root, which is never pushed; called on the root itself, the result
            // is empty.
            while (parent.m_parent != null)
            {
                parentStack.Push(parent);
                parent = parent.m_parent;
            }

            while (parentStack.Count > 0)
            {
                // Pops the outermost scope first, so keys in inner scopes overwrite the same keys
                // from outer ones.
                var p = parentStack.Pop();
                foreach (var a in p.m_objects)
                {
                    // Location and naming keys are taken only from the innermost scope, this
                    // table, which is the only one popped when Count reaches zero.
                    if (parentStack.Count != 0 && (a.Key == "name" || a.Key == "size" || a.Key == "filename" || a.Key == "offset" || a.Key == "first-offset"))
                    {
                        continue;
                    }
                    // Nested tables are not copied.
                    if (a.Value is SymbolTable && (a.Value as SymbolTable).HasStream())
                        continue;
                    // Strings and longs are copied, Table instances are shared, and lists are
                    // copied into a new list whose elements are shared. Any other type is dropped.
                    if (a.Value is string || a.Value is long)
                    {
                        ret.Add(a.Key, a.Value);
                    }
                    if (a.Value is WombatCommon.SymbolTable.Table)
                    {
                        ret.Add(a.Key, a.Value);
                    }
                    if (!(a.Value is SymbolTable) && a.Value is List<Object>)
                    {
                        List<Object> toBeAdded = new List<object>();
                        for (int i = 0; i < (a.Value as List<Object>).Count; i++)
                        {
                            toBeAdded.Add((a.Value as List<Object>)[i]);
                        }
                        ret.Add(a.Key, toBeAdded);
                    }
                }
            }
            return ret;
        }

        public void SetLocal(string name, object value)
        {
            // With a stream pushed, oob-allow is not stored. A value of 1L sets the top stream
            // with SetOOBAllow and any other long with SetOOBFail. The value must be a boxed long,
            // or the cast throws.
            if (m_stream.Count > 0 && name == "oob-allow")
            {
                if ((long)value == 1)
                    m_stream.Peek().SetOOBAllow();
                else
                    m_stream.Peek().SetOOBFail();
                return;
            }

            // Assigns in the nearest scope that already holds the name. Unlike Add, it never
            // creates an entry, and it throws when no scope has the name.
            if (m_objects.ContainsKey(name))
            {
                m_objects[name] = value;
                return;
            }

            if (m_parent == null)
                throw new WombatCommon.Waffle.RuntimeCannotFindVariableException(name);

            m_parent.SetLocal(name, value);
        }

        public static Dictionary<string, int> lookupTest = new Dictionary<string, int>();

        /// <summary>
        /// Keys and values are kept in insertion order in two parallel lists. Duplicate keys are
        /// allowed, and the first match wins.
        /// </summary>
        public class Table
        {
            List<object> m_keys = new List<object>();
            List<object> m_values = new List<object>();

            public void Add(object key, object value)
            {
                m_keys.Add(key);
                m_values.Add(value);
            }

            /// <summary>
            /// Scans linearly in insertion order. A list key matches a long when it contains that
            /// long or the string "*". It matches a string when InternalOperations.Like returns
            /// non-zero for one of its string entries. Scalar keys match only by equal value of the
            /// same type. Example: after Add([1L, 2L], "a") and Add(5L, "b"), Find(2L) gives "a",
            /// Find(5L) gives "b" and Find(7L) throws.
            /// </summary>
            public object Find(object key, bool ignoreErrors = false)
            {
                for (int i = 0; i < m_keys.Count; i++)
                {
                    if (m_keys[i] is List<object>)
                    {
                        List<object> keys = (List<object>)m_keys[i];
                        if (key is long)
                        {
                            for (int j = 0; j < keys.Count; j++)
                            {
                                if (keys[j] is long && (long)keys[j] == (long)key)
                                    return m_values[i];
                                if (keys[j] is string && (string)keys[j] == "*")
                                    return m_values[i];
                            }
                        }
                        else if (key is string)
                        {
                            for (int j = 0; j < keys.Count; j++)
                            {
                                if (keys[j] is string && (long)InternalOperations.Like(key, keys[j]) != 0)
                                    return m_values[i];
                            }
                        }
                    }
                    if (key is long && m_keys[i] is long)
                    {
                        if ((long)key == ((long)m_keys[i]))
                            return m_values[i];
                    }
                    else if (key is string && m_keys[i] is string)
                    {
                        if ((string)key == (string)m_keys[i])
                            return m_values[i];
                    }
                }

                // A stored null value also returns null here, so callers cannot tell it from a
                // miss.
                if (ignoreErrors)
                    return null;

                throw new WombatCommon.Waffle.RuntimeCannotFindVariableException(key.ToString());
            }

            public SymbolTable.Table ShallowClone()
            {
                // Builds new lists that hold the same key and value objects.
                var ret = new SymbolTable.Table();
                for (int i = 0; i < m_keys.Count; i++)
                {
                    ret.Add(m_keys[i], m_values[i]);
                }
                return ret;
            }
        }
    }
}
