// Working replacement of the maker's utility library (Zentevo.Tools), which can't be had here:
// written from its callers in src/Program.cs and src/Command/Program.cs, with only the members
// they call.
using System;
using System.Collections.Generic;

namespace Zentevo.Tools.Command
{
	/// <summary>
	/// Tests one command-line argument against a switch, a command or an option prefix.
	/// </summary>
	public static class Parameter
	{
		/// <summary>
		/// The argument list of the last ParameterList made; the command test reads the
		/// arguments after the command from it.
		/// </summary>
		internal static string[] Arguments = new string[0];

		/// <summary>
		/// True when param is the given switch or command; DOS-style, so case is ignored.
		/// </summary>
		public static bool Is(string param, string name)
		{
			return string.Equals(param, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when param is the given command. Every argument after position index then goes
		/// into commandParams when it starts with '/', else into commandValues; otherwise both are
		/// left as they are.
		/// </summary>
		public static bool Is(string param, string command, int index, ref string[] commandValues, ref string[] commandParams)
		{
			if (!Is(param, command))
				return false;

			List<string> values = new List<string>();
			List<string> options = new List<string>();
			for (int i = index + 1; i < Arguments.Length; i++)
			{
				if (Arguments[i].StartsWith("/"))
					options.Add(Arguments[i]);
				else
					values.Add(Arguments[i]);
			}

			commandValues = values.ToArray();
			commandParams = options.ToArray();
			return true;
		}

		/// <summary>
		/// True when param starts with prefix (e.g. "/m:"); value then becomes the rest, otherwise
		/// it keeps what it had.
		/// </summary>
		public static bool StartsWith(string param, string prefix, ref string value)
		{
			if (!param.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return false;

			value = param.Substring(prefix.Length);
			return true;
		}

		/// <summary>
		/// As the string form, with the rest read as a number.
		/// </summary>
		public static bool StartsWith(string param, string prefix, ref int value)
		{
			string text = null;
			if (!StartsWith(param, prefix, ref text))
				return false;

			value = int.Parse(text);
			return true;
		}
	}
}
