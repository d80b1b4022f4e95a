using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections;

namespace Zentevo.PdaStore.Data
{		
	/// <summary>
	/// A PdaStore database.
	/// </summary>
	public class Store
	{	
		#region Constants

		#region Database Structure

		public class Table
		{
			public const string Information = "Information";
			public const string Category = "Category";
			public const string Entry = "Entry";		
		}

		public class Column
		{
			public const string Id = "ID";
			public const string CategoryId = "CategoryID";
			public const string Name = "Name";
			public const string Content = "Content";
			public const string Key = "Key";
			public const string Value = "Value";
		}

		#endregion

		/// <summary>
		/// Compared as a string with the VERSION row value; "1.01" stands for 0x0101 in the
		/// helper's version history.
		/// </summary>
		public static string CurrentStoreFormatVersion
		{
			get 
			{
				return "1.01";
			}			
		}

		#endregion

		#region Variables

		private readonly string						_applicationInformation;
		private readonly InformationTableHelper	_informationTableHelper;

		private DataSet						_dataSet;

		private string						_filename;
		private bool						_loaded;
		private bool						_dirty;

		private DataTable					_informationTable;
		private DataTable					_categoryTable;
		private DataTable					_entryTable;	
            
		#endregion

		#region Public

        /// <summary>
        /// Builds the empty schema at once so the helper can hold the information table before any
        /// Load.
        /// </summary>
        public Store( string applicationInformation )
		{
			_applicationInformation = applicationInformation;
			_loaded					= false;
			_dirty					= false;

			CreateDataSet();
			
			_informationTableHelper	= new InformationTableHelper( this,  InformationTable, Column.Key, Column.Value );
		}

		/// <summary>
		/// Filename of the store.
		/// </summary>
		public string Filename
		{
			get 
			{
				return _filename;
			}			
		}

		/// <summary>
		/// True if the store has been loaded, otherwise false.
		/// </summary>
		public bool Loaded
		{
			get 
			{
				return _loaded;
			}			
		}		

		/// <summary>
		/// True if the store has been modified, otherwise false.
		/// </summary>
		public bool Dirty
		{
			get 
			{
				return _dirty;
			}			
			set
			{
				_dirty = value;
			}
		}

		/// <summary>
		/// The data set.
		/// </summary>
		public DataSet DataSet
		{
			get 
			{
				return _dataSet;
			}			
		}

		/// <summary>
		/// The information table.
		/// </summary>
		public DataTable InformationTable
		{
			get 
			{
				return _informationTable;
			}			
		}

		/// <summary>
		/// The information table helper.
		/// </summary>
		public InformationTableHelper InformationTableHelper
		{
			get 
			{
				return _informationTableHelper;
			}			
		}

		/// <summary>
		/// The category table.
		/// </summary>
		public DataTable CategoryTable
		{
			get 
			{
				return _categoryTable;
			}			
		}

		/// <summary>
		/// The entry table.
		/// </summary>
		public DataTable EntryTable
		{
			get 
			{
				return _entryTable;
			}			
		}

		/// <summary>
		/// Excapes the string so it can be used in a query.
		/// </summary>
		public static string ExcapeForQuery( string s )
		{
			// Doubles single quotes so names can sit inside quoted DataTable.Select filters, e.g.
			// O'Neil becomes O''Neil.
			return s.Replace( "'", "''" );
		}

		/// <summary>
		/// Excapes the string so it can be embedded in a XmlText node.
		/// </summary>
		public static string ExcapeForXmlText( string s )
		{
			// Returns its input unchanged; the XML writer of the DataSet does the text escaping.
			return s; 
		}

		/// <summary>
		/// Loads a store from the specified file.
		/// </summary>
		public void Load( string filename )
		{
			_filename = filename;

			// Clear dataset
			InformationTable.Rows.Clear();
			// Entries are cleared before categories because of the CategoryEntries relation
			// between them.
			EntryTable.Rows.Clear();
			CategoryTable.Rows.Clear();

			// Read store (create new file if it does not exist)
			if( !File.Exists( _filename ) )
				DataSet.WriteXml( _filename );
			
			// A missing file is first written from the empty schema, so ReadXml always has a file
			// to read.
			DataSet.ReadXml( _filename );
			_loaded = true;
			// Cleared before Init, because the header upgrade in Init can set Dirty again.
			_dirty	= false;

			// Init information table
            _informationTableHelper.Init( _applicationInformation );
		}

		/// <summary>
		/// Saves the store. Returns false if the store could not be saved;
		/// otherwise, returns true. The store could not be saved if the
		/// underlying store file is read-only.
		/// </summary>
		public bool Save()
		{
			// Check access rights
			FileInfo fi = new FileInfo( _filename );
			// A read-only file returns false instead of throwing; nothing is written and Dirty
			// stays set.
			if( ( fi.Attributes & FileAttributes.ReadOnly ) != 0 )
				return false;

			// Save information table
			_informationTableHelper.Save();

			// Write File
			DataSet.WriteXml( _filename );

			// Not dirty anymore
			_dirty = false;

			// Saved
			return true;
		}


