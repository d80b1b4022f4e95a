namespace Zentevo.PdaStore.Commons
{
	/// <summary>
	/// Information about the application.
	/// </summary>
	public class ApplicationInfo
	{
		/// <summary>
		/// Placeholder tokens in braces are returned as they stand; this getter does no
		/// substitution.
		/// </summary>
		public static string NameAndVersion
		{
			get
			{
				return "PDAStore Command {VM}.{vm}{VS}";
			}
		}
	}
}
