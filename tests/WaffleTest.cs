using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WombatCommon;
using WombatCommon.Codec;
using WombatCommon.Waffle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wombat.Tests
{
	/// <summary>
	/// Joins the library as a caller does: base codecs and plug-ins registered once per run, scripts
	/// compiled from files, inputs written to a temp folder under a root ViewableObject.
	/// </summary>
	public abstract class WaffleTest : IDisposable
	{
		static bool s_registered;
		readonly List<Module> m_modules = new List<Module>();
		protected readonly string Dir = Path.Combine(Path.GetTempPath(), "wombat-" + Guid.NewGuid().ToString("N"));
		protected readonly ViewableObject Root = new ViewableObject();

		protected WaffleTest()
		{
			if (!s_registered)
			{
				CodecRegistry.RegisterBase();
				AssemblyCodecRegistry.LoadAssemblies(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assemblies"));
				s_registered = true;
			}
			Directory.CreateDirectory(Dir);
		}

		public void Dispose()
		{
			foreach (var module in m_modules)
				module.UnregisterWUIDs();
			Directory.Delete(Dir, true);
		}

		protected bool TryCompile(string script, out Module module, out string message, out int line)
		{
			string path = Path.Combine(Dir, "script" + m_modules.Count + ".waffle");
			File.WriteAllText(path, script);
			module = new Module();
			message = null;
			line = 0;
			bool ok = module.CompileFile(path, ref message, ref line);
			m_modules.Add(module);
			return ok;
		}

		protected Module Compile(string script)
		{
			Module module;
			string message;
			int line;
			Assert.True(TryCompile(script, out module, out message, out line), message);
			return module;
		}

		/// <summary>
		/// Writes the bytes to a file and returns its ViewableObject, a child of Root.
		/// </summary>
		protected ViewableObject Open(string name, byte[] data)
		{
			string path = Path.Combine(Dir, name);
			File.WriteAllBytes(path, data);
			var viewable = new ViewableObject { DataSource = new DataSourceFile(path), Parent = Root };
			Root.Children.Add(viewable);
			return viewable;
		}

		protected ViewableObject Detect(Module module, string name, byte[] data)
		{
			var viewable = Open(name, data);
			viewable.Detect(module, false);
			return viewable;
		}

		/// <summary>
		/// Runs the detected format in View mode and returns its codec results.
		/// </summary>
		protected List<ICodec.Result> View(ViewableObject viewable)
		{
			Assert.NotNull(viewable.WUID);
			var run = viewable.WUID.m_module.Run(viewable, viewable.WUID.m_WUID, Module.RunMode.View);
			Assert.Null(run.Error);
			return run.CodecResults;
		}

		/// <summary>
		/// Runs a one-format script, file-format "t" around the body after any functions, on the bytes
		/// in View mode; the format is unregistered again so that a test can run several.
		/// </summary>
		protected Module.RunResult RunFormat(string body, byte[] data, string functions = "")
		{
			var module = Compile(functions + "file-format \"t\" {\n" + body + "\n}");
			var run = module.Run(Detect(module, "in" + Root.Children.Count + ".bin", data), "t", Module.RunMode.View);
			module.UnregisterWUIDs();
			return run;
		}

		/// <summary>
		/// The values the body declared, from a run that must not fail.
		/// </summary>
		protected SymbolTable Values(string body, byte[] data)
		{
			var run = RunFormat(body, data);
			Assert.Null(run.Error);
			return (SymbolTable)run.Table.Get("file-format");
		}

		protected static byte[] ReadAll(DataStreamBase stream)
		{
			stream.Seek(0, SeekOrigin.Begin);
			return stream.ReadBytes((int)stream.Size);
		}

		protected static byte[] Bytes(params int[] values)
		{
			return values.Select(v => (byte)v).ToArray();
		}
	}
}