		// -- Entry & Category --------------------------------------

		/// <summary>
		/// Retrieves the entry with the specified it.
		/// </summary>
		public DataRow GetEntryById( int id )
		{
			// Why doesn't DataTable have a 'GetDataRowById()'?!
			DataRow[] entries = _entryTable.Select( string.Format( "{0}={1}", Column.Id, id ) );
			// Null both when there is no match and when the id is not unique.
			return (entries.Length == 1) ? entries[0] : null;
		}

		/// <summary>
		/// Retrieves the category with the specified it.
		/// </summary>
		public DataRow GetCategoryById( int id )
		{	
			// Why doesn't DataTable have a 'GetDataRowById()'?!			
			DataRow[] categories = _categoryTable.Select( string.Format( "{0}={1}", Column.Id, id ) );
			// Null both when there is no match and when the id is not unique.
			return (categories.Length == 1) ? categories[0] : null;
		}

		/// <summary>
		/// Adds an entry with the specified name and category. 
		/// </summary>
		public DataRow AddEntry( string name, DataRow category )
		{
			// Check
			string filter = string.Format( "{0}='{1}' AND {2}='{3}'", Column.Name, Store.ExcapeForQuery(name), Column.CategoryId, category[Column.Id] );
			// Names are unique per category; a duplicate returns null, not an exception.
			DataRow[] entries = _entryTable.Select( filter );
			if( entries.Length > 0 )
				return null;
            
			// Add entry
			DataRow entry = _entryTable.NewRow();
			entry[Column.Name]		= Store.ExcapeForXmlText( name );
			entry[Column.CategoryId]= category[Column.Id];
			// New content is one space, never empty, mirroring SetEntryContent.
			entry[Column.Content]	= Encoding.Unicode.GetBytes( " " );				
			_entryTable.Rows.Add( entry );

			_dirty = true;
			return entry;
		}

		/// <summary>
		/// Renames the specified entry.
		/// </summary>
		public bool RenameEntry( DataRow entry, DataRow category, string newName )
		{						
			// Check
			if( entry == null )
				return false;
            
			// Check name
			string filter = string.Format( "{0}='{1}' AND {2}='{3}'", Column.Name, Store.ExcapeForQuery(newName), Column.CategoryId, category[Column.Id] );
			// Uniqueness is checked in the given category, not necessarily the one the entry
			// belongs to; renaming to its current name fails too.
			DataRow[] entries = _entryTable.Select( filter );
			if( entries.Length > 0 )
				return false;
			
			// Rename
			entry[Column.Name] = Store.ExcapeForXmlText( newName );
            
			_dirty = true;
			return true;
		}

