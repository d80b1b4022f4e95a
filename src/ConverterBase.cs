/*
 * Provides the shared parts of the converters: three enumerators that read a text file, a PdaStore
 * file or a folder tree and report what they find to a HandleItem callback. It also has helpers
 * for file types, token conversion and HTML fragments. Each enumerator sends Head first and, if
 * reading completes, Tail last. In between, properties, categories (the first marked
 * CategoryFirst) and entries arrive in source order. Category and entry calls carry the category
 * id; the other calls pass -1. The folder enumerator keeps its progress in instance fields because
 * its per-file callback receives only a file name.
 */
using System;
using System.IO;
using System.Text;
using System.Web;

namespace Zentevo.PdaStore
{
  public abstract class ConverterBase
  {
    /// <summary>
    /// Options for one run. OutputMode picks the dump format and must stay Unspecified for convert
    /// and import. StyleSheet feeds the HTML link, and Author and Description are read only by the
    /// folder import.
    /// </summary>
    public struct Action
    {
      public ConverterBase.FileType OutputMode;
      public ConverterBase.Mode Mode;
      public string StyleSheet;
      public string Author;
      public string Description;
    }
    /// <summary>
    /// Unspecified stands for an unrecognised extension; Directory occurs only as an import source.
    /// </summary>
    public enum FileType
    {
      Unspecified = -1,
      Text,
      Html,
      PdaStore,
      Directory
    }
    /// <summary>
    /// The values are ordered so that writers can test the level with &gt; and &gt;=.
    /// </summary>
    public enum Mode
    {
      CategoryOnly = 1,
      CategoryAndItemName,
      All
    }
    public delegate void OutputMethod(string text);
    /// <summary>
    /// The item is the file or folder name for Head, a {name, value} array for Property and Entry,
    /// the category name for categories, and null for Tail.
    /// </summary>
    protected delegate void HandleItem(
      ConverterBase.ItemType type, 
      ConverterBase.Action action, 
      int id, 
      object item);
    /// <summary>
    /// CategoryFirst marks the first category, so writers can add separators between categories
    /// only.
    /// </summary>
    protected enum ItemType
    {
      Property,
      Head,
      Category,
      CategoryFirst,
      Entry,
      Tail
    }
    private readonly OutputMethod _consoleWriteLine;
    private readonly OutputMethod _consoleWrite;
    /// <summary>
    /// Static, so one value is shared by every instance; it is passed to Store constructors and
    /// written into the HTML generator meta tag.
    /// </summary>
    private static string _generator;
    /// <summary>
    /// These fields carry EnumerateDirectory's callback, action and current category into
    /// ImportFileNameCallBack, which receives only a file name.
    /// </summary>
    private HandleItem _handleItemMethodForDirectoryRunner;
    private Action _actionForDirectoryRunner;
    /// <summary>
    /// Starts as CategoryFirst and becomes Category after the first folder; each EnumerateDirectory
    /// starts it again.
    /// </summary>
    private ItemType _importItemType;
    /// <summary>
    /// Starts empty with id -1, so the first folder seen becomes category 0.
    /// </summary>
    private string _categoryNameForDirectoryRunner;
    private int _categoryIdForDirectoryRunner;
    /// <summary>
    /// No progress writer is given here, so ConsoleWrite calls, such as the progress dots, print
    /// nothing.
    /// </summary>
    protected ConverterBase(OutputMethod consoleWriteLine) : this(consoleWriteLine, null)
    {
    }
    protected ConverterBase(OutputMethod consoleWriteLine, OutputMethod consoleWrite) {
      this._consoleWriteLine = consoleWriteLine;
      this._consoleWrite = consoleWrite;
      this._importItemType = ConverterBase.ItemType.CategoryFirst;
    }
    public static string Generator {
      get {
        return ConverterBase._generator;
      }
      set {
        ConverterBase._generator=value;
      }
    }
    /// <summary>
    /// The extension is compared in upper case, so "Notes.Txt" gives Text and "x.pdas" gives
    /// PdaStore; a name without an extension gives Unspecified.
    /// </summary>
    protected static FileType GetFileType(string filename) {
      string extension=System.IO.Path.GetExtension(filename);
      if (extension != null) {
        extension=extension.ToUpper();
      }
      if (extension==".PDAS") {
        return FileType.PdaStore;
      }
      if (extension==".HTM" || extension==".HTML") {
        return FileType.Html;
      }
      if (extension==".TXT" || extension==".DAT") {
        return FileType.Text;
      }
      return FileType.Unspecified;
    }
    protected static FileType GetFileType(Action action) {
      return action.OutputMode;
    }
    /// <summary>
    /// Directory and Unspecified have no display name and throw.
    /// </summary>
    protected static string GetFileTypeDisplayName(FileType fileType) {
      switch (fileType) {
        case FileType.Html:        
          return "HTML";
        case FileType.PdaStore:
          return "PDAStore";
        case FileType.Text:
          return "Text";
      }
      throw new ConverterException(string.Format("Invalid file type: {0}", fileType));
    }
    /// <summary>
    /// Each type has markers for a line break and a tab at matching indexes, and every source
    /// marker is replaced by the destination marker at the same index. E.g. Text to HTML turns
    /// "a{n}b" into "a&lt;br&gt;b", and PdaStore to Text turns "\r\n" into "{n}". Folder input uses
    /// the PdaStore markers; an HTML source or a Directory destination throws.
    /// </summary>
    protected static string ApplyTokens(string text, FileType sourceFileType, FileType destinationFileType) {
      System.Collections.ArrayList sourceTokens = new System.Collections.ArrayList();
      System.Collections.ArrayList destinationTokens = new System.Collections.ArrayList();
      if (sourceFileType == FileType.Text) {
        sourceTokens.Add("{n}");
        sourceTokens.Add("{t}");
      } else {
        if (sourceFileType == FileType.PdaStore) {
          sourceTokens.Add("\r\n");
          sourceTokens.Add("\t");
        } else {
          if (sourceFileType != FileType.Directory) {
            throw new ConverterException(string.Format("Unsupported source type: {0}", sourceFileType));
          }
          sourceTokens.Add("\r\n");
          sourceTokens.Add("\t");
        }
      }
      if (destinationFileType == FileType.Text) {
        destinationTokens.Add("{n}");
        destinationTokens.Add("{t}");
      } else {
        if (destinationFileType == FileType.PdaStore) {
          destinationTokens.Add("\r\n");
          destinationTokens.Add("\t");
        } else {
          if (destinationFileType != FileType.Html) {
            throw new ConverterException(string.Format("Unsupported destination type: {0}", destinationFileType));
          }
          destinationTokens.Add("<br>");
          destinationTokens.Add("\t");
        }
      }
      if (sourceTokens.Count != destinationTokens.Count) {
        throw new ConverterException(string.Format("Internal error. Number of tokes for 'from' to 'to' are not equal: {0}, {1}", sourceTokens.Count, destinationTokens.Count));
      }
      for (int i = 0; i < sourceTokens.Count; i++) {
        text=text.Replace((string)sourceTokens[i], (string)destinationTokens[i]);
      }
      return text;
    }
    protected static string GetDocType() {
      return "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\">";
    }
    protected static string GetStyleSheetFileName(string styleSheet) {
      if (styleSheet.IndexOf('\\') != -1 || styleSheet.IndexOf('/') != -1) {
        return styleSheet;
      }
      System.Reflection.Assembly executingAssembly=System.Reflection.Assembly.GetExecutingAssembly();
      string directoryUrl="file:///" + System.IO.Path.GetDirectoryName(executingAssembly.Location);
      return System.IO.Path.Combine(directoryUrl + "/CSS", styleSheet).Replace('\\', '/');
    }
    protected static string GetHtmlHead(string filename, Action action) {
      // The title, stylesheet path and generator are HTML-encoded. The lines are joined by CRLF
      // with a tab indent, and the caller's WriteLine ends the last one.
      return string.Format("\t<title>{0}</title>\r\n\t<link rel=\"stylesheet\" type=\"text/css\" href=\"{1}\">\r\n\t<meta name=\"GENERATOR\" content=\"{2}\">\r\n\t<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">", HttpUtility.HtmlEncode(filename), HttpUtility.HtmlEncode(ConverterBase.GetStyleSheetFileName(action.StyleSheet)), HttpUtility.HtmlEncode(ConverterBase._generator));
    }
    protected static string GetHtmlMetaTag(string propertyName, string propertyValue) {
      string format="\t<meta name=\"{0}\" content=\"{1}\">";
      // The property name loses its '@' and is lower-cased, so "@Author" becomes name="author".
      return string.Format(format, HttpUtility.HtmlEncode(propertyName.TrimStart('@').ToLower()), HttpUtility.HtmlEncode(propertyValue));
    }
    protected void EnumerateTextFile(string fileName, Action action, HandleItem handleItemMethod) {
      StreamReader streamReader=new StreamReader(fileName, Encoding.Default);
      string line;
      try {
        bool firstCategory=true;
        // Starts at -1, so the first Category line gets id 0; entries before any category carry
        // -1.
        int id=-1;
        // Holds the last EntryName until its EntryContent arrives and is reset afterwards, so
        // content without a preceding name gets an empty name.
        string name=string.Empty;
        handleItemMethod(ConverterBase.ItemType.Head, action, -1, fileName);
        ConsoleWrite(".");
        while ((line=streamReader.ReadLine())!=null) {
          // IsDataLine trims the line in place and skips blank lines and lines starting with '#',
          // which covers the separators and "#eof" that WriteAsText emits.
          if (ConverterBase.IsDataLine(ref line)) {
            // Each Is* test replaces the line with its value only when the key matches. A line
            // that starts with the key but lacks '=' throws from GetValue.
            if (ConverterBase.IsCategory(ref line)) {
              ConsoleWrite(".");
              id++;
              if (!firstCategory) {
                handleItemMethod(ConverterBase.ItemType.Category, action, id, line);
              }
              else {
                handleItemMethod(ConverterBase.ItemType.CategoryFirst, action, id, line);
                firstCategory=false;
              }
            }
            else {
              if (ConverterBase.IsEntryName(ref line)) {
                name=line;
              }
              else {
                if (ConverterBase.IsEntryContent(ref line)) {
                  // Empty content becomes one space.
                  line=(Zentevo.Text.StringUtility.IsNullOrEmpty(line) ? " " : line);
                  string[] item=new string[]{name, line};
                  handleItemMethod(ConverterBase.ItemType.Entry, action, id, item);
                  name=string.Empty;
                }
                else {
                  if (ConverterBase.IsAuthorFileProperty(ref line)) {
                    string[] item=new string[]{"@Author", line.Trim()};
                    handleItemMethod(ConverterBase.ItemType.Property, action, -1, item);
                  }
                  else {
                    if (ConverterBase.IsDescriptionFileProperty(ref line)) {
                      string[] item=new string[]{"@Description", line.Trim()};
                      handleItemMethod(ConverterBase.ItemType.Property, action, -1, item);
                    }
                    else {
                      // Any other data line stops the read with ConstraintException; Tail is then
                      // never sent, but the reader is still disposed.
                      throw new System.Data.ConstraintException(string.Format("Unknown entry type: {0}", line));
                    }
                  }
                }
              }
            }
          }
        }
        handleItemMethod(ConverterBase.ItemType.Tail, action, -1, null);
        ConsoleWriteLine(string.Empty);
      } finally {
        streamReader.Dispose();
      }
    }
    protected void ConsoleWriteLine(string text) {
      if (this._consoleWriteLine!=null) {
        this._consoleWriteLine(text);
      }
    }
    protected void ConsoleWrite(string text) {
      if (this._consoleWrite!=null) {
        this._consoleWrite(text);
      }
    }
    protected void EnumeratePdaStoreFile(string fileName, Action action, HandleItem handleItemMethod) {
      Zentevo.PdaStore.Data.Store store=new Zentevo.PdaStore.Data.Store(ConverterBase._generator);
      store.Load(fileName);
      handleItemMethod(ConverterBase.ItemType.Head, action, -1, fileName);
      ConsoleWrite(".");
      bool firstCategory=true;
      if (!Zentevo.Text.StringUtility.IsNullOrEmpty(store.InformationTableHelper.Author)) {
        string[] item=new string[]{"@Author", store.InformationTableHelper.Author};
        handleItemMethod(ConverterBase.ItemType.Property, action, -1, item);
        ConsoleWrite(".");
      }
      if (!Zentevo.Text.StringUtility.IsNullOrEmpty(store.InformationTableHelper.Description)) {
        string[] item=new string[]{"@Description", store.InformationTableHelper.Description};
        handleItemMethod(ConverterBase.ItemType.Property, action, -1, item);
        ConsoleWrite(".");
      }
      // Categories are sorted by name, not by ID.
      System.Data.DataRow[] categories=store.CategoryTable.Select(string.Empty, "Name ASC");
      for (int i=0; i<categories.Length; i++) {
        System.Data.DataRow category=categories[i];
        ConsoleWrite(".");
        int categoryId=(int)category["ID"];
        string categoryName=category["Name"].ToString();
        if (!firstCategory) {
          handleItemMethod(ConverterBase.ItemType.Category, action, categoryId, categoryName);
        }
        else {
          handleItemMethod(ConverterBase.ItemType.CategoryFirst, action, categoryId, categoryName);
          firstCategory=false;
        }
        // All entries are selected and sorted by name for each category, then filtered by
        // CategoryID. Entries whose CategoryID matches no category are never reported.
        System.Data.DataRow[] entries=store.EntryTable.Select(string.Empty, "Name ASC");
        for (int j=0; j<entries.Length; j++) {
          System.Data.DataRow entry=entries[j];
          if ((int)entry["CategoryID"] == categoryId) {
            byte[] content=(byte[])entry["Content"];
            // Content is decoded as UTF-16, the encoding WriteAsPdaStore stores it in.
            string[] item=new string[]{entry["Name"].ToString(), Encoding.Unicode.GetString(content, 0, content.Length)};
            handleItemMethod(ConverterBase.ItemType.Entry, action, categoryId, item);
          }
        }
      }
      handleItemMethod(ConverterBase.ItemType.Tail, action, -1, null);
      ConsoleWriteLine(string.Empty);
    }
    protected void EnumerateDirectory(string sourceDirectory, Action action, HandleItem handleItemMethod) {
      handleItemMethod(ConverterBase.ItemType.Head, action, -1, sourceDirectory);
      ConsoleWrite(".");
      // Author and Description come from the action because a folder has no properties of its own.
      if (!Zentevo.Text.StringUtility.IsNullOrEmpty(action.Author)) {
        handleItemMethod(ConverterBase.ItemType.Property, action, -1, new string[]{"@Author", action.Author});
      }
      if (!Zentevo.Text.StringUtility.IsNullOrEmpty(action.Description)) {
        handleItemMethod(ConverterBase.ItemType.Property, action, -1, new string[]{"@Description", action.Description});
      }
      this._handleItemMethodForDirectoryRunner=handleItemMethod;
      this._actionForDirectoryRunner=action;
      this._categoryNameForDirectoryRunner=string.Empty;
      this._categoryIdForDirectoryRunner=-1;
      // Reset on each run, so a second import on one instance starts again with CategoryFirst.
      this._importItemType=ConverterBase.ItemType.CategoryFirst;
      // ImportFileNameCallBack receives file names from the DirectoryRunner and sends the category
      // and entry items.
      Zentevo.IO.DirectoryRunner directoryRunner=new Zentevo.IO.DirectoryRunner(sourceDirectory, "*.*", new Zentevo.IO.FileNameCallback(this.ImportFileNameCallBack), true, true);
      directoryRunner.RunFiles();
      handleItemMethod(ConverterBase.ItemType.Tail, action, -1, null);
      ConsoleWriteLine(string.Empty);
    }
    /// <summary>
    /// Only the last extension is removed: "a.b.txt" gives "a.b".
    /// </summary>
    private static string GetFileNameWithoutExtension(System.IO.FileInfo fileInfo) {
      if (Zentevo.Text.StringUtility.IsNullOrEmpty(fileInfo.Extension)) {
        return fileInfo.Name;
      }
      return fileInfo.Name.Substring(0, fileInfo.Name.Length - fileInfo.Extension.Length);
    }
    private static string GetSubDirectoryName(string fullFileName) {
      char[] separator=new char[]{'\\', System.IO.Path.DirectorySeparatorChar};
      string[] parts=fullFileName.Split(separator);
      // Takes the name of the file's parent folder. This needs a path with at least one folder,
      // separated by backslashes or by the system's separator: "C:\\a\\Books\\x.txt" and
      // "a/Books/x.txt" both give "Books".
      return parts[parts.Length-2];
    }
    /// <summary>
    /// The line is trimmed, must start with the name, and may have spaces around '='. E.g. "
    /// EntryName =  Foo" gives "Foo", an unrelated line gives null, and "EntryName Foo" throws.
    /// </summary>
    private static string GetValue(string line, string name) {
      string originalLine=line;
      line=line.Trim();
      if (!line.StartsWith(name)) {
        return null;
      }
      line=line.Substring(name.Length);
      line=line.TrimStart();
      if (line.Length > 0 && line[0] == '=') {
        line=line.Substring(1);
        line=line.TrimStart();
        return line;
      }
      throw new ConverterException(string.Format("Invalid syntax; {0}", originalLine));
    }
    private static bool IsDataLine(ref string line) {
      line=line.Trim();
      if (line.Length==0) {
        return false;
      }
      if (line[0] == '#') {
        return false;
      }
      return true;
    }
    private static bool IsEntry(ref string line, string entryName) {
      string value=ConverterBase.GetValue(line, entryName);
      if (value==null) {
        return false;
      }
      line=value;
      return true;
    }
    private static bool IsCategory(ref string line) {
      return ConverterBase.IsEntry(ref line, "Category");
    }
    private static bool IsEntryName(ref string line) {
      return ConverterBase.IsEntry(ref line, "EntryName");
    }
    private static bool IsEntryContent(ref string line) {
      return ConverterBase.IsEntry(ref line, "EntryContent");
    }
    private static bool IsAuthorFileProperty(ref string line) {
      return ConverterBase.IsEntry(ref line, "@Author");
    }
    private static bool IsDescriptionFileProperty(ref string line) {
      return ConverterBase.IsEntry(ref line, "@Description");
    }
    /// <summary>
    /// A category is sent whenever a file's parent folder name differs from the previous file's.
    /// Files therefore group only while the runner delivers one folder's files together, and
    /// consecutive folders with the same name share one category.
    /// </summary>
    private void ImportFileNameCallBack(string fileName) {
      this.ConsoleWrite(".");
      System.IO.FileInfo fileInfo=new System.IO.FileInfo(fileName);
      string fileNameWithoutExtension=ConverterBase.GetFileNameWithoutExtension(fileInfo);
      string subDirectoryName=ConverterBase.GetSubDirectoryName(fileName);
      if (this._categoryNameForDirectoryRunner!=subDirectoryName) {
        this._categoryNameForDirectoryRunner=subDirectoryName;
        this._categoryIdForDirectoryRunner++;
        this._handleItemMethodForDirectoryRunner(this._importItemType, this._actionForDirectoryRunner, this._categoryIdForDirectoryRunner, this._categoryNameForDirectoryRunner);
        this._importItemType=ConverterBase.ItemType.Category;
      }
      // The extension is upper-cased without its dot: "Dune.pdf" gives "PDF", and a file without
      // an extension gives an empty string.
      string extension=fileInfo.Extension.ToUpper().Replace(".", string.Empty);
      string entryName=fileNameWithoutExtension;
      // A file other than .txt becomes an entry named after the file; e.g. "Dune.pdf" gives "Dune"
      // with content "Status: PDF\r\nRating: ?".
      string entryContent=string.Format("Status: {0}\r\nRating: ?", extension);
      if (extension=="TXT") {
        StreamReader streamReader=new StreamReader(fileName, Encoding.Default);
        try {
          entryContent=streamReader.ReadToEnd();
        } finally {
          streamReader.Dispose();
        }
        // A .txt file's whole text becomes the content, and its name goes in parentheses:
        // "notes.txt" gives "(notes)".
        entryName="(" + fileNameWithoutExtension + ")";
      }
      string[] item=new string[]{entryName, entryContent};
      this._handleItemMethodForDirectoryRunner(ConverterBase.ItemType.Entry, this._actionForDirectoryRunner, this._categoryIdForDirectoryRunner, item);
    }
  }
}
