/*
 * Parses the command line of a console tool and runs one of three converter commands (dump,
 * convert or import), turning every outcome into an integer exit code. Main reads the arguments
 * left to right: global switches print text or are skipped, and the first command word hands
 * control to its handler, which returns and ends the loop. Each handler checks how many positional
 * values it got, fills a ConverterBase.Action from the command's options through GetActionInfo,
 * then runs a Converter that writes to the console. Failures come back as ReturnValue members, and
 * the Return overloads print a message plus the numeric code when /errorlevel is present.
 */
using System;
using Zentevo.Text;
using Zentevo.Tools.Command;

namespace Zentevo.PdaStore
{

	#region "Program"
	public class Program
	{

		/// <summary>
		/// Members are the process exit codes returned from Main, so each number is set explicitly;
		/// 10 and 99 stay apart from the argument errors 1 to 5.
		/// </summary>
		private enum ReturnValue : int { Ok = 0, NoArguments = 1,
				UnknownArgument = 2, InvalidArgument = 3, InvalidArgumentValue = 4, InvalidCommandArgumentCount = 5,
				ConverterError = 10, ExceptionOccured = 99 }

		[STAThread]
		public static int Main (string[] args)
		{
			string[] commandValues = null, commandParams = null;

			// Static and set before any Converter is built, so every converter created below sees
			// the same generator text.
			ConverterBase.Generator = "PDAStore Command " + GetVersion();

			ParameterList paramList      	= new ParameterList(args);

			// Has searches the whole list, so /nologo works at any position; the loop below skips
			// it.
			if (!paramList.Has("/nologo"))
				Header();

			// A bare call prints the header (unless suppressed) and help, then exits with 1.
			if (paramList.Count == 0)
			{
                Help();
				return (int)Return(paramList, ReturnValue.NoArguments);
			}

			try
			{
				// Help and disclaimer do not stop the loop, so "/? /disclaimer" prints both; a
				// command word returns at once, and the Parameter.Is overload that takes the index
				// fills commandValues and commandParams for its handler.
				for (int i = 0; i < paramList.Count; i++)
				{
					string p = paramList.GetParameterByIndex(i);

					if (Parameter.Is(p, "/?") || Parameter.Is(p, "/h"))
						Help();
					else if (Parameter.Is(p, "/disclaimer"))
						Disclaimer();
					else if (Parameter.Is(p, "/nologo") || Parameter.Is(p, "/errorlevel")) 
						continue;
					else if (Parameter.Is(p, "dump", i, ref commandValues, ref commandParams)) 
						return (int)Dump(paramList, commandValues, commandParams);
					else if (Parameter.Is(p, "convert", i, ref commandValues, ref commandParams)) 
						return (int)Convert(paramList, commandValues, commandParams);
					else if (Parameter.Is(p, "import", i, ref commandValues, ref commandParams)) 
						return (int)Import(paramList, commandValues, commandParams);
					else
					{
						// A leading slash marks an unknown switch and anything else an unknown
						// command; both return code 2 but print different text, and the
						// two-argument Return adds no second message.
						if (p[0] == '/')
						{
							Console.WriteLine(String.Format("Unknown parameter: {0}", p));
							return (int)Return(paramList, ReturnValue.UnknownArgument);
						}

						Console.WriteLine(String.Format("Unknown command: {0}", p));
						return (int)Return(paramList, ReturnValue.UnknownArgument);
					}
				}
			}
			catch(ConverterException ex)
			{
				return (int)Return(paramList, ReturnValue.ConverterError, ex.Message);
			}
			catch(Exception ex)
			{
				return (int)Return(paramList, ReturnValue.ExceptionOccured, ex.Message);
			}

			// Reached only when no command word appeared, e.g. "/? /nologo" exits with 0.
			return (int)Return(paramList, ReturnValue.Ok); 
		}

		private static string GetVersion()
		{
			String v = "1.2-RC2";
			return v.Trim();
		}

