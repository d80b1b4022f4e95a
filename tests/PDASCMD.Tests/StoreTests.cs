/*
 * Tests Store's rules with xUnit. Each test gets a fresh instance: a store loaded from a new
 * temporary file, with two categories, "Books" and "Music". The tests check return values (bools
 * and null rows) and rows read from the store's tables. Dispose clears the file's attributes and
 * deletes it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using Xunit;
using Zentevo.PdaStore.Data;

namespace Zentevo.PdaStore.Tests
{
	/// <summary>
	/// The store's rules, on a store file in a temporary folder.
	/// </summary>
	public class StoreTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
		/// file name.
		/// </summary>
		private readonly string _fileName = Path.Combine(Path.GetTempPath(), "pdascmd-" + Guid.NewGuid().ToString("N") + ".pdas");
		private readonly Store _store = new Store("test");
		private readonly DataRow _books;
		private readonly DataRow _music;

		public StoreTests()
		{
			_store.Load(_fileName);
			_store.AddCategory("Books");
			_store.AddCategory("Music");
			// The tests take rows 0 and 1 to be Books and Music, in the order they were added.
			_books = _store.CategoryTable.Rows[0];
			_music = _store.CategoryTable.Rows[1];
		}

		public void Dispose()
		{
			// The read-only attribute must be cleared first, because File.Delete throws on a
			// read-only file, as SaveRefusesReadOnlyFile leaves it.
			File.SetAttributes(_fileName, FileAttributes.Normal);
			File.Delete(_fileName);
		}

		private static string Content(DataRow entry)
		{
			// Content is held as bytes, so it is decoded as UTF-16 (Encoding.Unicode) to compare
			// it as text.
			return Encoding.Unicode.GetString((byte[])entry[Store.Column.Content]);
		}

		[Fact]
		public void SavedRowsLoadBack()
		{
			_store.SetEntryContent(_store.AddEntry("Dune", _music), "Herbert\r\n1965");
			Assert.True(_store.Save());

			Store loaded = new Store("test");
			loaded.Load(_fileName);
			Assert.Equal("Music", loaded.CategoryTable.Rows[1][Store.Column.Name]);
			DataRow entry = loaded.EntryTable.Rows[0];
			Assert.Equal("Dune", entry[Store.Column.Name]);
			Assert.Equal(_music[Store.Column.Id], entry[Store.Column.CategoryId]);
			Assert.Equal("Herbert\r\n1965", Content(entry));
		}

		[Fact]
		public void TakenNamesAreRefused()
		{
			DataRow dune = _store.AddEntry("Dune", _books);
			_store.AddEntry("Emma", _books);

			Assert.False(_store.AddCategory("Books"));
			Assert.Null(_store.AddEntry("Dune", _books));
			// An entry name only has to be unique within its category.
			Assert.NotNull(_store.AddEntry("Dune", _music));
			Assert.False(_store.RenameCategory(_music, "Books"));
			Assert.False(_store.RenameEntry(dune, _books, "Emma"));
			Assert.True(_store.RenameEntry(dune, _books, "Ulysses"));
		}

		[Fact]
		public void MoveEntryKeepsContentUnlessTheNameIsTaken()
		{
			DataRow dune = _store.AddEntry("Dune", _books);
			_store.SetEntryContent(dune, "Herbert");
			DataRow emma = _store.AddEntry("Emma", _books);
			_store.AddEntry("Emma", _music);

			Assert.True(_store.MoveEntry(dune, _books, _music));
			DataRow moved = _store.EntryTable.Select("Name='Dune'")[0];
			Assert.Equal(_music[Store.Column.Id], moved[Store.Column.CategoryId]);
			Assert.Equal("Herbert", Content(moved));

			// Music already has an Emma, so the move fails and the row keeps the Books category
			// id.
			Assert.False(_store.MoveEntry(emma, _books, _music));
			Assert.Equal(_books[Store.Column.Id], emma[Store.Column.CategoryId]);
		}

		[Fact]
		public void DeleteCategoryRefusesOneWithEntries()
		{
			_store.AddEntry("Dune", _books);

			Assert.False(_store.DeleteCategory(_books));
			Assert.True(_store.DeleteCategory(_music));
			Assert.Equal(1, _store.CategoryTable.Rows.Count);
		}

		[Fact]
		public void EmptyContentIsStoredAsSpace()
		{
			DataRow dune = _store.AddEntry("Dune", _books);
			_store.SetEntryContent(dune, string.Empty);

			Assert.Equal(" ", Content(dune));
		}

		[Fact]
		public void SearchFindsTitleAndContent()
		{
			_store.SetEntryContent(_store.AddEntry("Dune", _books), "Herbert");
			_store.SetEntryContent(_store.AddEntry("Emma", _music), "Austen");

			// Lowercase "dune" still matches "Dune" when the first flag is set. "Herbert" lies
			// only in the content and is found only when the third flag is set.
			Assert.Single(_store.Search(null, "dune", true, true, false));
			Assert.Empty(_store.Search(null, "dune", false, true, false));
			Assert.Empty(_store.Search(null, "Herbert", false, true, false));
			Assert.Single(_store.Search(null, "Herbert", false, false, true));
			// A category limits the search. "e" also occurs in Dune's content, yet only Emma in
			// Music is returned.
			ArrayList found = _store.Search(_music, "e", true, true, true);
			Assert.Single(found);
			Assert.Equal("Emma", ((DataRow)found[0])[Store.Column.Name]);
		}

		[Fact]
		public void SaveRefusesReadOnlyFile()
		{
			File.SetAttributes(_fileName, FileAttributes.ReadOnly);

			Assert.False(_store.Save());
		}
	}
}
