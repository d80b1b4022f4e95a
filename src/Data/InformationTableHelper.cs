/*
 * Keeps store metadata in a key/value DataTable and mirrors it in four cached strings. Init must
 * run after the table has been filled. It seeds four rows into an empty table, copies them into
 * the fields through Load, rejects any version other than "1.0" or the current format, then
 * migrates "1.0" stores. The Author and Description setters mark the owning Store dirty. Save
 * writes only those two back to their rows, so Version and VersionCreated change in the table only
 * during Init.
 */
using System;
using System.Data;

namespace Zentevo.PdaStore.Data
{
	/// <summary>
	/// Takes care of the Information table.
	/// </summary>
	/// <remarks>
	/// 	Version History:
	///		0x0100: 
	///			- First version
	///		0x0101: 
	///			- Fixed misspelling of AUHTOR field. Must contain AUTHOR field now
	/// </remarks>
	public class InformationTableHelper
	{	
		private const string InfoVersionKey = "VERSION";
		private const string InfoVersionCreatedKey = "VERSIONCREATED";
		private const string InfoAuthorKey = "AUTHOR";
		private const string InfoDescriptionKey = "DESCRIPTION";
		
		private readonly Store _store;
		private readonly DataTable _table;
		private readonly string _columnKey;
		private readonly string _columnValue;
		
		private string _version;
		private string _versionCreated;
		private string _author;
		private string _description;

		public InformationTableHelper( Store store, DataTable table, string columnKey, string columnValue )
		{
			_store		= store;
			_table		= table;
			_columnKey	= columnKey;
			_columnValue= columnValue;
		}

		/// <summary>
		/// The store version (format version).
		/// </summary>
		public string Version
		{
			get
			{
				return _version;
			}
		}	

		/// <summary>
		/// The version of the application which created
		/// this store.
		/// </summary>
		public string VersionCreated
		{
			get
			{
				return _versionCreated;
			}
		}

		/// <summary>
		/// The author of the store.
		/// </summary>
		public string Author
		{
			get
			{												
				return _author;
			}
			set
			{				
				// Assigning an equal string leaves the store clean, so only a real change sets
				// Dirty.
				if( _author != value )
				{
					_author = value;
					_store.Dirty = true;
				}
			}
		}

		/// <summary>
		/// The description of the store.
		/// </summary>
		public string Description
		{
			get
			{												
				return _description;
			}
			set
			{				
				if( _description != value )
				{
					_description = value;
					_store.Dirty = true;
				}
			}
		}

		public void Init( string applicationInformation )
		{
			// A key with no matching row leaves its field untouched, so these resets make a
			// missing key read as an empty string.
			_version		= string.Empty;
			_versionCreated	= string.Empty;
			_author			= string.Empty;
			_description	= string.Empty;

			// Init
			if( _table.Rows.Count == 0 )
			{
				// A new table is stamped with the current format version, so it passes the version
				// check below.
				AddRow( InformationTableHelper.InfoVersionKey, Store.CurrentStoreFormatVersion );
				AddRow( InformationTableHelper.InfoVersionCreatedKey, applicationInformation );
				AddRow( InformationTableHelper.InfoAuthorKey, string.Empty );
				AddRow( InformationTableHelper.InfoDescriptionKey, string.Empty );
			}

			// Load
			Load();

			// Check version
			if( Version != "1.0" && Version != Store.CurrentStoreFormatVersion )
				throw new StoreException( "Store has an invalid format!" );

			// Check for version 0x0100 misspelling bug
			FixVersion0x0100Bug();
		}		

		public void Save()
		{
			// Only rows that already exist are updated; a missing key is silently skipped.
			SetValue( InformationTableHelper.InfoAuthorKey, ref _author );
			SetValue( InformationTableHelper.InfoDescriptionKey, ref _description );
		}

		// -----------------------------------------------------------

		protected void Load()
		{					
			GetValue( InformationTableHelper.InfoVersionKey, ref _version );
			GetValue( InformationTableHelper.InfoVersionCreatedKey, ref _versionCreated );
			GetValue( InformationTableHelper.InfoAuthorKey, ref _author );
			GetValue( InformationTableHelper.InfoDescriptionKey, ref _description );
		}

		private void AddRow( string theKey, string theValue )
		{
			DataRow row = _table.NewRow();
			row[_columnKey]		= theKey;
			row[_columnValue]	= theValue;
			_table.Rows.Add( row );
		}

		/// <summary>
		/// Scans every row and takes the first one whose key matches, so a duplicate key after it
		/// is ignored.
		/// </summary>
		private void GetValue( string theKeyCmp, ref string theValue )
		{
			foreach( DataRow row in _table.Rows )
			{
				if( (string)row[_columnKey] == theKeyCmp )
				{
					theValue = (string)row[_columnValue];
					break;
				}
			}
		}

		private void SetValue( string theKeyCmp, ref string theValue )
		{
			foreach( DataRow row in _table.Rows )
			{
				if( (string)row[_columnKey] == theKeyCmp )
				{
					row[_columnValue] = theValue;
					break;
				}
			}
		}

		/// <summary>
		/// Applies only to "1.0" stores. If an "AUHTOR" row exists, its value moves to an AUTHOR
		/// row and the version becomes "1.01". A "1.0" store without that row keeps version "1.0".
		/// </summary>
		private void FixVersion0x0100Bug()
		{
			// Check
			if( Version != "1.0" )
				return;
					
			// Remove AUHTOR field
			foreach( DataRow row in _table.Rows )
			{
				if( (string)row[_columnKey] == "AUHTOR" )
				{
					string oldAuthor = (string)row[_columnValue];

					// Removing a row changes the collection being enumerated, so the loop must
					// stop at the break below.
					_table.Rows.Remove( row );
					AddRow( InformationTableHelper.InfoAuthorKey, oldAuthor );
					GetValue( InformationTableHelper.InfoAuthorKey, ref _author );
					// The field is set first because SetValue writes the field's current value
					// into the VERSION row.
					_version = "1.01";
					SetValue( InformationTableHelper.InfoVersionKey, ref _version );
					
					_store.Dirty = true;

					break;
				}
			}
		}
	}
}
