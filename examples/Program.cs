using System;
using System.IO;
using WombatCommon;
using WombatCommon.Codec;
using WombatCommon.Waffle;

namespace Example
{
	/// <summary>
	/// Detects one file with a format script, then unpacks and exports it:
	/// Example.exe script input output-folder
	/// </summary>
	static class Program
	{
		static Module Compile(string path)
		{
			var module = new Module();
			string message = null;
			int line = 0;
			if (!module.CompileFile(path, ref message, ref line))
			{
				// The line is zero-based, and -1 for an error while running the script.
				Console.Error.WriteLine("{0}({1}): {2}", path, line + 1, message);
				Environment.Exit(1);
			}
			return module;
		}

		static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: Example.exe script input output-folder");
				return 2;
			}

			// Both registries must be filled before compiling: the parser asks them whether a bare
			// name is a codec.
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			CodecRegistry.RegisterBase();
			AssemblyCodecRegistry.LoadAssemblies(Path.Combine(bin, "assemblies"));
			Compile(Path.Combine(bin, "formats", "exe-DOS.waffle"));
			Module module = Compile(args[0]);

			var root = new ViewableObject();
			var file = new ViewableObject { DataSource = new DataSourceFile(args[1]), Parent = root };
			root.Children.Add(file);
			file.Detect(module, false);
			if (file.WUID == null)
				Console.WriteLine("format: none, exported raw");
			else
				Console.WriteLine("format: " + file.WUID.m_WUID + (file.WUID.IsArchive ? " (archive)" : ""));

			file.ExportToDirectory(args[2]);
			if (file.ArchiveError != null)
				Console.WriteLine("archive error: " + file.ArchiveError);
			return 0;
		}
	}
}
