/*
 * Compiles a statement that hands the current stream and scope to a named codec. At run time it
 * first looks the name up in CodecRegistry and, if found, calls Decode, or Preload when built for
 * preload, adding the result to the list in argument 6. Failing that, it asks
 * AssemblyCodecRegistry and invokes the plug-in directly. A name unknown to both registries raises
 * RuntimeMissingCodecException.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeInterpret : ParseTreeNode
    {
        /// <summary>
        /// Fixed at construction: true emits Preload for registered codecs and nothing for
        /// plug-ins, while false emits Decode and the plug-in invocation.
        /// </summary>
        private bool m_preload;
        public ParseTreeNodeInterpret(bool preload)
        {
            m_preload = preload;
            m_nodes.Add(null);
        }

        public ParseTreeNode ValueNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public override void Emit(CompileContext context)
        {
            var skipUnpack = context.Generator.DefineLabel();
            var skipUnregistered = context.Generator.DefineLabel();
            var skipAll = context.Generator.DefineLabel();
            var skipModeCheck = context.Generator.DefineLabel();

            // View mode always runs the decoder; otherwise only ViewSymbols mode does and every
            // other mode skips the whole statement.
            context.Generator.Emit(OpCodes.Ldarg_3);
            context.Generator.Emit(OpCodes.Ldc_I4, (int)Module.RunMode.View);
            context.Generator.Emit(OpCodes.Beq, skipModeCheck);

            context.Generator.Emit(OpCodes.Ldarg_3);
            context.Generator.Emit(OpCodes.Ldc_I4, (int)Module.RunMode.ViewSymbols);
            context.Generator.Emit(OpCodes.Bne_Un, skipAll);
            context.Generator.MarkLabel(skipModeCheck);
            
            // Check if the registry has it
            {
                if (ValueNode is ParseTreeNodeString)
                    context.m_currentWUIDCodecs.Add((ValueNode as ParseTreeNodeString).ToString());
                // The name expression is emitted again on later paths, so at run time it is
                // evaluated once for this lookup and again each time a path below needs it.
                ValueNode.Emit(context);
                context.Generator.Emit(OpCodes.Call, typeof(CodecRegistry).GetMethod("Get", new Type[] { typeof(string) }));
                var codec = context.Generator.DeclareLocal(typeof(ICodec));
                context.Generator.Emit(OpCodes.Stloc, codec);
                context.Generator.Emit(OpCodes.Ldloc, codec);
                // A non-null codec jumps straight to the call; null falls through to the plug-in
                // check.
                context.Generator.Emit(OpCodes.Brtrue, skipUnpack);

                ValueNode.Emit(context);
                context.Generator.Emit(OpCodes.Call, typeof(AssemblyCodecRegistry).GetMethod("Has", new Type[] { typeof(string) }));
                context.Generator.Emit(OpCodes.Brtrue, skipUnregistered);
                ValueNode.Emit(context);
                context.Generator.Emit(OpCodes.Newobj, typeof(RuntimeMissingCodecException).GetConstructor(new Type[] { typeof(string) }));
                context.Generator.Emit(OpCodes.Throw);

                context.Generator.MarkLabel(skipUnpack);
                // The results list is pushed first, beneath the codec and the call arguments, so
                // the codec's return value ends up directly above it for the Add call.
                context.Generator.Emit(OpCodes.Ldarg, 6);
                context.Generator.Emit(OpCodes.Ldloc, codec);
                if (!m_preload) // Decode 
                {
                    context.Generator.Emit(OpCodes.Ldloc_1);
                    context.Generator.Emit(OpCodes.Ldloc_0);
                    context.Generator.Emit(OpCodes.Ldloc, context.m_viewableObject);
                    context.Generator.Emit(OpCodes.Callvirt, typeof(ICodec).GetMethod("Decode", new Type[] { typeof(DataStreamBase), typeof(SymbolTable), typeof(ViewableObject) }));
                }
                else // Preload
                {
                    context.Generator.Emit(OpCodes.Ldloc_0);
                    context.Generator.Emit(OpCodes.Callvirt, typeof(ICodec).GetMethod("Preload", new Type[] { typeof(SymbolTable) }));
                }
                context.Generator.Emit(OpCodes.Callvirt, typeof(List<ICodec.Result>).GetMethod("Add", new Type[] { typeof(ICodec.Result) }));
                context.Generator.Emit(OpCodes.Br, skipAll);
            }

            // Use assembly codec; plug-ins have no preload, so only the decode invokes them
            context.Generator.MarkLabel(skipUnregistered);
            if (!m_preload)
            {
                ValueNode.Emit(context);
                context.Generator.Emit(OpCodes.Ldloc_1);
                context.Generator.Emit(OpCodes.Ldloc_0);
                context.Generator.Emit(OpCodes.Ldarg, 6);
                context.Generator.Emit(OpCodes.Call, typeof(AssemblyCodecRegistry).GetMethod("Invoke", new Type[] { typeof(string), typeof(DataStreamBase), typeof(SymbolTable), typeof(List<ICodec.Result>) }));
                // Plug-in results go into the list passed in, so Invoke's own return value is
                // discarded.
                context.Generator.Emit(OpCodes.Pop);
            }

            context.Generator.MarkLabel(skipAll);
        }
    }
}
