// Working replacement of the maker's utility library (Zentevo.Text), which can't be had here:
// written from its callers in src/Program.cs and src/ConverterBase.cs.

namespace Zentevo.Text
{
	/// <summary>
	/// String helpers.
	/// </summary>
	public static class StringUtility
	{
		/// <summary>
		/// True when s is null or "".
		/// </summary>
		public static bool IsNullOrEmpty(string s)
		{
			return string.IsNullOrEmpty(s);
		}
	}
}
