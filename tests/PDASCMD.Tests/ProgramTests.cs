/*
 * Drives the command-line program end to end through its Main entry point, with xUnit making a new
 * instance for each test. The constructor creates a fresh temporary folder, moves the process
 * working directory into it and writes a sample text file, so every command works on relative
 * paths. Dispose restores the directory and deletes the folder. Run swaps Console.Out for a
 * StringWriter around Main, so tests can check both the files written and the printed output. The
 * working directory and the console are shared by the whole process, so parallel test runs are
 * turned off.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentevo.PdaStore.Tests
{
	/// <summary>
	/// Runs the commands through Program.Main with the console captured, in a temporary folder
	/// made for each test.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Sample text input: lines starting with @ hold store-wide values, and each Category line
		/// opens a group that the following EntryName/EntryContent pairs join. The {n} and {t}
		/// markers and the angle brackets stay as written in text output but become line breaks,
		/// tabs and entities in HTML.
		/// </summary>
		private const string Books =
			"# books\n@Author=Jane\n@Description=Read{n}list\n" +
			"Category=Fiction\nEntryName=Dune\nEntryContent=Herbert{n}1965{t}x\n" +
			"Category=Art\nEntryName=Story\nEntryContent=<Gombrich>\n";

		/// <summary>
		/// Minimal store document whose format version is filled in by string.Format; 1.0 is read,
		/// 2.0 is rejected with return value 99, and the entry with ID 1 is what the dump prints as
		/// the author line.
		/// </summary>
		private const string OldStore =
			"<PdaStore><Information><ID>0</ID><Key>VERSION</Key><Value>{0}</Value></Information>" +
			"<Information><ID>1</ID><Key>AUHTOR</Key><Value>Old</Value></Information></PdaStore>";

		private readonly string _folder;
		private readonly string _previousFolder;

		public ProgramTests()
		{
			// A GUID without hyphens gives each test its own folder, so folders left behind by an
			// earlier run do not clash.
			_folder = Path.Combine(Path.GetTempPath(), "pdascmd-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(_folder);
			_previousFolder = Directory.GetCurrentDirectory();
			// This must come before f.txt is written, because that relative path has to land in
			// the new folder.
			Directory.SetCurrentDirectory(_folder);
			File.WriteAllText("f.txt", Books);
		}

		public void Dispose()
		{
			// The working directory is restored before the delete, so the process is no longer
			// inside the folder being removed.
			Directory.SetCurrentDirectory(_previousFolder);
			Directory.Delete(_folder, true);
		}

		/// <summary>
		/// Runs Main and returns its result code and what it printed, with "\n" line ends.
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
				// This runs in finally, so the out value is set even if Main throws; replacing
				// \r\n lets the same expected strings match on every platform.
				output = writer.ToString().Replace("\r\n", "\n");
			}
		}

		[Fact]
		public void SwitchesPrintHeaderHelpDisclaimerAndReturnValue()
		{
			string output;

			// With no arguments the program prints the banner and parameter help and returns 1.
			Assert.Equal(1, Run(out output));
			Assert.Contains("PDAStore Command Version 1.2-RC2", output);
			Assert.Contains("-- Parameter(s) --", output);

			Assert.Equal(0, Run(out output, "/nologo", "/?"));
			Assert.DoesNotContain("Version", output);
			Assert.Contains("-- Commands and their parameter(s) --", output);

			// /errorlevel makes the program print its own return value.
			Assert.Equal(0, Run(out output, "/disclaimer", "/errorlevel"));
			Assert.Contains("PDAStore Command Version", output);
			Assert.Contains("without warranty", output);
			Assert.Contains("Return value: 0", output);
		}

		[Fact]
		public void DumpTextPrintsCategoriesAndEntries()
		{
			string output;

			Assert.Equal(0, Run(out output, "/nologo", "dump", "f.txt", "/o:t"));
			Assert.Contains("@Author=Jane\n@Description=Read{n}list\n", output);
			// The text dump puts an empty line after each Category line.
			Assert.Contains("Category=Fiction\n\nEntryName=Dune\nEntryContent=Herbert{n}1965{t}x\n", output);
			Assert.Contains("Category=Art\n\nEntryName=Story\nEntryContent=<Gombrich>\n", output);
		}

		[Fact]
		public void DumpHtmlWithNamesOnlyLinksTheStyleSheet()
		{
			string output;

			// /m:2 keeps only category and entry names, so no <p> bodies appear; /s: names a
			// stylesheet, which is linked under a CSS path.
			Assert.Equal(0, Run(out output, "/nologo", "dump", "f.txt", "/o:h", "/m:2", "/s:x.css"));
			Assert.Contains("<h1>Fiction</h1>\n<h2>Dune</h2>\n<hr>\n<h1>Art</h1>\n<h2>Story</h2>", output);
			Assert.DoesNotContain("<p>", output);
			Assert.Contains("/CSS/x.css\">", output);
		}

		[Fact]
		public void ConvertToStoreAndBackKeepsEverything()
		{
			string output;

			// The appended entry has no Category line of its own, so it joins Art, the last
			// category, and the round trip must keep it there.
			File.AppendAllText("f.txt", "EntryName=Ulysses\nEntryContent=Joyce\n");
			Assert.Equal(0, Run(out output, "/nologo", "convert", "f.txt", "f.pdas"));
			Assert.Equal(0, Run(out output, "/nologo", "convert", "f.pdas", "h.pdas"));
			Assert.Equal(0, Run(out output, "/nologo", "convert", "h.pdas", "g.txt"));
			string text = File.ReadAllText("g.txt");
			Assert.Contains("@Author=Jane\n@Description=Read{n}list\n", text);
			Assert.Contains("Category=Art\n\nEntryName=Story\nEntryContent=<Gombrich>\n\nEntryName=Ulysses\n", text);
			Assert.Contains("Category=Fiction\n\nEntryName=Dune\nEntryContent=Herbert{n}1965{t}x\n", text);
		}

		[Fact]
		public void ConvertStoreToHtmlSortsAndEncodes()
		{
			string output;

			Assert.Equal(0, Run(out output, "/nologo", "convert", "f.txt", "f.pdas"));
			Assert.Equal(0, Run(out output, "/nologo", "convert", "f.pdas", "f.html"));
			string html = File.ReadAllText("f.html");
			Assert.Contains("<meta name=\"author\" content=\"Jane\">", html);
			Assert.Contains("<meta name=\"description\" content=\"Read&lt;br&gt;list\">", html);
			// Categories come out sorted, Art before Fiction, with < and > encoded, {n} turned
			// into <br> and {t} into a tab.
			Assert.Contains("<h1>Art</h1>\n<h2>Story</h2>\n<p>&lt;Gombrich&gt;</p>\n<hr>\n<h1>Fiction</h1>\n<h2>Dune</h2>\n<p>Herbert<br>1965\tx</p>", html);
		}

		[Fact]
		public void ImportMakesOneCategoryPerFolder()
		{
			Directory.CreateDirectory("lib/Music");
			File.WriteAllText("lib/readme.txt", "root");
			File.WriteAllText("lib/Music/song.mp3", "");
			string output;

			// Each folder becomes a category named after it; a file in the root takes the root's
			// name, readme shows as (readme) with its text as content, and the mp3 gets a status
			// line with an unknown rating.
			Assert.Equal(0, Run(out output, "/nologo", "import", "lib", "d.pdas", "/a:A", "/d:D"));
			Assert.Equal(0, Run(out output, "/nologo", "dump", "d.pdas", "/o:t"));
			Assert.Contains("@Author=A\n@Description=D\n", output);
			Assert.Contains("Category=lib\n\nEntryName=(readme)\nEntryContent=root\n", output);
			Assert.Contains("Category=Music\n\nEntryName=song\nEntryContent=Status: MP3{n}Rating: ?\n", output);
		}

		[Fact]
		public void StoreFormatVersionIsChecked()
		{
			File.WriteAllText("old.pdas", string.Format(OldStore, "1.0"));
			File.WriteAllText("new.pdas", string.Format(OldStore, "2.0"));
			string output;

			Assert.Equal(0, Run(out output, "/nologo", "dump", "old.pdas", "/o:t"));
			Assert.Contains("@Author=Old\n", output);

			Assert.Equal(99, Run(out output, "/nologo", "dump", "new.pdas", "/o:t"));
			Assert.Contains("Store has an invalid format!", output);
		}

		/// <summary>
		/// Cases grouped by return value: 2 for an unknown command or switch, 3 for a switch the
		/// command rejects, 4 for bad switch values or combinations, 5 for a missing argument, 10
		/// for failures with files or their contents, 99 for a text line with an unknown key.
		/// </summary>
		[Theory]
		[InlineData(2, "bogus")]
		[InlineData(2, "/bogus")]
		[InlineData(3, "dump", "f.txt", "/o:t", "/x")]
		[InlineData(3, "convert", "f.txt", "g.txt", "/o:t")]
		[InlineData(4, "dump", "f.txt", "/o:x")]
		[InlineData(4, "dump", "f.txt", "/o:t", "/m:4")]
		[InlineData(4, "dump", "f.txt", "/s:x.css", "/o:h")]
		[InlineData(4, "dump", "f.txt", "/o:t", "/a:A")]
		[InlineData(5, "convert", "f.txt")]
		[InlineData(10, "dump", "none.txt", "/o:t")]
		[InlineData(10, "convert", "f.txt", "f.txt")]
		[InlineData(10, "convert", "f.txt", "g.doc")]
		[InlineData(10, "dump", "f.txt", "/o:t", "/m:2")]
		[InlineData(10, "dump", "bad.txt", "/o:t")]
		[InlineData(99, "dump", "odd.txt", "/o:t")]
		public void ErrorsGiveTheirReturnValue(int expected, params string[] args)
		{
			// These files are written fresh for every case: bad.txt has a line without '=', and
			// odd.txt has an unknown key.
			File.WriteAllText("bad.txt", "Category Books\n");
			File.WriteAllText("odd.txt", "Title=Books\n");
			string output;

			Assert.Equal(expected, Run(out output, args));
		}
	}
}
