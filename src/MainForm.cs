/*
 * Lists FictionBook books, either plain .fb2 files or zip archives holding one .fb2, in a ListView
 * and runs batch commands on the selected rows. Menu commands are registered through Command,
 * which may first call Ask and then hands a copy of the selected rows to a method that runs Batch
 * over them. Batch pumps UI events between items so that Escape or Stop can end the run. Book XML
 * is loaded by ReadBook and saved by WriteBook, and fields are located through FieldPaths and
 * Find. After a file changes or moves, Transfer or Rewrite calls ShowBook to refresh its row, and
 * outcomes are written as lines in the log box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using static FB2Toolbox.Properties.Resources;

namespace FB2Toolbox
{
    public class MainForm : Form
    {
        /// <summary>
        /// Ns qualifies every book element name that Find and Validate look up; XLink qualifies the
        /// href attributes that Validate checks.
        /// </summary>
        static readonly XNamespace Ns = "http://www.gribuser.ru/xml/fictionbook/2.0", XLink = "http://www.w3.org/1999/xlink";

        // Where description stores each DescriptionElements member, by its number; the initials are not stored.
        static readonly string[] FieldPaths =
        {
            "title-info/genre", "title-info/book-title", "title-info/sequence/@name", "title-info/sequence/@number",
            "document-info/version", "title-info/author/first-name", "title-info/author/middle-name",
            "title-info/author/last-name", null, null, null, "title-info/translator/first-name",
            "title-info/translator/middle-name", "title-info/translator/last-name", null, null, null, "title-info/lang"
        };

        /// <summary>
        /// Cyrillic and Latin are parallel: the lower-case letter at index i becomes Latin[i], so щ
        /// at index 26 gives "shch". The doubled spaces in the Latin text split into empty entries
        /// at ъ and ь, so those letters are dropped.
        /// </summary>
        const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        static readonly string[] Latin = "a b v g d e yo zh z i y k l m n o p r s t u f kh ts ch sh shch  y  e yu ya".Split(' ');

        /// <summary>
        /// Each row's Text is the full path of its book, which every command reads and Transfer
        /// rewrites when the file moves; ShowBook fills the other cells in column order.
        /// </summary>
        internal readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        internal readonly TextBox log = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        internal readonly ToolStripStatusLabel status = new ToolStripStatusLabel(Ready);
        /// <summary>
        /// Batch sets Maximum to the item count and steps once per item, so one step must equal one
        /// item.
        /// </summary>
        readonly ToolStripProgressBar progress = new ToolStripProgressBar { Step = 1 };
        /// <summary>
        /// Each {Name} must be a DescriptionElements member name; Rename replaces it with that
        /// field, and an unknown name makes Enum.Parse throw, which is logged as a rename error for
        /// that row.
        /// </summary>
        readonly TextBox templateBox = new TextBox { Text = "{AuthorLastName} {AuthorFirstNameI}. - {Title}", Width = 250 };
        readonly TextBox commandBox = new TextBox();
        readonly ComboBox fieldBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox valueBox = new TextBox();
        readonly ToolStripMenuItem translit = new ToolStripMenuItem(TranslitMenuText) { CheckOnClick = true };
        /// <summary>
        /// Set by Escape or the Stop item, and read and cleared by Batch between items.
        /// </summary>
        internal bool stopRequested;
        /// <summary>
        /// All confirmations go through this delegate, which returns true only for Yes, so it can
        /// be swapped for a fixed answer.
        /// </summary>
        internal Func<string, bool> Ask = text => MessageBox.Show(text, ConfirmationCaption, MessageBoxButtons.YesNo) == DialogResult.Yes;

        public MainForm()
        {
            Text = "FB2Toolbox";
            Width = 1200;
            Height = 600;
            // KeyPreview lets the form see Escape whichever control has focus, and the |= keeps a
            // pending request until Batch reads it.
            KeyPreview = true;
            KeyDown += (s, e) => stopRequested |= e.KeyCode == Keys.Escape;
            // Columns are the path, the size, then one per DescriptionElements member in enum
            // order, matching the order in which ShowBook adds cells.
            foreach (string name in new[] { "File", FileSizeText }.Concat(Enum.GetNames(typeof(DescriptionElements))))
            {
                list.Columns.Add(name, 100);
            }
            list.DoubleClick += (s, e) => MessageBox.Show(Describe(list.FocusedItem), FileDescriptionView);
            // Only members with a stored path are offered, because EditField must find or create
            // the field through FieldPaths; the initials are left out.
            fieldBox.Items.AddRange(Enum.GetValues(typeof(DescriptionElements)).Cast<DescriptionElements>().Where(f => FieldPaths[(int)f] != null).Cast<object>().ToArray());
            fieldBox.SelectedIndex = 0;

            var menu = new MenuStrip();
            var file = (ToolStripMenuItem)menu.Items.Add("File");
            // Commands without a question run at once; the rest run only if Ask returns true.
            Command(file, "Add files…", null, rows =>
            {
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "FB2 books|*.fb2;*.zip" })
                {
                    if (dialog.ShowDialog() == DialogResult.OK) AddFiles(dialog.FileNames);
                }
            });
            Command(file, "Add folder…", null, rows => WithFolder(AddFolder));
            Command(file, "Clear list", ConfirmationClearFileList, rows => ClearList());
            // During a batch this click is only handled inside Batch's DoEvents, and the run then
            // ends once the user confirms.
            Command(file, "Stop", null, rows => stopRequested = true);
            var books = (ToolStripMenuItem)menu.Items.Add("Books");
            Command(books, "Copy to folder…", null, rows => WithFolder(folder => CopyTo(rows, folder)));
            Command(books, "Move to folder…", null, rows => WithFolder(folder => MoveTo(rows, folder)));
            Command(books, "Compress", ConfirmationCompress, Compress);
            Command(books, "Extract", ConfirmationExtract, Extract);
            Command(books, "Recode to UTF-8", ConfirmationRecode, Recode);
            Command(books, "Validate", ConfirmationValidation, Validate);
            Command(books, "Execute command", null, rows => Execute(rows, commandBox.Text));
            // The template and the transliteration check are read when the item is clicked, not
            // when the menu is built.
            Command(books, RenameMenuName, ConfirmationRename, rows => Rename(rows, templateBox.Text, translit.Checked));
            Command(books, RenameZIPtoFB2ZIP, null, RenameZip);
            books.DropDownItems.Add(translit);
            Command(books, "Set field", null, rows => EditField(rows, (DescriptionElements)fieldBox.SelectedItem, valueBox.Text));
            var boxes = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            boxes.Controls.AddRange(new Control[]
            {
                new Label { Text = "Template:" }, templateBox, new Label { Text = "Command:" }, commandBox, new Label { Text = "Field:" }, fieldBox, valueBox
            });
            var strip = new StatusStrip();
            strip.Items.AddRange(new ToolStripItem[] { status, progress });
            // Docked controls are laid out from the end of the collection back, so menu takes the
            // top edge first, boxes sits under it, strip and then log take the bottom, and list,
            // placed first, fills what is left.
            Controls.AddRange(new Control[] { list, log, strip, boxes, menu });
            MainMenuStrip = menu;
        }

        /// <summary>
        /// The selected rows are copied into a list at click time, so a job works on a fixed set of
        /// rows even as it changes them.
        /// </summary>
        void Command(ToolStripMenuItem menu, string text, string question, Action<IList<ListViewItem>> job)
        {
            menu.DropDownItems.Add(text, null, (s, e) =>
            {
                if (question == null || Ask(question)) job(list.SelectedItems.Cast<ListViewItem>().ToList());
            });
        }

        /// <summary>
        /// Cancelling the dialog runs nothing.
        /// </summary>
        static void WithFolder(Action<string> action)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK) action(dialog.SelectedPath);
            }
        }

        void Log(string format, params object[] args) => log.AppendText(string.Format(format, args) + Environment.NewLine);

        void Batch<T>(IList<T> items, Action<T> job)
        {
            // Clears any request left from before, so an old Escape does not cancel a new run.
            stopRequested = false;
            progress.Maximum = items.Count;
            foreach (T item in items)
            {
                // Lets pending clicks, key presses and posted calls run between items; without it
                // stopRequested could never change during the loop.
                Application.DoEvents();
                // A request only ends the run if the user confirms; answering No clears the flag
                // and carries on with this item.
                if (stopRequested && Ask(ConfirmationCancel))
                {
                    Log(ProgressCancelledByUser);
                    break;
                }
                stopRequested = false;
                job(item);
                progress.PerformStep();
            }
            // Returns the bar to empty; the status then shows how many rows the list holds, not
            // how many items were processed.
            progress.Value = 0;
            status.Text = string.Format(StatusBarFilesCount, list.Items.Count);
        }

        /// <summary>
        /// Decided by extension only, so names ending in ".fb2.zip" and ".zip" both count.
        /// </summary>
        static bool IsZip(string path) => path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts an archive only if it has exactly one entry and that entry's name ends in
        /// ".fb2"; the InvalidDataException message is what Try writes to the log.
        /// </summary>
        static ZipArchiveEntry BookEntry(ZipArchive zip)
        {
            if (zip.Entries.Count == 0) throw new InvalidDataException(ZipErrorNoFiles);
            if (zip.Entries.Count > 1) throw new InvalidDataException(ZipErrorMoreThanOneFile);
            if (!zip.Entries[0].Name.EndsWith(".fb2", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(ZipErrorNoFB2);
            return zip.Entries[0];
        }

        /// <summary>
        /// For a plain file zip stays null, which using allows, and the file itself is read; for an
        /// archive the single book entry is read. Whitespace is kept so the text layout survives a
        /// rewrite.
        /// </summary>
        static XDocument ReadBook(string path)
        {
            using (ZipArchive zip = IsZip(path) ? ZipFile.OpenRead(path) : null)
            using (Stream stream = zip == null ? File.OpenRead(path) : BookEntry(zip).Open())
            {
                return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }
        }

        /// <summary>
        /// In update mode the entry stream starts with the old bytes, so SetLength(0) is needed or
        /// a shorter document would leave old text at its end. Save encodes with the encoding named
        /// in the declaration, which Recode relies on. The inner stream is closed before the
        /// archive, which writes its changes when disposed.
        /// </summary>
        static void WriteBook(string path, XDocument doc)
        {
            using (ZipArchive zip = IsZip(path) ? ZipFile.Open(path, ZipArchiveMode.Update) : null)
            using (Stream stream = zip == null ? File.Create(path) : BookEntry(zip).Open())
            {
                stream.SetLength(0);
                doc.Save(stream, SaveOptions.DisableFormatting);
            }
        }

        static XObject Find(XDocument doc, string path, bool create)
        {
            XElement element = doc.Root;
            foreach (string name in ("description/" + path).Split('/'))
            {
                if (name.StartsWith("@"))
                {
                    if (create && element.Attribute(name.Substring(1)) == null) element.SetAttributeValue(name.Substring(1), "");
                    return element.Attribute(name.Substring(1));
                }
                XElement child = element.Element(Ns + name);
                if (child == null && create) element.Add(child = new XElement(Ns + name));
                if ((element = child) == null) return null;
            }
            return element;
        }

        static string Field(XDocument doc, DescriptionElements field)
        {
            string path = FieldPaths[(int)field];
            if (path != null)
            {
                XObject found = Find(doc, path, false);
                return ((found as XAttribute)?.Value ?? (found as XElement)?.Value ?? "").Trim();
            }
            string name = Field(doc, (DescriptionElements)Enum.Parse(typeof(DescriptionElements), field.ToString().TrimEnd('I')));
            return name.Length > 0 ? name.Substring(0, 1) : "";
        }

        /// <summary>
        /// Keeps cell 0, the path, and rebuilds the rest; the size comes from the file on disk, so
        /// a zipped book shows its compressed size, and an empty sequence name is shown as
        /// DisplayNoSerie.
        /// </summary>
        void ShowBook(ListViewItem row, XDocument doc)
        {
            while (row.SubItems.Count > 1) row.SubItems.RemoveAt(1);
            row.SubItems.Add(new FileInfo(row.Text).Length.ToString());
            foreach (DescriptionElements field in Enum.GetValues(typeof(DescriptionElements)))
            {
                string value = Field(doc, field);
                row.SubItems.Add(field == DescriptionElements.SequenceName && value == "" ? DisplayNoSerie : value);
            }
        }

        /// <summary>
        /// One "header: cell" line per column, each cell taken by its column index.
        /// </summary>
        internal string Describe(ListViewItem row) =>
            string.Join("\n", list.Columns.Cast<ColumnHeader>().Select(c => c.Text + ": " + row.SubItems[c.Index].Text));

        /// <summary>
        /// Paths are compared in full form with exact string equality, so one file given twice is
        /// listed once. The row is added only after ReadBook succeeds, so an unreadable file is
        /// logged and not listed; a missing title, genre, author last name or id is only logged and
        /// the row stays.
        /// </summary>
        internal void AddFiles(IList<string> paths) => Batch(paths, file =>
        {
            string path = Path.GetFullPath(file);
            if (list.Items.Cast<ListViewItem>().Any(row => row.Text == path)) Log(ProgressFileAlreadyLoaded, path);
            else Try(path, ProgressFileLoadError, () =>
            {
                XDocument doc = ReadBook(path);
                ShowBook(list.Items.Add(path), doc);
                Log(ProgressFileLoaded, path);
                if (Field(doc, DescriptionElements.Title) == "") Log(ParseFileErrorNoBookTitle, path);
                if (Field(doc, DescriptionElements.Genre) == "") Log(ParseFileErrorNoBookGenre, path);
                if (Field(doc, DescriptionElements.AuthorLastName) == "") Log(ParseFileErrorNoAuthorLastName, path);
                if (Find(doc, "document-info/id", false) == null) Log(ParseFileErrorNoBookID, path);
            });
        });

        /// <summary>
        /// Prepend puts the folder itself first, and GetFiles is not recursive, so each file is
        /// found once; names ending in .fb2 or .zip in any case are kept.
        /// </summary>
        internal void AddFolder(string folder)
        {
            var files = new List<string>();
            foreach (string subfolder in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Prepend(folder))
            {
                Log(ProgressScanFolder, subfolder);
                files.AddRange(Directory.GetFiles(subfolder).Where(f => Regex.IsMatch(f, @"\.(fb2|zip)$", RegexOptions.IgnoreCase)));
            }
            Log(ParseFileListLoad, files.Count);
            AddFiles(files);
        }

        /// <summary>
        /// Sets the count itself because this runs outside Batch.
        /// </summary>
        internal void ClearList()
        {
            list.Items.Clear();
            status.Text = string.Format(StatusBarFilesCount, 0);
        }

        // The row follows its file.
        void Transfer(ListViewItem row, string target, Action<string, string> work, string done, string skip, string error)
        {
            string path = row.Text;
            if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase)
                || File.Exists(target) && !Ask(string.Format(OverwriteDialofFileAlreadyExists, target))) Log(skip, path);
            else Try(path, error, () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                work(path, target);
                if (!File.Exists(path)) row.Text = target;
                ShowBook(row, ReadBook(row.Text));
                Log(done, path, target);
            });
        }

        /// <summary>
        /// Any exception is logged with the path and its message under the given format, and the
        /// batch moves on to the next item.
        /// </summary>
        void Try(string path, string error, Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Log(error, path, ex.Message);
            }
        }

        /// <summary>
        /// File.Move with two arguments fails when the target exists, so the target is deleted
        /// first; Transfer has already asked before overwriting, and Delete does nothing when there
        /// is no such file.
        /// </summary>
        static void MoveFile(string path, string target)
        {
            File.Delete(target);
            File.Move(path, target);
        }

        /// <summary>
        /// Reads the book, lets change edit it in memory and writes it back in place only when
        /// change returns true; false logs skip and leaves the file untouched.
        /// </summary>
        void Rewrite(ListViewItem row, Func<XDocument, bool> change, string done, string skip, string error) => Try(row.Text, error, () =>
        {
            XDocument doc = ReadBook(row.Text);
            if (!change(doc))
            {
                Log(skip, row.Text);
                return;
            }
            WriteBook(row.Text, doc);
            ShowBook(row, doc);
            Log(done, row.Text);
        });

        /// <summary>
        /// Letters are looked up in lower case and other characters pass through. An upper-case
        /// letter capitalises only the first Latin letter, so Щ gives "Shch", and the length check
        /// keeps ъ and ь empty in upper case too.
        /// </summary>
        static string Translit(string text) => string.Concat(text.Select(c =>
        {
            int index = Cyrillic.IndexOf(char.ToLower(c));
            string latin = index < 0 ? c.ToString() : Latin[index];
            return char.IsUpper(c) && latin.Length > 0 ? char.ToUpper(latin[0]) + latin.Substring(1) : latin;
        }));

        internal void Rename(IList<ListViewItem> rows, string template, bool transliterate) => Batch(rows, row => Try(row.Text, RenameFileError, () =>
        {
            string path = row.Text;
            XDocument doc = ReadBook(path);
            // Replaces each {Word} with that field's value, e.g. "{AuthorLastName}/{Title}"
            // becomes "Толстой/Война и мир".
            string name = Regex.Replace(template, @"\{(\w+)\}", m => Field(doc, (DescriptionElements)Enum.Parse(typeof(DescriptionElements), m.Groups[1].Value)));
            if (transliterate) name = Translit(name);
            // Each slash starts a folder part. The characters <>:"|?* and control characters are
            // removed, each part is trimmed, and Path.Combine rejoins the parts with the platform
            // separator. "Shchit: ? " is trimmed to "Shchit", and an empty part such as a missing
            // author is dropped by Path.Combine.
            name = Path.Combine(name.Split('/', '\\').Select(part => Regex.Replace(part, "[<>:\"|?*\\x00-\\x1f]", "").Trim()).ToArray());
            // Keeps ".fb2.zip" whole; otherwise only the last extension is kept.
            string extension = path.EndsWith(".fb2.zip", StringComparison.OrdinalIgnoreCase) ? ".fb2.zip" : Path.GetExtension(path);
            string target = Path.Combine(Path.GetDirectoryName(path), name + extension);
            // A target in the same folder gets rename messages; a template with a folder part gets
            // move messages.
            bool here = Path.GetDirectoryName(target) == Path.GetDirectoryName(path);
            Transfer(row, target, MoveFile, here ? RenameFileSuccess : ProgressFileMoved, RenameFileSkip, here ? RenameFileError : ProgressFileMoveError);
        }));

        /// <summary>
        /// The lookbehind rewrites "a.zip" to "a.fb2.zip" but leaves "a.fb2.zip" and non-zip names
        /// unchanged, and an unchanged target equals the source, so Transfer logs it as skipped.
        /// </summary>
        internal void RenameZip(IList<ListViewItem> rows) => Batch(rows, row => Transfer(row,
            Regex.Replace(row.Text, @"(?<!\.fb2)\.zip$", ".fb2.zip", RegexOptions.IgnoreCase), MoveFile, RenameFileSuccess, RenameFileSkip, RenameFileError));

        internal void EditField(IList<ListViewItem> rows, DescriptionElements field, string value) => Batch(rows, row => Rewrite(row, doc =>
        {
            // With create, whatever the book lacks is added first; SequenceName makes
            // title-info/sequence with an empty name attribute before it is set. Setting an
            // element's Value replaces its content with the text.
            XObject found = Find(doc, FieldPaths[(int)field], true);
            if (found is XAttribute attribute) attribute.Value = value;
            else ((XElement)found).Value = value;
            return true;
        }, ProgressEditFile, null, ProgressEditFileError));

        /// <summary>
        /// Keeps the file name in the chosen folder. Overwrite is allowed because Transfer has
        /// already asked, and since the source stays, the row keeps its path.
        /// </summary>
        internal void CopyTo(IList<ListViewItem> rows, string folder) => Batch(rows, row => Transfer(row, Path.Combine(folder, Path.GetFileName(row.Text)),
            (path, target) => File.Copy(path, target, true), CopyFileSuccess, CopyFileSkipped, CopyFileError));

        internal void MoveTo(IList<ListViewItem> rows, string folder) => Batch(rows, row => Transfer(row, Path.Combine(folder, Path.GetFileName(row.Text)),
            MoveFile, MoveFileSuccess, MoveFileSkip, MoveFileError));

        internal void Compress(IList<ListViewItem> rows) => Zip(rows, false, ProgressCompressFile, ProgressCompressFileAlreadyCompressed, ProgressCompressFileError);

        internal void Extract(IList<ListViewItem> rows) => Zip(rows, true, ProgressExtractFile, ProgressExtractFileAlreadyExtracted, ProgressExtractFileError);

        // Removes the file it started from.
        void Zip(IList<ListViewItem> rows, bool extract, string done, string skip, string error) => Batch(rows, row =>
        {
            // Compress takes only rows whose path does not end in .zip and Extract only those that
            // do; the rest are logged as skipped.
            if (IsZip(row.Text) != extract)
            {
                Log(skip, row.Text);
                return;
            }
            // Extracting maps both "a.fb2.zip" and "a.zip" to "a.fb2"; compressing appends ".zip",
            // so "a.fb2" becomes "a.fb2.zip".
            string target = extract ? Regex.Replace(row.Text, @"(\.fb2)?\.zip$", ".fb2", RegexOptions.IgnoreCase) : row.Text + ".zip";
            Transfer(row, target, (path, _) =>
            {
                long before = new FileInfo(path).Length;
                // Creating an archive or extracting an entry fails on an existing file, so the
                // target is deleted first; Transfer has asked before this.
                File.Delete(target);
                using (ZipArchive zip = ZipFile.Open(extract ? path : target, extract ? ZipArchiveMode.Read : ZipArchiveMode.Create))
                {
                    // The entry's own name is not used; the extracted file takes the name derived
                    // from the archive path.
                    if (extract) BookEntry(zip).ExtractToFile(target);
                    else zip.CreateEntryFromFile(path, Path.GetFileName(path));
                }
                // Runs after the archive is closed, so the new file is complete and the source is
                // no longer open; Transfer then sees the source gone and moves the row to target.
                File.Delete(path);
                Log(ProgressFileSizeChange, target, before, new FileInfo(target).Length);
            }, done, skip, error);
        });

        internal void Recode(IList<ListViewItem> rows) => Batch(rows, row => Rewrite(row, doc =>
        {
            // A book with no declaration or no encoding is taken as UTF-8 and left alone.
            if (string.Equals(doc.Declaration?.Encoding ?? "utf-8", "utf-8", StringComparison.OrdinalIgnoreCase)) return false;
            // XDocument.Load has already decoded the text with the old encoding, and WriteBook
            // saves in the encoding named here, so replacing the declaration is the whole
            // conversion.
            doc.Declaration = new XDeclaration("1.0", "utf-8", null);
            return true;
        }, ProgressEncoding, ProgressEncodingAlreadyEncoded, ProgressEncodingError));

        internal void Execute(IList<ListViewItem> rows, string command) => Batch(rows, row =>
        {
            // The first non-space run is the program and the rest its arguments, with each "{0}"
            // replaced by the book path, so "cp {0} {0}.bak" copies the book next to itself.
            Match parts = Regex.Match(command, @"^\s*(\S+)\s*(.*)$");
            // Only plain .fb2 books are passed to the program; zipped ones are logged as the wrong
            // extension.
            if (!row.Text.EndsWith(".fb2", StringComparison.OrdinalIgnoreCase)) Log(ExecuteCommandWrongExtension, row.Text);
            else Try(row.Text, ExecuteCommandError, () =>
            {
                // Without the shell the first word must name an executable, and WaitForExit holds
                // the UI until it ends.
                using (Process process = Process.Start(new ProcessStartInfo(parts.Groups[1].Value, parts.Groups[2].Value.Replace("{0}", row.Text)) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    // A non-zero exit code is logged with the error format and the code; an
                    // exception while starting is logged by Try with its message.
                    Log(process.ExitCode == 0 ? ExecuteCommand : ExecuteCommandError, row.Text, process.ExitCode);
                }
            });
        });

        internal void Validate(IList<ListViewItem> rows) => Batch(rows, row => Try(row.Text, ValidationFileError, () =>
        {
            Log(ProgressValidation, row.Text);
            XDocument doc = ReadBook(row.Text);
            // Counts every finding, so the OK line is written only when there are none.
            int found = 0;
            void Finding(bool error, string finding, string about)
            {
                found++;
                Log(error ? ValidationError : ValidationWarning, row.Text, string.Format(finding, about));
            }
            // Ids of any element, binaries included, are gathered once for both the duplicate
            // check and the "#" links.
            List<string> ids = doc.Descendants().Attributes("id").Select(id => id.Value).ToList();
            // Each repeated id is reported once, however often it occurs.
            foreach (string id in ids.GroupBy(id => id).Where(g => g.Count() > 1).Select(g => g.Key))
            {
                Finding(true, ValidationErrorDuplicateId, id);
            }
            List<XAttribute> links = doc.Descendants().Attributes(XLink + "href").ToList();
            foreach (XAttribute link in links)
            {
                string href = link.Value;
                // An empty link is reported by its element text, since it has no target to show. A
                // "#" link must match a gathered id, a note must point inside the book, and
                // anything else must parse as an absolute URI, so "x.htm" is invalid. Absolute
                // links are errors when they point to local files and warnings otherwise.
                if (href.Trim() == "") Finding(true, ValidationErrorEmptyLink, link.Parent.Value);
                else if (href.StartsWith("#")) { if (!ids.Contains(href.Substring(1))) Finding(true, ValidationErrorReferenceToAnUnknown, href); }
                else if ((string)link.Parent.Attribute("type") == "note") Finding(true, ValidationErrorExternalNote, href);
                else if (!Uri.TryCreate(href, UriKind.Absolute, out Uri uri)) Finding(true, ValidationErrorInvalidExternalLink, href);
                else Finding(uri.IsFile, uri.IsFile ? ValidationErrorLocalExternalLink : ValidationErrorExternalLink, href);
            }
            // Each binary directly under the root needs some href equal to "#" plus its id, or it
            // is reported as a warning.
            foreach (string id in doc.Root.Elements(Ns + "binary").Select(b => (string)b.Attribute("id")))
            {
                if (!links.Any(link => link.Value == "#" + id)) Finding(false, ValidationErrorNoLinksToObject, id);
            }
            // Leaf elements in any body with only whitespace text are warnings, except empty-line
            // and image, which carry no text.
            foreach (XElement empty in doc.Root.Elements(Ns + "body").SelectMany(body => body.Descendants())
                .Where(e => !e.HasElements && e.Value.Trim() == "" && e.Name != Ns + "empty-line" && e.Name != Ns + "image"))
            {
                Finding(false, ValidationErrorEmptyTag, empty.Name.LocalName);
            }
            if (found == 0) Log(ValidationOk, row.Text);
        }));
    }
}