		/// <summary>
		/// Moves an entry to another category without loosing content.
		/// </summary>
		public bool MoveEntry( DataRow entryToMove, DataRow sourceCategory, DataRow destinationCategory )
		{						
			// Check
			if( ( entryToMove == null ) || ( sourceCategory == null ) || ( destinationCategory == null ) )
				return false;

			// Add new entry
			DataRow newEntry = AddEntry( (string)entryToMove[Column.Name], destinationCategory );
			// Fails when the destination already has an entry of the same name; the source is then
			// left untouched.
			if( newEntry != null )
			{
				// Move content				
				byte[] content = (byte[])entryToMove[Column.Content];
				string s = Encoding.Unicode.GetString( content, 0, content.Length );
				// Content is copied before the delete, because the old row is no longer readable
				// afterwards.
				SetEntryContent( newEntry, s );
								
				// Delete the old entry
				DeleteEntry( entryToMove );
				
				// Done
				_dirty = true;
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Deletes an entry.
		/// </summary>
		public void DeleteEntry( DataRow entry )
		{				
			if( entry == null ) return;
			
			EntryTable.Rows.Remove( entry );
			_dirty = true;
		}

		/// <summary>
		/// Sets the content of the specified entry.
		/// </summary>		
		public bool SetEntryContent( DataRow entry, string textContent )
		{						
			// Check
			if( entry == null )
				return false;

			Encoding utf16 = Encoding.Unicode;
			// Content is stored as UTF-16 bytes; an empty string is saved as one space so the
			// field never has zero length.
			entry[Column.Content] = utf16.GetBytes( (textContent != string.Empty) ? textContent : " " );
			_dirty = true;
			return true;
		}
        
		/// <summary>
		/// Adds a category with the specified name.
		/// </summary>
		public bool AddCategory( string name )
		{			
			// Check
			string filter = string.Format( "{0}='{1}'", Column.Name, Store.ExcapeForQuery(name) );
			// Category names are unique across the whole store.
			DataRow[] categories = _categoryTable.Select( filter );
			if( categories.Length > 0 )
				return false;

			// Add category
			DataRow category = _categoryTable.NewRow();
			category[Column.Name] = Store.ExcapeForXmlText( name );			
			_categoryTable.Rows.Add( category );
			
			_dirty = true;
			return true;
		}

		/// <summary>
		/// Renames the specified category.
		/// </summary>
		public bool RenameCategory( DataRow category, string newName )
		{			
			// Check
			if( category == null ) 
				return false;

			// Check name
			string filter = string.Format( "{0}='{1}'", Column.Name, Store.ExcapeForQuery(newName) );
			// Renaming a category to its own current name also fails this check.
			DataRow[] categories = _categoryTable.Select( filter );
			if( categories.Length > 0 ) 
				return false;

			// Rename
			category[Column.Name] = Store.ExcapeForXmlText( newName );

			// Done
			_dirty = true;
			return true;
		}

		/// <summary>
		/// Deletes the specified category, but only if it is empty.
		/// </summary>
		public bool DeleteCategory( DataRow category )
		{						
			// Check
			if( category == null ) 
				return false;

			// Check entries
			string filter = string.Format( "{0}='{1}'", Column.CategoryId, category[Column.Id] );
			// Only empty categories may be removed, which keeps every entry's CategoryID pointing
			// at a category.
			DataRow[] entries = _entryTable.Select( filter );
			if( entries.Length > 0 )
				return false;

			// Delete category
			CategoryTable.Rows.Remove( category );

			// Done
			_dirty = true;
			return true;
		}

		/// <summary>
		/// Searches for text in the store.
		/// </summary>
		public ArrayList Search( DataRow category, string text, bool ignoreCase, bool searchTitle, bool searchContent )
		{			
			// We only want to search in the category if one is specified
			string filter = ( category != null ) ? string.Format( "{0}='{1}'", Column.CategoryId, category[Column.Id] ) : string.Empty;
			
			// Create result set
			ArrayList entries = new ArrayList();
			Encoding utf16 = Encoding.Unicode;

			// Search
			foreach( DataRow entry in EntryTable.Select( filter ) )
			{												
				// Title matches short-circuit the content decode below.
				bool found = false;

				// Search entry title
				if( searchTitle ) 
				{
					string entryname = (string)entry[Column.Name];	
					if( Store.Contains( entryname, text, ignoreCase ) )
						found = true;
				}
					
				// Search entry content
				if( searchContent && !found ) 
				{					
					byte[] content = (byte[])entry[Column.Content];
					// Content bytes are decoded as UTF-16, matching how SetEntryContent stored
					// them.
					string s = utf16.GetString( content, 0, content.Length );
					if( Store.Contains( s, text, ignoreCase ) )
						found = true;
				}
										
				// Add if we found something
				if( found )
					entries.Add( entry );				
			}
			
			// Done
			return entries;
		}
		
		#endregion

		#region Private

		private static bool Contains( string text, string search, bool ignoreCase )
		{
			if( !ignoreCase )
				return (text.IndexOf( search ) >= 0);
			else
			{
				// Case-insensitive match by upper-casing both sides with the current culture.
				string s1 = text.ToUpper();
				string s2 = search.ToUpper();
				return (s1.IndexOf( s2 ) >= 0);
			}
		}


		/// <summary>
		/// Builds the schema before any file is read, so ReadXml maps into these typed columns.
		/// </summary>
		private void CreateDataSet()
		{				
			// Create dataset
			_dataSet = new DataSet( "PdaStore" );

			// Create tables
			DataColumn informationTable_primarykey = new DataColumn( Column.Id, typeof(int) );
			// Each table has an auto-increment unique ID, assigned when NewRow creates the row.
			informationTable_primarykey.Unique = true;
			informationTable_primarykey.AutoIncrement = true;

			_informationTable = _dataSet.Tables.Add( Table.Information );
			_informationTable.Columns.Add( informationTable_primarykey );
			_informationTable.Columns.Add( Column.Key, typeof(string) );
			_informationTable.Columns.Add( Column.Value, typeof(string) );

			DataColumn categorytable_primarykey = new DataColumn( Column.Id, typeof(int) );
			categorytable_primarykey.Unique = true;
			categorytable_primarykey.AutoIncrement = true;

			_categoryTable = _dataSet.Tables.Add( Table.Category );
			_categoryTable.Columns.Add( categorytable_primarykey );
			_categoryTable.Columns.Add( Column.Name, typeof(string) );

			DataColumn entrytable_primarykey = new DataColumn( Column.Id, typeof(int) );
			entrytable_primarykey.Unique = true;
			entrytable_primarykey.AutoIncrement = true;

			_entryTable = _dataSet.Tables.Add( Table.Entry );
			_entryTable.Columns.Add( entrytable_primarykey );
			_entryTable.Columns.Add( Column.CategoryId, typeof(int) );
			_entryTable.Columns.Add( Column.Name, typeof(string) );
			_entryTable.Columns.Add( Column.Content, typeof(byte[]) );

			// Create relationship between tables
			DataColumn parentColumn	= _dataSet.Tables[Table.Category].Columns[Column.Id];
			DataColumn childColumn	= _dataSet.Tables[Table.Entry].Columns[Column.CategoryId];
			// Links Category.ID to Entry.CategoryID; with the default constraint an entry must
			// refer to an existing category.
			DataRelation categoryEntriesRelation = new DataRelation( "CategoryEntries", parentColumn, childColumn );
			_dataSet.Relations.Add( categoryEntriesRelation );
		}

		#endregion
	}
}
