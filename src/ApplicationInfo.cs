namespace Zentevo.PdaStore
{
	/// <summary>
	/// Informations / data about the application.
	/// </summary>
	public class ApplicationInfo
	{
		/// <summary>
		/// Returns the full application name including name and version.
		/// </summary>
		public static string NameAndVersion
		{
			// Fixed name and version text, kept in step with the version Program reports.
			get { return "PDAStore Command 1.1 SP1"; }
		}
	}
}