		private static void Help()
		{
            Console.WriteLine("      -- Parameter(s) --");
			Console.WriteLine("/?                  This help");
			Console.WriteLine("/disclaimer         Displays important copyright and user information");
			Console.WriteLine("/nologo             Suppress program information");
			Console.WriteLine("/errorlevel         Displays PDASCMD return value");
            Console.WriteLine("      -- Commands and their parameter(s) --");
			Console.WriteLine("dump <s>            Dumps the contents of <s> to standard output");
			Console.WriteLine("  /o:<t|h>            Output type (Text or HTML)");
			Console.WriteLine("  /m:<1|2|3>          Dump mode");
			Console.WriteLine("  /s:<css>            CSS (path+)filename");
			Console.WriteLine("convert <s> <d>     Converts <s>ource to <d>estination");
			Console.WriteLine("  /m:<1|2|3>          Dump mode");
			Console.WriteLine("  /s:<css>            CSS (path+)filename");
			Console.WriteLine("import <s> <d>     Imports <s>ource directory to <d>estination");
			Console.WriteLine("  /m:<1|2|3>          Dump mode");
			Console.WriteLine("  /a:<text>           Author name");
			Console.WriteLine("  /d:<text>           Description text");
            Console.WriteLine();
		}


		private static void Header()
		{
            Console.WriteLine("PDASCMD - PDAStore Command Version " + GetVersion());
            Console.WriteLine("Copyright (c) 2006-2012 by Jane Sample - www.sample-mobile.example");
            Console.WriteLine("All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("Usage: PDASCMD [parameter(s)] [<command> [command option(s)]]");
            Console.WriteLine();
		}

		private static void Disclaimer()
		{
			Console.WriteLine("This software is provided \"as is\" without warranty of any kind. The");
			Console.WriteLine("author disclaims all warranties, either express or implied, including the");
			Console.WriteLine("warranties of merchantability and fitness for a particular purpose. In no");
			Console.WriteLine("event shall the author be liable for any damages whatsoever including direct,");
			Console.WriteLine("indirect, incidental, consequential, loss of business profits or special");
			Console.WriteLine("damages.");
			Console.WriteLine();
			Console.WriteLine("Even though PDASCMD is shareware you may freely distribute");
			Console.WriteLine("copies of the trial version of PDASCMD as long as you do");
			Console.WriteLine("so in an unmodified form and include all files and documentation");
			Console.WriteLine("that are present in the original archive. You may not charge for");
			Console.WriteLine("the distribution of this application other than a reasonable fee");
			Console.WriteLine("to cover your distribution costs.");
		}

		/// <summary>
		/// Prints a message chosen by returnValue and then defers to the two-argument overload; Ok
		/// and NoArguments print only a blank line and ignore info.
		/// </summary>
		private static ReturnValue Return(ParameterList paramList, ReturnValue returnValue, string info)
		{
			switch(returnValue)
			{
				case ReturnValue.Ok: 
					Console.WriteLine();
					break;
				case ReturnValue.NoArguments:
					Console.WriteLine();
					break;
				case ReturnValue.UnknownArgument:
					Console.WriteLine(String.Format("Unknown argument: {0}", info));
					break;
				case ReturnValue.InvalidArgument:
					Console.WriteLine(String.Format("Invalid argument: {0}", info));
					break;
				case ReturnValue.InvalidArgumentValue:
					Console.WriteLine(String.Format("Invalid argument value: {0}", info));
					break;
				case ReturnValue.InvalidCommandArgumentCount:
					Console.WriteLine(String.Format("Invalid number of command arguments: {0}", info));
					break;
				case ReturnValue.ConverterError:
					Console.WriteLine(String.Format("Converter error: {0}", info));
					break;
				case ReturnValue.ExceptionOccured:
					Console.WriteLine(String.Format("FATAL error: {0}", info));
					break;
				default:
					Console.WriteLine(String.Format("FATAL: Unknown return value: {0} (info: {1})", returnValue, info));
					break;
			}

			return Return(paramList, returnValue);
		}

		/// <summary>
		/// With /errorlevel the numeric code is echoed, e.g. a converter failure prints "Return
		/// value: 10"; the value is returned unchanged either way.
		/// </summary>
		private static ReturnValue Return(ParameterList paramList, ReturnValue returnValue)
		{
			if (paramList.Has("/errorlevel"))
			{
				Console.WriteLine();
				Console.WriteLine(String.Format("Return value: {0}", (int)returnValue));
			} 

			return returnValue;
		}

		/// <summary>
		/// Null or empty means no /o: option was given and yields Unspecified; any letter not
		/// matched here throws NotSupportedException, which Main reports with code 99.
		/// </summary>
		private static ConverterBase.FileType GetOutputMode(string outputMode)
		{
			if (StringUtility.IsNullOrEmpty(outputMode))
				return ConverterBase.FileType.Unspecified;

			if (outputMode == "t") return ConverterBase.FileType.Text;
			if (outputMode == "h") return ConverterBase.FileType.Html;
			if (outputMode == "p") return ConverterBase.FileType.Html;
            throw new NotSupportedException();
		}
		/// <summary>
		/// Reads a command's options into action, starting from mode 3 and the default style sheet.
		/// The convert flag turns off /o: (it then falls to the last branch as an invalid argument)
		/// and the check on /s:; the import flag turns on /a: and /d:. The first bad option returns
		/// immediately and leaves action untouched.
		/// </summary>
		private static ReturnValue GetActionInfo(ParameterList paramList, string[] commandParams, ref ConverterBase.Action action, bool convert, bool import)
		{
			int mode = 3;
			string outputType = null;
			string styleSheet = "pdasstd.css";
            string author = null;
            string description = null;

			for (int i = 0; i < commandParams.Length; i++)
			{
				string s = commandParams[i];

                // For dump, "/o:h" yields HTML output; values other than t or h are rejected here,
                // so GetOutputMode only ever sees null, "t" or "h".
                if (!convert && Parameter.StartsWith(s, "/o:", ref outputType))
                {
                    if (outputType != "t" && outputType != "h")
                        return Return(paramList, ReturnValue.InvalidArgumentValue, outputType);
                }
				else if (Parameter.StartsWith(s, "/m:", ref mode))
				{
					if (mode != 1 &&
						mode != 2 &&
						mode != 3)
						return Return(paramList, ReturnValue.InvalidArgumentValue, mode.ToString());
				}
				else if (Parameter.StartsWith(s, "/s:", ref styleSheet))
				{
                    // For dump this tests the output type seen so far, so "/o:h /s:a.css" passes
                    // while "/s:a.css /o:h" fails: /o: must come first.
                    if (!convert && outputType != "h") 
                        return Return(paramList, ReturnValue.InvalidArgumentValue, "/s only allowed for output type HTML");
				}
				else if (Parameter.StartsWith(s, "/a:", ref author) ||
					Parameter.StartsWith(s, "/d:", ref description))
				{
                    if (!import) 
                        return Return(paramList, ReturnValue.InvalidArgumentValue, "/a and /d only allowed for import");
				}
				else
				{
					// Any argument not claimed by a branch above, including /o: for convert and
					// import, ends parsing with code 3.
					return Return(paramList, ReturnValue.InvalidArgument, s);
				}
			}

			// Fields are written only after every option passed, e.g. dump with "/o:h /m:2" sets
			// Html and mode 2 and keeps the default style sheet.
			action.OutputMode = GetOutputMode(outputType);
			// The check above limits mode to 1, 2 or 3 before this direct cast.
			action.Mode = (ConverterBase.Mode)mode;
            action.StyleSheet = styleSheet;
            action.Author = author;
            action.Description = description;

			return ReturnValue.Ok;
		}

		/// <summary>
		/// Dump takes exactly one positional value, the source; any other count exits with 5 and
		/// prints the count it got.
		/// </summary>
		private static ReturnValue GetDumpInfo(ParameterList paramList, string[] commandValues, string[] commandParams, ref ConverterBase.Action action)
		{
			if (commandValues.Length != 1) 
				return Return(paramList, ReturnValue.InvalidCommandArgumentCount, commandValues.Length.ToString());

			return GetActionInfo(paramList, commandParams, ref action, false, false);
		}

		private static ReturnValue Dump(ParameterList paramList, string[] commandValues, string[] commandParams)
		{
			ConverterBase.Action action = new ConverterBase.Action();

			// A failed check has already printed its message through Return, so the code is passed
			// up unchanged.
			ReturnValue getParameterResult = GetDumpInfo(paramList, commandValues, commandParams, ref action);
			if (getParameterResult != ReturnValue.Ok) 
				return getParameterResult;

			// Dump gets only a line writer; convert and import also pass Console.Write as a second
			// output method.
			Converter converter = new Converter(new ConverterBase.OutputMethod(Console.WriteLine));
			converter.Dump(commandValues[0], action);

			// Success prints nothing extra unless /errorlevel was given.
			return Return(paramList, ReturnValue.Ok);
		}

		/// <summary>
		/// Convert needs exactly two values, source then destination, and passes convert=true, so
		/// /o: is refused and /s: is accepted without an output type.
		/// </summary>
		private static ReturnValue GetConvertInfo(ParameterList paramList, string[] commandValues, string[] commandParams, ref ConverterBase.Action action)
		{
			if (commandValues.Length != 2) 
				return Return(paramList, ReturnValue.InvalidCommandArgumentCount, commandValues.Length.ToString());

			return GetActionInfo(paramList, commandParams, ref action, true, false);
		}

		private static ReturnValue Convert(ParameterList paramList, string[] commandValues, string[] commandParams)
		{
			ConverterBase.Action action = new ConverterBase.Action();
            // GetActionInfo overwrites this with Unspecified anyway, because outputType stays null
            // when /o: is refused.
            action.OutputMode = ConverterBase.FileType.Unspecified;

			ReturnValue getParameterResult = GetConvertInfo(paramList, commandValues, commandParams, ref action);
			if (getParameterResult != ReturnValue.Ok) 
				return getParameterResult;

			Converter converter = new Converter(new ConverterBase.OutputMethod(Console.WriteLine), new ConverterBase.OutputMethod(Console.Write));
			converter.Convert(commandValues[0], commandValues[1], action);

			return Return(paramList, ReturnValue.Ok);
		}


		/// <summary>
		/// Import needs source and destination like convert and also sets import=true, which is the
		/// only way /a: and /d: are accepted.
		/// </summary>
		private static ReturnValue GetImportInfo(ParameterList paramList, string[] commandValues, string[] commandParams, ref ConverterBase.Action action)
		{
			if (commandValues.Length != 2) 
				return Return(paramList, ReturnValue.InvalidCommandArgumentCount, commandValues.Length.ToString());

			return GetActionInfo(paramList, commandParams, ref action, true, true);
		}

		private static ReturnValue Import(ParameterList paramList, string[] commandValues, string[] commandParams)
		{
			ConverterBase.Action action = new ConverterBase.Action();
            action.OutputMode = ConverterBase.FileType.Unspecified;

			ReturnValue getParameterResult = GetImportInfo(paramList, commandValues, commandParams, ref action);
			if (getParameterResult != ReturnValue.Ok) 
				return getParameterResult;

			Converter converter = new Converter(new ConverterBase.OutputMethod(Console.WriteLine), new ConverterBase.OutputMethod(Console.Write));
			// Called with the source as the first value and the destination as the second, in the
			// same order as convert.
			converter.Import(commandValues[0], commandValues[1], action);

			return Return(paramList, ReturnValue.Ok);
		}


	}
	#endregion
}
