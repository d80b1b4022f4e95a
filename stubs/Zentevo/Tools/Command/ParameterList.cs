// Working replacement of the maker's utility library (Zentevo.Tools), which can't be had here:
// written from its callers in src/Program.cs and src/Command/Program.cs, with only the members
// they call.
using System;

namespace Zentevo.Tools.Command
{
	/// <summary>
	/// The program's command-line arguments, in the order they were given.
	/// </summary>
	public class ParameterList
	{
		private readonly string[] _list;

		/// <summary>
		/// Keeps the arguments and hands them to Parameter, whose command test collects the
		/// arguments that follow a command.
		/// </summary>
		public ParameterList(string[] args)
		{
			_list = args;
			Parameter.Arguments = args;
		}

		/// <summary>
		/// Number of arguments.
		/// </summary>
		public int Count
		{
			get
			{
				return _list.Length;
			}
		}

		/// <summary>
		/// The arguments.
		/// </summary>
		public string[] List
		{
			get
			{
				return _list;
			}
		}

		/// <summary>
		/// Returns the argument at the given position.
		/// </summary>
		public string GetParameterByIndex(int index)
		{
			return _list[index];
		}

		/// <summary>
		/// True when any argument is the given switch or command.
		/// </summary>
		public bool Has(string name)
		{
			return Array.Exists(_list, delegate(string param) { return Parameter.Is(param, name); });
		}
	}
}
