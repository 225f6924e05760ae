/*
 * Compiles a Waffle script file into one emitted method and runs that method in several modes.
 * CompileFile parses the file, emits a prologue (a signature-mismatch throw block and locals for
 * the symbol table, data stream, viewable object and an external stack), lets the parse tree emit
 * the body, then registers the module's WUIDs and runs once in GetSymbols mode to capture a symbol
 * table. Run builds a system symbol table with true, false, the viewable object's tables and a
 * "file" subtable shaped by the run mode. It then calls a registered assembly codec for the WUID,
 * or else the compiled method. RunFunction calls the compiled method directly in View mode with
 * tables and streams supplied by the caller. Both rely on the delegate or type builder that
 * CompileFile sets.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    /// <summary>
    /// Represents a reusable, compiled Waffle module that can be called with one of the
    /// RunModes.
    /// </summary>
    public class Module
    {
        /// <summary>
        /// Shared by every Module. CompileFile sets either m_typeBuilderAssembly or
        /// m_dynamicInvoker depending on this flag, and Run and RunFunction read the flag again to
        /// pick which one to call, so it must not change between compiling and running a module.
        /// </summary>
        public static bool CompileToAssemblies = false;

        private int m_detectorCount = 0;
        private TypeBuilder m_typeBuilderAssembly = null;
        private DynamicInvoker m_dynamicInvoker = null;

        public int DetectorCount { get { return m_detectorCount; } }

        public List<WUIDContainer> m_WUIDs = new List<WUIDContainer>();
        public int NonFunctionWUIDCount = 0;
        public SymbolTable GetSymbolsTable = null;

        public bool CompileFile(string name, ref string errorMessage, ref int errorLine)
        {
            Parser parser = new Parser();
            ParseTree parseTree = parser.Compile(name);
            if (parseTree == null)
            {
                errorMessage = parser.ErrorMessage;
                errorLine = parser.ErrorLine;
                return (false);
            }

            // Counts every ParseTreeNodeIf node anywhere in the tree.
            m_detectorCount = parseTree.m_rootNode.GetCountOf(typeof(ParseTreeNodeIf));

            ILGenerator ilGen;
            DynamicMethod dynamicMethod = null;

            if (CompileToAssemblies)
            {
                AssemblyName assemblyName = new AssemblyName();
                assemblyName.Name = Path.GetFileNameWithoutExtension(name);

                ModuleBuilder moduleBuilder = Thread.GetDomain().DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run).DefineDynamicModule(assemblyName.Name);
                m_typeBuilderAssembly = moduleBuilder.DefineType(assemblyName.Name, TypeAttributes.Public);

                // The parameter order must match DynamicInvoker so the delegate can bind: argument
                // 0 is the data stream, 1 the symbol table, 2 the WUID, 3 the run mode, 4 the
                // source, 5 the viewable object and 6 the codec results.
                ilGen = m_typeBuilderAssembly.DefineMethod("Main", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static | MethodAttributes.HideBySig, typeof(object), new Type[] { typeof(DataStreamBase), typeof(SymbolTable), typeof(string), typeof(int), typeof(IDataSource), typeof(ViewableObject), typeof(List<ICodec.Result>) }).GetILGenerator();
            }
            else
            {
                // The final true lets the emitted code skip JIT visibility checks on the members
                // it touches.
                dynamicMethod = new DynamicMethod("", typeof(object), new Type[] {typeof (DataStreamBase), typeof(SymbolTable), typeof(string), typeof(int), typeof(IDataSource), typeof(ViewableObject), typeof (List<ICodec.Result>)}, true);
                ilGen = dynamicMethod.GetILGenerator();
            }

            ParseTreeNode.CompileContext compileContext = new ParseTreeNode.CompileContext(ilGen);
            compileContext.m_parseTree = parseTree;

            Label labelBreak = ilGen.DefineLabel();
            
            // The unconditional branch below jumps over the throw block, so it runs only when
            // emitted code branches to this label through
            // compileContext.m_startOfSignatureMismatch.
            Label startOfSignatureMismatch = ilGen.DefineLabel();
            // this is executed when the signature doesn't match the waffle
            ilGen.Emit(OpCodes.Br, labelBreak);
            ilGen.MarkLabel(startOfSignatureMismatch);
            ilGen.Emit(OpCodes.Newobj, typeof(RuntimeSignatureMismatchException).GetConstructor(Type.EmptyTypes));
            ilGen.Emit(OpCodes.Throw);
            ilGen.MarkLabel(labelBreak);

            compileContext.m_startOfSignatureMismatch = startOfSignatureMismatch;

            // Locals are declared in a fixed order so that index 0 is the symbol table, 1 the data
            // stream and 2 an object slot; Stloc_0 and Stloc_1 depend on that order.
            ilGen.DeclareLocal(typeof(SymbolTable));            
            ilGen.Emit(OpCodes.Ldarg_1);
            ilGen.Emit(OpCodes.Stloc_0);

            ilGen.DeclareLocal(typeof(DataStreamBase));
            ilGen.Emit(OpCodes.Ldarg_0);
            ilGen.Emit(OpCodes.Stloc_1);

            ilGen.DeclareLocal(typeof(object));

            // Only a tree containing a File node gets a list of ViewableObject for Unpack results
            // and a DataSourceRunFunction local.
            if (parseTree.m_rootNode.IsOrHas(typeof(ParseTreeNodeFile)))
            {
                LocalBuilder viewableObjectLocalBuilder = ilGen.DeclareLocal(typeof (List<ViewableObject>));
                compileContext.m_unpackResult = viewableObjectLocalBuilder;
                ilGen.Emit(OpCodes.Newobj, typeof(List<ViewableObject>).GetConstructor(new Type[] { }));
                ilGen.Emit(OpCodes.Stloc, viewableObjectLocalBuilder);

                compileContext.m_fileDataSourceBottom = compileContext.Generator.DeclareLocal(typeof(DataSourceRunFunction));   
            }

            compileContext.m_viewableObject = ilGen.DeclareLocal(typeof (ViewableObject));
            // Argument 5 is the ViewableObject passed to the delegate.
            ilGen.Emit(OpCodes.Ldarg, 5);
            ilGen.Emit(OpCodes.Stloc, compileContext.m_viewableObject);

            // A fresh stack is created on each invocation, so no state carries over between calls.
            compileContext.m_externalStack = ilGen.DeclareLocal(typeof(System.Collections.Generic.Stack<DataStreamBase>));
            ilGen.Emit(OpCodes.Newobj, typeof(System.Collections.Generic.Stack<DataStreamBase>).GetConstructor(new Type[]{}));
            ilGen.Emit(OpCodes.Stloc, compileContext.m_externalStack);

            parseTree.m_rootNode.Emit(compileContext);

            // After the body, Unpack mode returns the collected list; every other mode falls
            // through to return null. For example, Unpack is the third enum member, so a run-mode
            // argument of 2 returns the list and 3 (GetSymbols) returns null.
            if (parseTree.m_rootNode.IsOrHas(typeof(ParseTreeNodeFile)))
            {
                Label notUsedLabel = ilGen.DefineLabel();
                // Argument 3 is the run mode as an int.
                ilGen.Emit(OpCodes.Ldarg_3);
                ilGen.Emit(OpCodes.Ldc_I4, (int)RunMode.Unpack);
                ilGen.Emit(OpCodes.Bne_Un, notUsedLabel);
                 ilGen.Emit(OpCodes.Ldloc, compileContext.m_unpackResult);
                ilGen.Emit(OpCodes.Ret);
                ilGen.MarkLabel(notUsedLabel);
            }

            ilGen.Emit(OpCodes.Ldnull);          
            ilGen.Emit(OpCodes.Ret);

            // The parse tree's WUID containers are adopted, and each one gets a back-reference to
            // this module; non-function WUIDs are added to the running count.
            m_WUIDs = parseTree.m_WUIDs;
            for (int i = 0; i < m_WUIDs.Count; i++)
            {
                m_WUIDs[i].m_module = this;

                if (!m_WUIDs[i].IsFunction)
                {
                    NonFunctionWUIDCount++;
                }
            }

            // Registration happens before the GetSymbols run below.
            WUIDRegistry.Add(this);

            // jit'ing module
            if (!CompileToAssemblies)
            {
                // The delegate is created only after all IL has been emitted.
                m_dynamicInvoker =
                    (DynamicInvoker) dynamicMethod.CreateDelegate(typeof (DynamicInvoker));
            }

            // A null viewable object is acceptable here because GetSymbols mode uses an empty
            // memory stream and an empty name instead of a data source. An errorLine of -1 marks a
            // failure while running, as distinct from a parse error.
            RunResult result = Run(null, "", RunMode.GetSymbols);
            if (result.Error != null)
            {
                errorMessage = result.Error;
                errorLine = -1;
                return (false);
            }
            else
            {
                GetSymbolsTable = result.Table;
            }

            return (true);
        }

        /// <summary>
        /// Must keep the same parameter types and order as both emitted signatures.
        /// </summary>
        private delegate object DynamicInvoker(DataStreamBase dataStream, SymbolTable symbolTable, string WUID, int runMode, IDataSource source, ViewableObject viewableObject, List<ICodec.Result> codecResults);

        public class FindWUIDResult
        {
            public string Name;
            public SymbolTable Table;

            public FindWUIDResult(string name, SymbolTable table)
            {
                Name = name;

                if (table != null)
                {
                    // The "as" cast leaves Table null when the entry is absent or is not a
                    // SymbolTable.
                    Table = table.Get("wuid-subtable") as SymbolTable;
                }
            }
        }
        public void UnregisterWUIDs()
        {
            WUIDRegistry.Remove(this);
        }

        public enum RunMode
        {
            FindWUID,
            View,
            Unpack,
            GetSymbols,
            ViewSymbols,
        }

        public class RunResult
        {
            public SymbolTable Table;
            public object ReturnedObject;
            public string Error;
            public List<ICodec.Result> CodecResults = new List<ICodec.Result>();
        }

        public RunResult Run(ViewableObject viewableObject, string WUID, RunMode runMode)
        {
            // true and false are stored as long 1 and 0.
            SymbolTable systemSymbolTable = new SymbolTable();
            systemSymbolTable.Add("true", (long) 1);
            systemSymbolTable.Add("false", (long) 0);

            if (viewableObject != null && viewableObject.SymbolTable != null)
            {
                systemSymbolTable.Add(viewableObject.SymbolTable);
            }

            if (viewableObject != null && viewableObject.SubTable != null)
            {
                systemSymbolTable.Add(viewableObject.SubTable);
            }

            SymbolTable fileSymbolTable = null;
            DataStreamBase fileDataStream = null;
            
            IDataSource source = null;
            if (viewableObject != null)
            {
                source = viewableObject.DataSource;
            }

            // The file table depends on the mode. GetSymbols gets a zero-length memory stream.
            // FindWUID opens no data stream when the size comes from a file or clamp source or
            // from "decompressed-size". All other modes use the source's stream. Every mode except
            // GetSymbols dereferences viewableObject.DataSource, so it needs a non-null viewable
            // object.
            if (runMode == RunMode.GetSymbols)
            {
                fileDataStream = new DataStreamMemory(0);

                fileSymbolTable = new SymbolTable(fileDataStream, systemSymbolTable);
                fileSymbolTable.Add("name", "");
            }
            else if (runMode == RunMode.FindWUID)
            {
                fileSymbolTable = new SymbolTable(systemSymbolTable);
                fileSymbolTable.Add("name", viewableObject.DataSource.Name);

                if (source is DataSourceFile || source is DataSourceClamp)
                {
                    fileSymbolTable.Add("size", source.Size);
                }
                else if (systemSymbolTable.Has("decompressed-size"))
                {
                    // The value from decompressed-size is cast to long, so "size" has the same
                    // type as in the other branches.
                    fileSymbolTable.Add("size", (long) systemSymbolTable.GetOrThrowInt("decompressed-size"));
                }
                else
                {
                    fileDataStream = viewableObject.DataSource.DataStream;
                    fileSymbolTable.Add("size", fileDataStream.Size);
                }
            }
            else
            {
                fileDataStream = viewableObject.DataSource.DataStream;

                fileSymbolTable = new SymbolTable(fileDataStream, systemSymbolTable);

                fileSymbolTable.Add("name", viewableObject.DataSource.Name);
            }

            systemSymbolTable.Add("file", fileSymbolTable);

            object returnedObject = null;
            RunResult runResult = new RunResult();

            // A registered codec takes precedence over the compiled method. The run mode is not
            // passed to it, and returnedObject stays null.
            if (AssemblyCodecRegistry.Has(WUID))
            {
                AssemblyCodecRegistry.Invoke(WUID, fileDataStream, systemSymbolTable, runResult.CodecResults);
            }
            else
            {
                try
                {
                    if (CompileToAssemblies)
                    {
                        // The type is created again and Main is rebound on every run in assembly
                        // mode.
                        returnedObject = ((DynamicInvoker) Delegate.CreateDelegate(typeof (DynamicInvoker), m_typeBuilderAssembly.CreateType().GetMethod("Main"))).Invoke(fileDataStream, systemSymbolTable, WUID, (int)runMode, source, viewableObject, runResult.CodecResults);
                    }
                    else
                    {
                        returnedObject = m_dynamicInvoker.Invoke(fileDataStream, systemSymbolTable, WUID, (int)runMode, source, viewableObject, runResult.CodecResults);
                    }
                }
                catch (WaffleRuntimeErrorBase e)
                {
                    // Null entries are stripped on both the error path and the success path, so
                    // callers never see them.
                    runResult.CodecResults.RemoveAll(item => item == null);
                    runResult.Error = e.ToString();
                    return runResult;
                }
            }

            runResult.CodecResults.RemoveAll(item => item == null);

            // In FindWUID mode a null result becomes an empty string, so callers get a string.
            if (runMode == RunMode.FindWUID && returnedObject == null)
            {
                returnedObject = "";
            }

            runResult.Table = systemSymbolTable;
            runResult.ReturnedObject = returnedObject;

            return runResult;
        }

        public object RunFunction(ViewableObject viewableObject, string WUID, IDataSource datasource, DataStreamBase dataStream, SymbolTable symbolTable)
        {
            List<ICodec.Result> codecResults = new List<ICodec.Result>(); 
            object returnedObject = null;

            // Unlike Run, errors here are not turned into a result. They propagate to the caller,
            // and RunMode.View is always used.
            if (CompileToAssemblies)
            {
                Type dynamicType = m_typeBuilderAssembly.CreateType();
                try
                {
                    returnedObject = ((DynamicInvoker) Delegate.CreateDelegate(typeof (DynamicInvoker), dynamicType.GetMethod("Main"))).Invoke(dataStream, symbolTable, WUID, (int) RunMode.View, datasource, viewableObject, codecResults);
                }
                catch (WaffleRuntimeErrorBase e)
                {
                    // Fills in the failing function with this WUID only when a deeper call has not
                    // already set it, so the innermost function name is kept. "throw;" keeps the
                    // original stack trace.
                    if (e.Function == null)
                    {
                        e.Function = WUID;
                    }
                    throw;
                }
            }
            else
            {
                try
                {
                    returnedObject = m_dynamicInvoker.Invoke(dataStream, symbolTable, WUID, (int) RunMode.View, datasource, viewableObject, codecResults);
                }
                catch (WaffleRuntimeErrorBase e)
                {
                    if (e.Function == null)
                    {
                        e.Function = WUID;
                    }
                    throw;
                }
            }

            // Rewinds a returned memory stream so the caller reads from its start.
            if (returnedObject is DataStreamMemory)
            {
                (returnedObject as DataStreamMemory).Seek(0, SeekOrigin.Begin);
            }

            return (returnedObject);
        }
    }
}
