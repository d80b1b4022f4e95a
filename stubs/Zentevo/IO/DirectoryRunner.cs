// Working replacement of the maker's utility library (Zentevo.IO), which can't be had here:
// written from its caller, ConverterBase.EnumerateDirectory.
using System;
using System.IO;

namespace Zentevo.IO
{
	/// <summary>
	/// Called with the path of each file found.
	/// </summary>
	public delegate void FileNameCallback(string fileName);

	/// <summary>
	/// Walks a folder and hands each file that matches the pattern to the callback, folder by
	/// folder: first the folder's own files, then, when recursive, each subfolder in turn.
	/// </summary>
	public class DirectoryRunner
	{
		private readonly string _directory;
		private readonly string _searchPattern;
		private readonly FileNameCallback _callback;
		private readonly bool _recursive;
		private readonly bool _sorted;

		/// <summary>
		/// sorted gives files and subfolders in name order.
		/// </summary>
		public DirectoryRunner(string directory, string searchPattern, FileNameCallback callback, bool recursive, bool sorted)
		{
			_directory = directory;
			_searchPattern = searchPattern;
			_callback = callback;
			_recursive = recursive;
			_sorted = sorted;
		}

		/// <summary>
		/// Calls the callback for every file of the tree.
		/// </summary>
		public void RunFiles()
		{
			RunFiles(_directory);
		}

		private void RunFiles(string directory)
		{
			foreach (string fileName in GetNames(Directory.GetFiles(directory, _searchPattern)))
				_callback(fileName);

			if (!_recursive)
				return;

			foreach (string subDirectory in GetNames(Directory.GetDirectories(directory)))
				RunFiles(subDirectory);
		}

		private string[] GetNames(string[] names)
		{
			if (_sorted)
				Array.Sort(names, StringComparer.OrdinalIgnoreCase);
			return names;
		}
	}
}
