/*
 * Compiles a statement that runs its block against another loaded file. At run time it looks up
 * that file's viewable object by name and swaps the current read stream in local 1 for the file's
 * data stream, seeking first if a location is given. It also pushes that stream onto the stream
 * stack of the "file" symbol table. After the block, both the saved caller stream and the file
 * stream are popped, so reads after the statement continue on the stream that was current before
 * it. Statements of this kind can nest because each one pushes and pops one entry of the external
 * stack held in the compile context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using WombatCommon;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeExternal : ParseTreeNode
    {
        public ParseTreeNodeExternal()
        {
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode FilenameNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public ParseTreeNode LocationNode
        {
            get { return m_nodes[1]; }
            set { m_nodes[1] = value; }
        }

        public ParseTreeNodeBlock BlockNode
        {
            get { return m_nodes[2] as ParseTreeNodeBlock; }
            set { m_nodes[2] = value; }
        }
        
        public override void Emit(CompileContext context)
        {
            // Get ViewableObject
            // Load current
            context.Generator.Emit(OpCodes.Ldloc, context.m_viewableObject);
            // The filename expression's value is the argument to FindByName.
            FilenameNode.Emit(context);
            // Find datasource in current viewableobject
            context.Generator.Emit(OpCodes.Callvirt, typeof(ViewableObject).GetMethod("FindByName", new Type[] { typeof(object) }));
            // Store datasource
            var dataSource = context.Generator.DeclareLocal(typeof(ViewableObject));
            // Kept in a fresh local because the viewable object is needed twice: once for the null
            // check and again to reach its DataSource field.
            context.Generator.Emit(OpCodes.Stloc, dataSource);

            // If datasource is null throw error
            context.Generator.Emit(OpCodes.Ldloc, dataSource);
            var notNullLabel = context.Generator.DefineLabel();
            context.Generator.Emit(OpCodes.Ldnull);
            // Reference comparison against null: any non-null result jumps past the throw.
            context.Generator.Emit(OpCodes.Bne_Un, notNullLabel);
            // The filename expression is emitted again, so it is evaluated a second time, to give
            // the exception its argument.
            FilenameNode.Emit(context);
            context.Generator.Emit(OpCodes.Newobj, typeof(RuntimeCannotFindFileException).GetConstructor(new Type[] { typeof(string) }));
            context.Generator.Emit(OpCodes.Throw);
            context.Generator.MarkLabel(notNullLabel);

            // Load external stack, push position
            context.Generator.Emit(OpCodes.Ldloc, context.m_externalStack);
            // Saves the stream that was current before local 1 is overwritten below; the Pop after
            // the block restores it.
            context.Generator.Emit(OpCodes.Ldloc_1);
            context.Generator.Emit(OpCodes.Callvirt, typeof(Stack<DataStreamBase>).GetMethod("Push", new Type[] { typeof(DataStreamBase) }));

            // Load datasource
            context.Generator.Emit(OpCodes.Ldloc, dataSource);
            // The file's stream is reached through the DataSource field and that source's
            // DataStream property, then becomes the current stream in local 1.
            context.Generator.Emit(OpCodes.Ldfld, typeof(ViewableObject).GetField("DataSource"));
            context.Generator.Emit(OpCodes.Callvirt, typeof(IDataSource).GetMethod("get_DataStream"));
            // External stack, sets new position
            context.Generator.Emit(OpCodes.Stloc_1);
            // Without a location the block starts reading wherever the file's stream currently
            // stands.
            if (LocationNode != null)
            {
                context.Generator.Emit(OpCodes.Ldloc_1);
                LocationNode.Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("Seek", new Type[] { typeof(object) }));
            }

            // Load symboltable, get symboltable file
            context.GenerateLoadSymbols();
            context.Generator.Emit(OpCodes.Ldstr, "file");
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Get", new Type[] { typeof(string) }));
            // Push file stream to be used from now
            context.Generator.Emit(OpCodes.Castclass, typeof(SymbolTable));
            context.Generator.Emit(OpCodes.Ldloc_1);
            context.Generator.Emit(OpCodes.Castclass, typeof(DataStreamBase));
            // The same stream goes both into local 1 and onto the file symbol table's stream
            // stack, and the two are undone together after the block.
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("PushStream", new Type[] { typeof(DataStreamBase) }));
            // Activate the block
            BlockNode.Emit(context);

            // Pop external
            context.Generator.Emit(OpCodes.Ldloc, context.m_externalStack);
            // Restores the caller's stream into local 1; this must pair with the Push above, or
            // the code after the statement would read from the wrong stream.
            context.Generator.Emit(OpCodes.Callvirt, typeof(Stack<DataStreamBase>).GetMethod("Pop", new Type[] { }));
            context.Generator.Emit(OpCodes.Stloc_1);
            // Pop file stream
            context.GenerateLoadSymbols();
            context.Generator.Emit(OpCodes.Ldstr, "file");
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Get", new Type[] { typeof(string) }));
            context.Generator.Emit(OpCodes.Castclass, typeof(SymbolTable));
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("PopStream", new Type[] { }));
        }
    }
}
