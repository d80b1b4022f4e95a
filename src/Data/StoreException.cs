using System;

namespace Zentevo.PdaStore.Data
{	
	/// <summary>
	/// An exception thrown by the application.
	/// </summary>
	public class StoreException : ApplicationException
	{
		/// <summary>
		/// Carries only a message; used for format errors found while loading a store.
		/// </summary>
		public StoreException( string message )
			: base( message )
		{		
		}
	}
}
