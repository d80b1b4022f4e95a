/*
 * Runs the dump, convert and import commands. Each command picks a source enumerator from
 * ConverterBase and a writer callback for the destination format. The enumerator then pushes a
 * Head, properties, categories, entries and a Tail through that callback. The writers share
 * instance state: the chosen file types feed ApplyTokens, and _streamWriter or _store holds the
 * open output from Head until Tail. A null _streamWriter sends WriteLine to the console. Each
 * command resets this state before it enumerates, so calls on one instance must not overlap.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Data;
using Zentevo.PdaStore.Data;

namespace Zentevo.PdaStore
{
  public class Converter : ConverterBase
  {
    /// <summary>
    /// True only during Dump. The writers' Head step then opens no file, _streamWriter stays null
    /// and all output goes to the console.
    /// </summary>
    private bool _dump;
    /// <summary>
    /// Every writer passes both file types to ApplyTokens, so they must be set before enumeration
    /// starts.
    /// </summary>
    private FileType _sourceFileType=FileType.Unspecified;
    private FileType _destinationFileType=FileType.Unspecified;
    /// <summary>
    /// Cleared at each HTML Head, so a second HTML output on one instance gets its own closing head
    /// and opening body tags.
    /// </summary>
    private bool _htmlHeadClosedAndBodyOpened;
    /// <summary>
    /// Cleared at each text Head, so it does not carry over into later runs on the same instance.
    /// </summary>
    private bool _textPropertiesUsed;
    /// <summary>
    /// The text and HTML writers open this path at Head; the PdaStore writer writes its XML here at
    /// Tail.
    /// </summary>
    private string _destinationFileName;
    /// <summary>
    /// Open from Head to Tail of a text or HTML run; null means WriteLine prints to the console
    /// instead.
    /// </summary>
    private StreamWriter _streamWriter;
    /// <summary>
    /// Built at Head by WriteAsPdaStore and filled by later items; Tail writes it out and sets it
    /// back to null.
    /// </summary>
    private Store _store;
    public Converter(OutputMethod consoleWriteLine) : base(consoleWriteLine) {
    }
    public Converter(OutputMethod consoleWriteLine, OutputMethod consoleWrite) :  base(consoleWriteLine, consoleWrite) {
    }
    /// <summary>
    /// Checks run before any state changes: a missing file, then an output mode other than Text or
    /// HTML, each throw ConverterException.
    /// </summary>
    public void Dump(string fileName, Action action) {
      HandleItem handleItemMethod;
      if (!File.Exists(fileName)) {
        throw new ConverterException(string.Format("File '{0}' not found.", fileName));
      }

      if (action.OutputMode==FileType.Text) {
        handleItemMethod=new HandleItem(WriteAsText);
      } else {
        if (action.OutputMode==FileType.Html) {
          handleItemMethod=new HandleItem(WriteAsHtml);
        } else {
          throw new ConverterException(string.Format("Output mode '{0}' not supported by dump command.", action.OutputMode));
        }
      }

      _dump=true;
      // Clearing these drops any writer left from an earlier run, so a dump always prints to the
      // console.
      _streamWriter=null;
      _store=null;
      _sourceFileType=GetFileType(fileName);
      // For a dump the destination type comes from the action's output mode, not from a filename.
      _destinationFileType=GetFileType(action);
      // GetFileTypeDisplayName throws for Unspecified, so a source with an unrecognised extension
      // fails here with "Invalid file type" before the source dispatch below.
      ConsoleWriteLine(string.Format("Dumping '{0}' file as '{1}' file ...",
        GetFileTypeDisplayName(_sourceFileType), GetFileTypeDisplayName(_destinationFileType)));
      if (GetFileType(fileName)==FileType.Text) {
        EnumerateTextFile(fileName, action, handleItemMethod);
      } else {
        if (GetFileType(fileName)==FileType.PdaStore) {
          EnumeratePdaStoreFile(fileName, action, handleItemMethod);
        } else {
          throw new ConverterException("Not supported source file format.");
        }
      }
      ConsoleWriteLine("OK");
    }

    /// <summary>
    /// Refuses an existing destination and any explicit output mode, because the destination
    /// extension decides the format; e.g. converting "list.txt" to "list.htm" picks WriteAsHtml.
    /// </summary>
    public void Convert(string sourceFile, string destinationFile, Action action) {
      if (!File.Exists(sourceFile)) {
        throw new ConverterException(string.Format("Source file '{0}' not found.",sourceFile));
      }
      if (File.Exists(destinationFile)) {
        throw new ConverterException(string.Format("Destination file '{0}' must not exist.",destinationFile));
      }
      if (action.OutputMode!=FileType.Unspecified) {
        throw new ConverterException(string.Format("Output mode must be '{0}' for convert command because output mode is determined by destination filename.",FileType.Unspecified));
      }

      _dump=false;
      _destinationFileName=destinationFile;
      _sourceFileType=GetFileType(sourceFile);
      _destinationFileType=GetFileType(destinationFile);
      // Written without a newline so the enumerator's progress dots follow on this line; the
      // enumerator ends the line before OK is printed.
      ConsoleWrite(string.Format("Convert from '{0}' to '{1}' ", GetFileTypeDisplayName(_sourceFileType), GetFileTypeDisplayName(_destinationFileType)));

      HandleItem handleItemMethod;
      if (_destinationFileType==FileType.Text) {
        handleItemMethod=new HandleItem(WriteAsText);
      } else {
        if (_destinationFileType==FileType.PdaStore) {
          handleItemMethod=new HandleItem(WriteAsPdaStore);
        } else {
          if (_destinationFileType==FileType.Html) {
            handleItemMethod=new HandleItem(WriteAsHtml);
          } else {
            throw new ConverterException("Not supported destination file format.");
          }
        }
      }
      try {
        if (_sourceFileType==FileType.Text) {
          EnumerateTextFile(sourceFile, action, handleItemMethod);
        } else {
          if (_sourceFileType==FileType.PdaStore) {
            EnumeratePdaStoreFile(sourceFile, action, handleItemMethod);
          } else {
            throw new ConverterException("Not supported source file format.");
          }
        }
      } finally {
        // Tail closes the writer; this closes it, with what was written, when enumeration throws.
        if (_streamWriter!=null) {
          _streamWriter.Close();
          _streamWriter=null;
        }
      }
      ConsoleWriteLine("OK");
    }

    /// <summary>
    /// Same checks and writer choice as Convert, but the source is a folder tree whose folders
    /// become categories and whose files become entries. The source type is fixed to Directory, so
    /// ApplyTokens treats file text like PdaStore text.
    /// </summary>
    public void Import(string sourceDirectory, string destinationFile, Action action) {
      if (!Directory.Exists(sourceDirectory)) {
        throw new ConverterException(string.Format("Source directory '{0}' not found.", sourceDirectory));
      }

      if (File.Exists(destinationFile)) {
        throw new ConverterException(string.Format("Destination file '{0}' must not exist.",destinationFile));
      }
      if (action.OutputMode!=FileType.Unspecified) {
        throw new ConverterException(string.Format("Output mode must be '{0}' for convert command because output mode is determined by destination filename.",FileType.Unspecified));
      }

      _dump=false;
      _destinationFileName=destinationFile;
      _sourceFileType=FileType.Directory;
      _destinationFileType=GetFileType(destinationFile);
      ConsoleWrite(string.Format("Import from directory '{0}' to '{1}' ", sourceDirectory, GetFileTypeDisplayName(_destinationFileType)));

      HandleItem handleItemMethod;
      if (_destinationFileType==FileType.Text) {
        handleItemMethod=new HandleItem(WriteAsText);
      } else {
        if (_destinationFileType==FileType.PdaStore) {
          handleItemMethod=new HandleItem(WriteAsPdaStore);
        } else {
          if (_destinationFileType==FileType.Html) {
            handleItemMethod=new HandleItem(WriteAsHtml);
          } else {
            throw new ConverterException("Not supported destination file format.");
          }
        }
      }
      try {
        if (_sourceFileType==FileType.Directory) {
          EnumerateDirectory(sourceDirectory, action, handleItemMethod);
        } else {
          throw new ConverterException("Import only supports source directory.");
        }
      } finally {
        // Tail closes the writer; this closes it, with what was written, when enumeration throws.
        if (_streamWriter!=null) {
          _streamWriter.Close();
          _streamWriter=null;
        }
      }
      ConsoleWriteLine("OK");
    }

    /// <summary>
    /// With no open writer, as in a dump, lines go straight to the console.
    /// </summary>
    private void WriteLine(string text) {
      if(_streamWriter!=null) {
        _streamWriter.WriteLine(text);
      } else {
        System.Console.WriteLine(text);
      }
    }
    
    private void WriteLine() {
      WriteLine(string.Empty);
    }
    
    /// <summary>
    /// Only HTML output can leave out entry names or contents, so any mode other than All is
    /// rejected for text and PdaStore. Since Head is checked first, this throws before a text file
    /// is opened.
    /// </summary>
    private void CheckAction(Action action) {
      if (action.Mode!=Mode.All && _destinationFileType!=FileType.Html) {
        throw new ConverterException("/m only supported for HTML output.");
      }
    }

    /// <summary>
    /// Writes the line-based format that EnumerateTextFile reads back: key=value lines, comment
    /// lines starting with '#' and blank separators.
    /// </summary>
    private void WriteAsText(ItemType type, Action action, int id, object item) {
      CheckAction(action);
      if (type==ItemType.Head) {
        if (!_dump) {
          // Encoding.Default matches the encoding EnumerateTextFile reads with, so text files
          // round-trip.
          _streamWriter=new StreamWriter(_destinationFileName, false, Encoding.Default);
        }
        _textPropertiesUsed=false;
        WriteLine("# " + item);
        WriteLine();
      } else {
        if (type==ItemType.Property) {
          string[] property=(string[])item;
          // Text output turns line breaks and tabs into {n} and {t}, so each value stays on one
          // line; e.g. PdaStore content "a\r\n\tb" becomes "a{n}{t}b".
          string value=ApplyTokens(property[1], _sourceFileType, _destinationFileType);
          // The separator before the author line is a '#' comment, which IsDataLine skips when the
          // file is read back.
          if (property[0]=="@Author") {
            WriteLine("# ----------------------------------------------------------------------------");
          }
          WriteLine(string.Format("{0}={1}", property[0], value));
          _textPropertiesUsed=true;
        } else {
          if (type==ItemType.CategoryFirst || type==ItemType.Category) {
            // Adds a blank line between the property block and the first category only when a
            // property was written.
            if (type==ItemType.CategoryFirst && _textPropertiesUsed) {
              WriteLine();
            }
            WriteLine("# ----------------------------------------------------------------------------");
            WriteLine("Category=" + item);
            WriteLine();
          } else {
            if (type==ItemType.Entry) {
              string[] entry=(string[])item;
              WriteLine("EntryName=" + entry[0]);
              WriteLine("EntryContent=" + ApplyTokens(entry[1], _sourceFileType, _destinationFileType));
              WriteLine();
            } else {
              if (type==ItemType.Tail) {
                if (_streamWriter!=null) {
                  // "#eof" is a comment line, so reading the file back ignores it. In a dump there
                  // is no writer, so Tail writes nothing.
                  WriteLine("#eof");
                  _streamWriter.Close();
                  _streamWriter=null;
                }
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Builds a Store in memory across the item calls and writes nothing to the destination until
    /// Tail.
    /// </summary>
    private void WriteAsPdaStore(ItemType type, Action action, int id, object item) {
      CheckAction(action);
      if (type==ItemType.Head) {
        if (!_dump) {
          _store=new Store(ConverterBase.Generator);
          _store.InformationTableHelper.Init(ConverterBase.Generator);
          // Both tables are emptied after construction, so the output holds only what the
          // enumerator sends.
          _store.EntryTable.Rows.Clear();
          _store.CategoryTable.Rows.Clear();
        }
      } else {
        if (type==ItemType.Property) {
          string[] property=(string[])item;
          string name=property[0];
          string value=property[1];
          if (_store.InformationTableHelper.Author == null) {
            _store.InformationTableHelper.Init(ConverterBase.Generator);
          }
          // Only the first two characters are compared, so "@Author" and "@Description" from all
          // three enumerators match here. The author is stored as given, while the description
          // gets token conversion.
          if (name.StartsWith("@A")) { // Author
            _store.InformationTableHelper.Author = value;
          } else {
            if (name.StartsWith("@D")) { // Description
              _store.InformationTableHelper.Description = ApplyTokens(value, _sourceFileType, _destinationFileType);
            }
          }
        } else {
          if (type==ItemType.CategoryFirst || type==ItemType.Category) {
            DataRow dataRow=_store.CategoryTable.NewRow();
            // The row keeps the enumerator's id, which is the CategoryID its entries arrive with.
            dataRow["ID"]=id;
            dataRow["Name"]=item;
            _store.CategoryTable.Rows.Add(dataRow);
          } else {
            if (type==ItemType.Entry) {
              string[] entry=(string[])item;
              string content=ApplyTokens(entry[1], _sourceFileType, _destinationFileType);
              // Empty content is stored as one space, as EnumerateTextFile does for an empty
              // EntryContent.
              if (content==string.Empty) {
                content=" ";
              }
              DataRow dataRow=_store.EntryTable.NewRow();
              dataRow["Name"]=entry[0];
              // The id is the current category's id, which links the entry to the category row
              // added with that ID.
              dataRow["CategoryID"]=id;
              // Stored as UTF-16 bytes, which EnumeratePdaStoreFile decodes with Encoding.Unicode.
              dataRow["Content"]=Encoding.Unicode.GetBytes(content);
              _store.EntryTable.Rows.Add(dataRow);
            } else {
              if (type==ItemType.Tail) {
                if (_store!=null) {
                  // Runs only if Head built a store. The information helper is saved first, then
                  // the whole DataSet is written as XML to the destination.
                  _store.InformationTableHelper.Save();
                  _store.DataSet.WriteXml(_destinationFileName);
                  _store=null;
                }
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Leaves &lt;head&gt; open after Head so property meta tags land inside it, and opens
    /// &lt;body&gt; only when the first category arrives.
    /// </summary>
    private void WriteAsHtml(ItemType type, Action action, int id, object item) {
      CheckAction(action);
      if (type==ItemType.Head) {
        if (!_dump) {
          // StreamWriter's default UTF-8 encoding matches the charset meta tag that GetHtmlHead
          // writes.
          _streamWriter=new StreamWriter(_destinationFileName);
        }
        _htmlHeadClosedAndBodyOpened=false;
        WriteLine(GetDocType());
        WriteLine();
        WriteLine("<html>");
        WriteLine();
        WriteLine("<head>");
        WriteLine(GetHtmlHead((string)item, action));
      } else {
        if (type==ItemType.Property) {
          string[] property=(string[])item;
          string value=ApplyTokens(property[1], _sourceFileType, _destinationFileType);
          WriteLine(GetHtmlMetaTag(property[0], value));
        } else {
          if (type==ItemType.CategoryFirst || type==ItemType.Category) {
            if (!_htmlHeadClosedAndBodyOpened) {
              WriteLine("</head>");
              WriteLine();
              WriteLine("<body>");
              WriteLine();
              _htmlHeadClosedAndBodyOpened=true;
            }
            // Mode ranks CategoryOnly < CategoryAndItemName < All. Above CategoryOnly, a rule goes
            // before every category except the first; names appear from CategoryAndItemName, and
            // contents only at All.
            if (type!=ItemType.CategoryFirst && action.Mode>Mode.CategoryOnly) {
              WriteLine("<hr>");
            }
            WriteLine("<h1>" + HttpUtility.HtmlEncode((string)item) + "</h1>");
          } else {
            if (type==ItemType.Entry) {
              string[] entry=(string[])item;
              if (action.Mode>=Mode.CategoryAndItemName) {
                WriteLine("<h2>" + HttpUtility.HtmlEncode(entry[0]) + "</h2>");
              }
              if (action.Mode>=Mode.All) {
                // Encoding first and converting tokens second escapes markup in the content but
                // keeps the inserted <br> tags; e.g. "a<b\r\nc" from a PdaStore source becomes
                // "a&lt;b<br>c".
                string content=HttpUtility.HtmlEncode(entry[1]);
                WriteLine("<p>" + ApplyTokens(content, _sourceFileType, _destinationFileType) + "</p>");
              }
            } else {
              if (type==ItemType.Tail) {
                // In a dump the writer is null, so these closing tags go to the console and
                // nothing is closed.
                WriteLine();
                WriteLine("</body>");
                WriteLine("</html>");
                if (_streamWriter!=null) {
                  _streamWriter.Close();
                  _streamWriter=null;
                }
              }
            }
          }
        }
      }
    }
  }
}
