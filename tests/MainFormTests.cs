/*
 * Drives MainForm's internal commands directly against books written into a fresh temporary
 * folder, with Ask fixed to yes so no dialog opens. xUnit builds a new instance, form and folder
 * for every test and calls Dispose afterwards. Results are checked through row paths, files on
 * disk, cells and log text formatted with the same resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static FB2Toolbox.Properties.Resources;

namespace FB2Toolbox.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Holds genre, author last name and title, and Book adds a document id, so a book built
        /// with it raises none of AddFiles' warnings.
        /// </summary>
        const string Tolstoy = "<genre>prose</genre><author><last-name>Толстой</last-name></author><book-title>Война и мир</book-title>";
        /// <summary>
        /// Creates random/out/deep in the temp folder and keeps the random root; out serves as a
        /// copy and move target and deep as a nested folder for AddFolder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out", "deep")).Parent.Parent.FullName;
        readonly MainForm form = new MainForm { Ask = text => true };

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The declaration names the same encoding the bytes are written in, so ReadBook decodes
        /// them correctly. body is inserted raw, so a test can close the body and add binaries. A
        /// name ending in ".zip" puts the XML into one "book.fb2" entry, and a name may include
        /// existing subfolders. The "l" prefix is bound to the XLink namespace that Validate reads.
        /// </summary>
        string Book(string name, string titleInfo = Tolstoy, string body = "<p>Text</p>", string encoding = "utf-8")
        {
            string path = Path.Combine(dir, name);
            byte[] xml = Encoding.GetEncoding(encoding).GetBytes($"<?xml version=\"1.0\" encoding=\"{encoding}\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\" "
                + $"xmlns:l=\"http://www.w3.org/1999/xlink\"><description><title-info>{titleInfo}</title-info><document-info><id>1</id></document-info></description><body>{body}</body></FictionBook>");
            if (!name.EndsWith(".zip")) File.WriteAllBytes(path, xml);
            else using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) using (Stream entry = zip.CreateEntry("book.fb2").Open()) entry.Write(xml, 0, xml.Length);
            return path;
        }

        /// <summary>
        /// Returns every row in the list, not only new ones; a path already listed comes back as
        /// its existing row.
        /// </summary>
        List<ListViewItem> Load(params string[] paths)
        {
            form.AddFiles(paths);
            return form.list.Items.Cast<ListViewItem>().ToList();
        }

        /// <summary>
        /// Formats the same resource with the same arguments and searches the whole log for it.
        /// </summary>
        bool Logged(string format, params object[] args) => form.log.Text.Contains(string.Format(format, args));

        /// <summary>
        /// Cell 0 is the path and cell 1 the size, so field n sits at n + 2.
        /// </summary>
        static string Cell(ListViewItem row, DescriptionElements field = DescriptionElements.Title) => row.SubItems[(int)field + 2].Text;

        [Fact]
        public void StartShowsReadyThenTheBookCount()
        {
            // Show creates the form, and status keeps Ready until a Batch runs.
            form.Show();
            Assert.Equal(Ready, form.status.Text);
            Load(Book("a.fb2"));
            Assert.Equal(string.Format(StatusBarFilesCount, 1), form.status.Text);
        }

        [Fact]
        public void AddFilesListsBooksOnceAndLogsWhatIsWrong()
        {
            // bare has only a language, and pair is an archive with two .fb2 entries.
            string plain = Book("a.fb2"), zipped = Book("b.fb2.zip"), bare = Book("c.fb2", "<lang>ru</lang>"), pair = Path.Combine(dir, "d.zip");
            using (ZipArchive zip = ZipFile.Open(pair, ZipArchiveMode.Create))
            {
                zip.CreateEntry("1.fb2");
                zip.CreateEntry("2.fb2");
            }
            // plain is passed twice to check the duplicate rule; pair fails in BookEntry before
            // its row is added.
            var rows = Load(plain, zipped, bare, pair, plain);
            Assert.Equal(new[] { plain, zipped, bare }, rows.Select(row => row.Text));
            Assert.True(Logged(ProgressFileAlreadyLoaded, plain));
            Assert.True(Logged(ProgressFileLoadError, pair, ZipErrorMoreThanOneFile));
            Assert.True(Logged(ParseFileErrorNoBookTitle, bare) && Logged(ParseFileErrorNoAuthorLastName, bare) && !Logged(ParseFileErrorNoBookTitle, plain));
        }

        [Fact]
        public void AddFolderScansSubfolders()
        {
            Book("a.fb2");
            // The second book sits two folders down to prove the scan is recursive.
            Book("out/deep/b.fb2.zip");
            form.AddFolder(dir);
            Assert.Equal(2, form.list.Items.Count);
            Assert.True(Logged(ParseFileListLoad, 2));
        }

        [Fact]
        public void ClearListEmptiesIt()
        {
            Load(Book("a.fb2"));
            form.ClearList();
            Assert.Empty(form.list.Items);
        }

        [Fact]
        public void DescribeShowsEveryField()
        {
            string text = form.Describe(Load(Book("a.fb2"))[0]);
            Assert.Contains("Title: Война и мир", text);
            // The initial comes from the last name "Толстой".
            Assert.Contains("AuthorLastNameI: Т", text);
            Assert.Contains("SequenceName: " + DisplayNoSerie, text);
        }

        [Fact]
        public void StopEndsTheBatch()
        {
            // Reading Handle creates the window so BeginInvoke can post. The posted call runs in
            // Batch's first DoEvents, and with Ask answering yes the run ends before any book is
            // loaded.
            IntPtr handle = form.Handle;
            form.BeginInvoke(new Action(() => form.stopRequested = true));
            Load(Book("a.fb2"));
            Assert.True(Logged(ProgressCancelledByUser));
            Assert.Empty(form.list.Items);
        }

        [Fact]
        public void RenameMakesSubfoldersAndTransliterates()
        {
            // The second book has no author and no sequence, and its title holds a colon, a
            // question mark and a hard sign.
            var rows = Load(Book("a.fb2", Tolstoy + "<sequence name=\"Эпос\" number=\"1\"/>"), Book("b.fb2.zip", "<book-title>Щит: ъ?</book-title>"));
            // The first book goes into a new Tolstoy folder as "Voyna i mir 1". The second gives
            // "/Shchit: ? ", whose empty author part and stripped characters leave "Shchit" in the
            // same folder.
            form.Rename(rows, "{AuthorLastName}/{Title} {SequenceNr}", true);
            Assert.Equal(new[] { Path.Combine(dir, "Tolstoy", "Voyna i mir 1.fb2"), Path.Combine(dir, "Shchit.fb2.zip") }, rows.Select(row => row.Text));
            Assert.True(File.Exists(rows[0].Text));
        }

        [Fact]
        public void RenameZipAddsFb2()
        {
            var rows = Load(Book("a.zip"));
            form.RenameZip(rows);
            Assert.Equal(Path.Combine(dir, "a.fb2.zip"), rows[0].Text);
        }

        [Fact]
        public void EditFieldCreatesWhatTheBookLacks()
        {
            // Neither book has a sequence, so EditField must create it in both the plain and the
            // zipped file.
            form.EditField(Load(Book("a.fb2"), Book("b.fb2.zip")), DescriptionElements.SequenceName, "Эпос");
            // The list is cleared and reloaded so the cells come from the files on disk, not from
            // the refreshed rows.
            form.ClearList();
            Assert.All(Load(Path.Combine(dir, "a.fb2"), Path.Combine(dir, "b.fb2.zip")), row => Assert.Equal("Эпос", Cell(row, DescriptionElements.SequenceName)));
        }

        [Fact]
        public void CopyKeepsAnExistingTargetWhenTheUserSaysNo()
        {
            // out/b.fb2 exists with "old" before the copy, and Ask now says no, so only a.fb2 is
            // copied.
            File.WriteAllText(Path.Combine(dir, "out", "b.fb2"), "old");
            var rows = Load(Book("a.fb2"), Book("b.fb2"));
            form.Ask = text => false;
            form.CopyTo(rows, Path.Combine(dir, "out"));
            // rows[0].Text is still the source, since a copy leaves the row where it was.
            Assert.True(File.Exists(Path.Combine(dir, "out", "a.fb2")) && File.Exists(rows[0].Text));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "out", "b.fb2")));
        }

        [Fact]
        public void MoveTakesTheRowAlong()
        {
            var rows = Load(Book("a.fb2"));
            form.MoveTo(rows, Path.Combine(dir, "out"));
            Assert.Equal(Path.Combine(dir, "out", "a.fb2"), rows[0].Text);
            Assert.False(File.Exists(Path.Combine(dir, "a.fb2")));
        }

        [Fact]
        public void CompressAndExtractZipAndUnzipBooks()
        {
            // b.zip is already zipped, so Compress skips it, but Extract turns it into b.fb2.
            var rows = Load(Book("a.fb2"), Book("b.zip"));
            form.Compress(rows);
            Assert.Equal(Path.Combine(dir, "a.fb2.zip"), rows[0].Text);
            Assert.True(Logged(ProgressCompressFileAlreadyCompressed, rows[1].Text));
            form.Extract(rows);
            Assert.Equal(new[] { Path.Combine(dir, "a.fb2"), Path.Combine(dir, "b.fb2") }, rows.Select(row => row.Text));
            // Only the extracted books and out remain, so each command removed the file it started
            // from.
            Assert.Equal(new[] { "a.fb2", "b.fb2", "out" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("Война и мир", Cell(rows[0]));
        }

        [Fact]
        public void RecodeWritesWindows1251BooksInUtf8()
        {
            // a.fb2 is written in windows-1251; b.fb2 is already UTF-8 and must be skipped.
            var rows = Load(Book("a.fb2", encoding: "windows-1251"), Book("b.fb2"));
            form.Recode(rows);
            Assert.Contains("encoding=\"utf-8\"?><FictionBook", File.ReadAllText(rows[0].Text, Encoding.UTF8));
            // Load finds the path already listed, so it returns the same row that Recode
            // refreshed.
            Assert.Equal("Война и мир", Cell(Load(rows[0].Text)[0]));
            Assert.True(Logged(ProgressEncodingAlreadyEncoded, rows[1].Text));
        }

        [Fact]
        public void ExecuteRunsTheCommandOnPlainBooks()
        {
            var rows = Load(Book("a.fb2"), Book("b.fb2.zip"));
            // Needs cp and false on the path. Both occurrences of {0} become the book path, and
            // the zipped book is refused.
            form.Execute(rows, "cp {0} {0}.bak");
            Assert.True(File.Exists(rows[0].Text + ".bak"));
            Assert.True(Logged(ExecuteCommandWrongExtension, rows[1].Text));
            // false exits with code 1, which is logged as an error.
            form.Execute(rows, "false");
            Assert.True(Logged(ExecuteCommandError, rows[0].Text, 1));
        }

        [Fact]
        public void ValidateFindsEachFindingInItsBook()
        {
            // Each part of the body sets off one finding in document order. The image link keeps
            // "pic" in use, and empty-line and image are exempt. The text closes the body, adds
            // two binaries and opens a second body that Book closes.
            string path = Book("a.fb2", body: "<p id=\"d\">1</p><p id=\"d\"><a l:href=\"\">e</a><a l:href=\"#x\">u</a><a l:href=\"http://a.org/n\" type=\"note\">n</a>"
                + "<a l:href=\"file:///x.htm\">f</a><a l:href=\"x.htm\">i</a><a l:href=\"https://a.org\">w</a></p><p/><empty-line/><image l:href=\"#pic\"/>"
                + "</body><binary id=\"pic\">AA==</binary><binary id=\"lost\">AA==</binary><body>");
            // broken.fb2 is overwritten after loading so that only Validate's read fails.
            var rows = Load(path, Book("clean.fb2"), Book("broken.fb2"));
            File.WriteAllText(rows[2].Text, "<FictionBook>");
            form.Validate(rows);
            Assert.True(Logged(ValidationOk, rows[1].Text));
            // An empty message keeps the check independent of the parser's wording.
            Assert.True(Logged(ValidationFileError, rows[2].Text, ""));
            var findings = new[]
            {
                (ValidationErrorDuplicateId, "d"), (ValidationErrorEmptyLink, "e"), (ValidationErrorReferenceToAnUnknown, "#x"),
                (ValidationErrorExternalNote, "http://a.org/n"), (ValidationErrorLocalExternalLink, "file:///x.htm"), (ValidationErrorInvalidExternalLink, "x.htm"),
                (ValidationErrorExternalLink, "https://a.org"), (ValidationErrorNoLinksToObject, "lost"), (ValidationErrorEmptyTag, "p")
            };
            // The first six findings are errors and the rest warnings. They must appear in this
            // order as the only log lines that start with the book path and a colon.
            Assert.Equal(findings.Select((f, i) => string.Format(i < 6 ? ValidationError : ValidationWarning, path, string.Format(f.Item1, f.Item2))),
                form.log.Lines.Where(line => line.StartsWith(path + ":")));
        }
    }
}
