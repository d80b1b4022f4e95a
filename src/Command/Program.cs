/*
 * Parses a console tool's command line and runs one of two commands: dump one source, or convert a
 * source to a destination. Main walks the arguments in order, and the first dump or convert
 * command hands its values and options to Dump or Convert. Those methods validate them through
 * GetDumpInfo or GetConvertInfo and GetActionInfo into a ConverterBase.Action, then build a
 * Converter wired to the console. Every exit passes through Return, which prints a message and, if
 * /errorlevel was given, the numeric code. Main returns that number as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Zentevo.Tools.Command;

namespace Zentevo.PdaStore.Command
{
	class Program
	{
		/// <summary>
		/// Returns formatted version number
		/// </summary>
		private static string GetVersion()
		//=======================================================================
		{
			// Version shown in the header and written into ConverterBase.Generator; Trim
			// tolerates padding in the literal.
			string version = "1.1 SP1";
			return version.Trim();
		}

		/// <summary>
		/// Displays the common arguments
		/// </summary>
		private static void Help()
		//=======================================================================
		{
			// Main also accepts /h as a synonym for /?, although it is not listed here.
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
			Console.WriteLine();
		}

		/// <summary>
		/// Displays a header called when the program is started
		/// </summary>
		private static void Header()
		//=======================================================================
		{
			// Shown on every run unless /nologo appears anywhere in the arguments, before any
			// argument is processed.
			Console.WriteLine("PDASCMD - PDAStore Command Version " + Program.GetVersion());
			Console.WriteLine("Copyright (c) 2006-2009 by Sample Author - www.sample-author.example");
			Console.WriteLine("All rights reserved.");
			Console.WriteLine();
			Console.WriteLine("Usage: PDASCMD [parameter(s)] [<command> [command option(s)]]");
			Console.WriteLine();
		}

		/// <summary>
		/// Shows Disclaimer (Legal informations)
		/// </summary>
		private static void Disclaimer()
		//=======================================================================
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
		/// program exit codes
		/// </summary>
		enum ReturnValue
		{
			/// <summary>
			/// Values after NoArguments count up implicitly: UnknownArgument is 2, InvalidArgument
			/// 3, InvalidArgumentValue 4 and InvalidCommandArgumentCount 5. ConverterError and
			/// ExceptionOccured are pinned to 10 and 99.
			/// </summary>
			OK = 0,
			NoArguments = 1,
			UnknownArgument,
			InvalidArgument,
			InvalidArgumentValue,
			InvalidCommandArgumentCount,

			ConverterError = 10,
			ExceptionOccured = 99
		};

		/// <summary>
		/// Program return
		/// </summary>
		private static ReturnValue Return(ParameterList paramList, ReturnValue returnValue, string info)
		//=======================================================================
		{
			// error output
			switch (returnValue)
			{
				// OK and NoArguments print only a blank line; every other code prints its label
				// with info.
				case ReturnValue.OK: Console.WriteLine(); break;
				case ReturnValue.NoArguments: Console.WriteLine(); break;
				case ReturnValue.UnknownArgument: Console.WriteLine("Unknown argument: {0}", info); break;
				case ReturnValue.InvalidArgument: Console.WriteLine("Invalid argument: {0}", info); break;
				case ReturnValue.InvalidArgumentValue: Console.WriteLine("Invalid argument value: {0}", info); break;
				case ReturnValue.InvalidCommandArgumentCount: Console.WriteLine("Invalid number of command arguments: {0}", info); break;
				case ReturnValue.ConverterError: Console.WriteLine("Converter error: {0}", info); break;
				case ReturnValue.ExceptionOccured: Console.WriteLine("FATAL error: {0}", info); break;
				default: Console.WriteLine("FATAL: Unknown return value: {0} (info: {1})", returnValue, info); break;
			}

			// Delegates to the overload without info, so the /errorlevel line always comes after
			// the message.
			return Program.Return(paramList, returnValue);
		}
		
		/// <summary>
		/// Program return
		/// </summary>
		private static ReturnValue Return(ParameterList paramList, ReturnValue returnValue)
		//=======================================================================
		{
			// /errorlevel
			if (paramList.Has("/errorlevel"))
			{
				// The code is printed as its number, e.g. 4 for InvalidArgumentValue, matching
				// what Main returns to the shell.
				Console.WriteLine();
				Console.WriteLine("Return value: {0}", (int)returnValue);
			}
			
			return returnValue;
		}

		/// <summary>
		/// Returns OutpuMode for specified string
		/// </summary>
		private static PdaStore.ConverterBase.FileType GetOutputMode(string outputMode)
		//=======================================================================
		{
			// A null or empty mode means no /o was given. This is the normal case for convert,
			// which ends up with Unspecified. Any letter other than t, h or p throws
			// NotSupportedException.
			if (outputMode == null || outputMode == string.Empty)
				return Zentevo.PdaStore.ConverterBase.FileType.Unspecified;
			else if (outputMode == "t")
				return Zentevo.PdaStore.ConverterBase.FileType.Text;
			else if (outputMode == "h")
				return Zentevo.PdaStore.ConverterBase.FileType.Html;
			else if (outputMode == "p")
				return Zentevo.PdaStore.ConverterBase.FileType.Html; // HtmlPocket
			else
				throw new NotSupportedException();
		}

		/// <summary>
		/// Returns command paramaters for 'dump' and 'convert' command
		/// </summary>
		private static ReturnValue GetActionInfo(ParameterList paramList, string[] commandParams, ref ConverterBase.Action action, bool convert)
		//=======================================================================
		{
			// Defaults apply when an option is missing: "dump x" yields mode 3, no output type and
			// stylesheet pdasstd.css.
			int modeInt = 3; // default mode
			string outputMode = null;
			string styleSheet = "pdasstd.css";

			for (int paramIndex = 0; paramIndex < commandParams.Length; paramIndex++)
			{
				string param = commandParams[paramIndex];

				// /o is recognised only for dump. For convert it falls through to the final else
				// and is reported as InvalidArgument.
				if (!convert && Parameter.StartsWith(param, "/o:", ref outputMode))
				{
					if (outputMode != "t" && outputMode != "h")
						return Return(paramList, ReturnValue.InvalidArgumentValue, outputMode.ToString());
				}
				else if (Parameter.StartsWith(param, "/m:", ref modeInt))
				{
					// If /m: gives a value outside 1 to 3, validation stops at once with that
					// value as info.
					if (modeInt != 1 && modeInt != 2 && modeInt != 3)
						return Return(paramList, ReturnValue.InvalidArgumentValue, modeInt.ToString());
				}
				else if (Parameter.StartsWith(param, "/s:", ref styleSheet))
				{
					// The check reads outputMode as parsed so far, so order matters for dump.
					// "/o:h /s:x.css" passes, while "/s:x.css /o:h" is rejected because outputMode
					// is still null. For convert, /s is always accepted.
					if (!convert && outputMode != "h")
						return Return(paramList, ReturnValue.InvalidArgumentValue, "/s only allowed for output type HTML");
				}
				else
					return Return(paramList, ReturnValue.InvalidArgument, param);
			}

			// action is written only after every option has passed. An early return leaves the
			// caller's action unchanged.
			action.OutputMode = Program.GetOutputMode(outputMode);
			action.Mode = (ConverterBase.Mode)modeInt;
			action.StyleSheet = styleSheet;

			return ReturnValue.OK;
		}

		/// <summary>
		/// Returns dump info
		/// </summary>
		private static ReturnValue GetDumpInfo(ParameterList paramList,
			string[] commandValues, string[] commandParams, ref ConverterBase.Action action)
		//=======================================================================
		{
			// dump needs exactly one value, the source. Two values give
			// InvalidCommandArgumentCount with info "2".
			if (commandValues.Length != 1)
				return Program.Return(paramList, ReturnValue.InvalidCommandArgumentCount, commandValues.Length.ToString());
			else
				return GetActionInfo(paramList, commandParams, ref action, false);
		}

		/// <summary>
		/// Dumps pda data
		/// </summary>
		private static ReturnValue Dump(ParameterList paramList, string[] commandValues, string[] commandParams)
		//=======================================================================
		{
			PdaStore.ConverterBase.Action action = new ConverterBase.Action();
			
			{
				// The inner block scopes returnValue to the validation step. Any non-OK code was
				// already reported by Return, so it is passed straight back.
				ReturnValue returnValue = Program.GetDumpInfo(paramList, commandValues, commandParams, ref action);
				if (returnValue != ReturnValue.OK)
					return returnValue;
			}

			// dump supplies one console writer; convert supplies two (WriteLine and Write).
			Converter converter = new Converter(new ConverterBase.OutputMethod(Console.WriteLine));
			// commandValues[0] exists because GetDumpInfo required exactly one value.
			converter.Dump(commandValues[0], action);
			
			return Return(paramList, ReturnValue.OK);
		}

		/// <summary>
		/// Returns convert info
		/// </summary>
		private static ReturnValue GetConvertInfo(ParameterList paramList,
			string[] commandValues, string[] commandParams, ref ConverterBase.Action action)
		//=======================================================================
		{
			// convert needs exactly two values, source then destination.
			if (commandValues.Length != 2)
				return Program.Return(paramList, ReturnValue.InvalidCommandArgumentCount, commandValues.Length.ToString());
			else
				return GetActionInfo(paramList, commandParams, ref action, true);
		}

		/// <summary>
		/// Converts existing pda data
		/// </summary>
		/// <param name="commandParams">Parameters for convert</param>
		/// <returns>Program return value</returns>
		private static ReturnValue Convert(ParameterList paramList, string[] commandValues, string[] commandParams)
		//=======================================================================
		{
			PdaStore.ConverterBase.Action action = new ConverterBase.Action();
			// GetActionInfo overwrites this on success. Since /o is refused for convert, the
			// result is again Unspecified.
			action.OutputMode = ConverterBase.FileType.Unspecified; //don't care
			
			{
				ReturnValue returnValue = Program.GetConvertInfo(paramList, commandValues, commandParams, ref action);
				if (returnValue != ReturnValue.OK)
					return returnValue;
			}

			Converter converter = new Converter(
				new ConverterBase.OutputMethod(Console.WriteLine),
				new ConverterBase.OutputMethod(Console.Write));

			// Both indexes are valid because GetConvertInfo required exactly two values.
			converter.Convert(commandValues[0], commandValues[1], action);

			return Return(paramList, ReturnValue.OK);
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		//=======================================================================
		{
			// Set before any Converter is created, so the converters run with this generator text
			// already in place.
			Zentevo.PdaStore.ConverterBase.Generator = "PDAStore Command " + Program.GetVersion();
			
			ParameterList paramList = new ParameterList(args);
			
			if (!paramList.Has("/nologo"))
				Header();
			
			{
				string[] commandValues = null, commandParams = null;
				// With no arguments, help is printed and the exit code is 1.
				if (paramList.Count == 0)
				{
					// no parameters
					Help();
					return (int)Program.Return(paramList, ReturnValue.NoArguments);
				}
				
				try
				{
					// Arguments run left to right. /? and /disclaimer print and continue, but the
					// first dump or convert returns at once, so the loop never goes past it.
					for (int paramIndex = 0; paramIndex < paramList.Count; paramIndex++)
					{
						string param = paramList.List[paramIndex];
						
						if (Parameter.Is(param, "/?") || Parameter.Is(param, "/h"))
							Help();
						else if (Parameter.Is(param, "/disclaimer"))
							Disclaimer();
						else if (Parameter.Is(param, "/nologo") || Parameter.Is(param, "/errorlevel"))
						{
							// read later
						}
						// commands
						else if (Parameter.Is(param, "dump", paramIndex, ref commandValues, ref commandParams))
							return (int)Program.Dump(paramList, commandValues, commandParams);
						else if (Parameter.Is(param, "convert", paramIndex, ref commandValues, ref commandParams))
							return (int)Program.Convert(paramList, commandValues, commandParams);
						// unknown parameter or command
						else
						{
							// The first character distinguishes a switch from a command word. Both
							// cases exit with UnknownArgument (2). An empty argument would throw
							// here and end up as ExceptionOccured.
							if (param[0] == '/')
							{
								Console.WriteLine("Unknown parameter: {0}", param);
								return (int)Program.Return(paramList, ReturnValue.UnknownArgument);
							}
							else
							{
								Console.WriteLine("Unknown command: {0}", param);
								return (int)Program.Return(paramList, ReturnValue.UnknownArgument);
							}
						}
					}
				}
				catch (ConverterException converterException)
				{
					// The specific ConverterException is caught first and mapped to 10. Anything
					// else, including NotSupportedException from GetOutputMode, falls to the
					// general handler and becomes 99.
					return (int)Program.Return(paramList, ReturnValue.ConverterError, converterException.Message);
				}
				catch (Exception exception)
				{
					return (int)Program.Return(paramList, ReturnValue.ExceptionOccured, exception.Message);
				}
			}

			// no error
			return (int)Program.Return(paramList, ReturnValue.OK);
		}
		
	}
}
