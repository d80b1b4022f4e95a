using System;
using System.IO;
using Xunit;
using Zentevo.PdaStore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentevo.PdaStore.Tests
{
	/// <summary>
	/// Runs the commands through Program.Main with the console captured, in a temporary folder
	/// made for each test.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		private const string Books =
			"# books\n@Author=Jane\n@Description=Read{n}list\n" +
			"Category=Fiction\nEntryName=Dune\nEntryContent=Herbert{n}1965{t}x\n" +
			"Category=Art\nEntryName=Story\nEntryContent=<Gombrich>\n";

		private readonly string _folder;
		private readonly string _previousFolder;

		public ProgramTests()
		{
			_folder = Path.Combine(Path.GetTempPath(), "pdascmd-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(_folder);
			_previousFolder = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(_previousFolder);
			Directory.Delete(_folder, true);
		}

		/// <summary>
		/// Runs Main and returns its result code and what it printed.
		/// </summary>
		private static int Run(out string output, params string[] args)
		{
			TextWriter previousOut = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				return Program.Main(args);
			}
			finally
			{
				Console.SetOut(previousOut);
				output = writer.ToString();
			}
		}

		[Fact]
		public void DumpTextPrintsCategoriesAndEntries()
		{
			File.WriteAllText("f.txt", Books);
			string output;

			Assert.Equal(0, Run(out output, "/nologo", "dump", "f.txt", "/o:t"));
			Assert.Contains("@Author=Jane", output);
			Assert.Contains("@Description=Read{n}list", output);
			Assert.Contains("Category=Fiction", output);
			Assert.Contains("EntryName=Dune\nEntryContent=Herbert{n}1965{t}x", output.Replace("\r\n", "\n"));
			Assert.Contains("Category=Art", output);
		}

		[Fact]
		public void ImportMakesOneCategoryPerFolder()
		{
			Directory.CreateDirectory("lib/Music");
			File.WriteAllText("lib/readme.txt", "root");
			File.WriteAllText("lib/Music/song.mp3", "");
			string output;

			Assert.Equal(0, Run(out output, "/nologo", "import", "lib", "d.pdas", "/a:A", "/d:D"));
			Assert.Equal(0, Run(out output, "/nologo", "dump", "d.pdas", "/o:t"));
			Assert.Contains("@Author=A\n@Description=D\n", output.Replace("\r\n", "\n"));
			Assert.Contains("Category=lib\n\nEntryName=(readme)\nEntryContent=root\n", output.Replace("\r\n", "\n"));
			Assert.Contains("Category=Music\n\nEntryName=song\nEntryContent=Status: MP3{n}Rating: ?\n", output.Replace("\r\n", "\n"));
		}
	}
}
