/*
 * Drives the upload window and eqdb against history files that the tests build with known rows.
 * Each test creates its files under Ui.Root through eqdb.createHistDB and fills them with
 * insertHist. Where a window is needed, the test opens the file through the path label's click
 * handler. It then runs date and tag inquiries by setting the window's own controls, and checks
 * the grid text, the Excel export, the appInfo checks of validDB, and how defaultDB picks or
 * creates a file. The constructor resets shared state before each test, and Dispose closes any
 * window the test started.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using dalveLix;
using EQDB;
using WindowsFormsApplication1;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Jobs 5, 6 and 7: the history file, its query and the Excel export.</summary>
    public class HistoryTests : IDisposable
    {
        /// <summary>
        /// Holds the window a test started; it stays null for tests that only call eqdb.
        /// </summary>
        fUpload f;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Clearing
        /// Ui.Boxes keeps each test's checks on it to its own entries, and the table name "torx" is
        /// what the table lists below expect.
        /// </summary>
        public HistoryTests()
        {
            Ui.Boxes.Clear();
            eqdb.TBLNAME = "torx";
        }

        public void Dispose()
        {
            if (f != null) Ui.Run(() => f.Close());
        }

        /// <summary>
        /// Deleting first means createHistDB always starts from no file, even when an earlier run
        /// left one behind.
        /// </summary>
        static string NewDb(string name)
        {
            string path = Path.Combine(Ui.Root, name);
            File.Delete(path);
            Assert.True(eqdb.createHistDB(path));
            return path;
        }

        /// <summary>
        /// The unit and result bytes show up in the grid as text. Unit 0 is N.m, 1 is in.lb and 3
        /// is kg.cm; result 2 is OK, 1 is LO and 3 is HI, as the expected rows below show.
        /// </summary>
        static void Insert(string path, string time, string tag, float torque, byte unit, byte result)
        {
            eqdb.insertHist(new QTORQ { dt = DateTime.Parse(time), tag = tag, torque2 = torque, unit = unit, result = result }, path);
        }

        /// <summary>
        /// Reads the window's private grid field by name.
        /// </summary>
        DataGridView Grid { get { return Ui.Field<DataGridView>(f, "dgvUpload"); } }

        /// <summary>Picks the history file the way clicking its path does, answering the dialog.</summary>
        void OpenHistory(string path)
        {
            // The answer must be set before the click, because the handler asks for the path while
            // it runs.
            Ui.Answer = path;
            Ui.Call(f, "lbDbPath_Click", null, EventArgs.Empty);
        }

        string[] Inquiry(string from, string to, string tag)
        {
            return Ui.Run(() =>
            {
                Ui.Field<DateTimePicker>(f, "dtpFrom").Value = DateTime.Parse(from);
                Ui.Field<DateTimePicker>(f, "dtpTo").Value = DateTime.Parse(to);
                Ui.Field<TextBox>(f, "tbQTag").Text = tag;
                Ui.Field<Button>(f, "btnInquiry").PerformClick();
                // Each grid row becomes its cell values joined by "|", so a whole row compares as
                // one string.
                return Grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray();
            });
        }

        [Fact]
        public void InquiryListsRowsInRangeFilteredByTag()
        {
            string db = NewDb("query.db");
            // The first and last rows fall outside the queried day and must never be listed.
            Insert(db, "2026-02-28 23:00", "A1", 1f, 0, 2);
            Insert(db, "2026-03-01 09:00", "A1", 10.5f, 0, 2);
            Insert(db, "2026-03-01 10:00", null, 20f, 1, 1);
            Insert(db, "2026-03-01 11:00", "B2", 30f, 3, 3);
            Insert(db, "2026-03-02 09:00", "A1", 40f, 2, 2);
            f = Ui.Start();
            OpenHistory(db);
            Assert.Equal(db, CMM.histDB);

            // The first cell is the row's position among the five rows inserted, so rows 2 to 4
            // are listed.
            string[] all = {
                "2|2026/03/01 09:00:00|A1|10.5|N.m|OK",
                "3|2026/03/01 10:00:00||20|in.lb|LO",
                "4|2026/03/01 11:00:00|B2|30|kg.cm|HI" };
            Assert.Equal(all, Inquiry("2026-03-01 08:00", "2026-03-01 12:00", ""));
            // A range given in reverse order must list the same rows.
            Assert.Equal(all, Inquiry("2026-03-01 12:00", "2026-03-01 08:00", ""));
            // A single space matches only the row stored with a null tag.
            Assert.Equal(new[] { all[1] }, Inquiry("2026-03-01 08:00", "2026-03-01 12:00", " "));
            // "A%" matches A1 only inside the range, because the other A1 row lies a day later.
            Assert.Equal(new[] { all[0] }, Inquiry("2026-03-01 08:00", "2026-03-01 12:00", "A%"));
            Assert.Equal(new[] { all[2] }, Inquiry("2026-03-01 08:00", "2026-03-01 12:00", "B2"));
            // "B" alone does not match "B2", so only an explicit "%" widens a tag.
            Assert.Empty(Inquiry("2026-03-01 08:00", "2026-03-01 12:00", "B"));
            Assert.Empty(Ui.Boxes);
        }

        [Fact]
        public void ExportWritesTheGridToANewWorkbookAndRefusesAnExistingName()
        {
            string db = NewDb("export.db");
            Insert(db, "2026-03-01 09:00", "A1", 10.5f, 0, 2);
            Insert(db, "2026-03-01 10:00", "A2", -2f, 1, 1);
            f = Ui.Start();
            OpenHistory(db);
            // The grid is filled first, because the export writes what the grid shows.
            Inquiry("2026-03-01 00:00", "2026-03-01 23:59", "");
            string xlsx = Path.Combine(Ui.Root, "export.xlsx");
            // The export refuses an existing name, so the file is removed before the first export.
            File.Delete(xlsx);

            Ui.Answer = xlsx;
            Ui.Run(() => Ui.Field<Button>(f, "btnExport").PerformClick());
            using (var wb = new XLWorkbook(xlsx))
            {
                IXLWorksheet ws = wb.Worksheets.Single();
                Assert.Equal("Torque Sheet1", ws.Name);
                Assert.Equal(new[] { "#", "Date Time", "Tag", "Measured", "Unit", "Result" }, Enumerable.Range(1, 6).Select(c => ws.Cell(1, c).GetString()));
                Assert.Equal(new[] { "1", "2026/03/01 09:00:00", "A1", "10.5", "N.m", "OK" }, Enumerable.Range(1, 6).Select(c => ws.Cell(2, c).GetString()));
                Assert.Equal(new[] { "2", "2026/03/01 10:00:00", "A2", "-2", "in.lb", "LO" }, Enumerable.Range(1, 6).Select(c => ws.Cell(3, c).GetString()));
                // Only a header and two data rows are written.
                Assert.True(ws.Cell(4, 1).IsEmpty());
            }
            Assert.Empty(Ui.Boxes);

            Ui.Answer = xlsx;
            Ui.Run(() => Ui.Field<Button>(f, "btnExport").PerformClick());
            // A second export to the same name only shows this message and leaves the workbook
            // with one sheet.
            Assert.Equal(new[] { "File Existed, Please Input File Name Again!" }, Ui.Boxes);
            using (var wb = new XLWorkbook(xlsx)) Assert.Single(wb.Worksheets);

            // Calling exportExcel directly on an existing workbook adds a second numbered sheet
            // instead of replacing the first.
            Ui.Call(f, "exportExcel", xlsx);
            using (var wb = new XLWorkbook(xlsx)) Assert.Equal(new[] { "Torque Sheet1", "Torque Sheet2" }, wb.Worksheets.Select(w => w.Name));
        }

        [Fact]
        public void NewHistoryFileHoldsAppInfoAndValidDbRefusesOthers()
        {
            string db = NewDb("fresh.db");
            Assert.Equal(new[] { "appInfo", "tags", "torx" }, Ui.Tables(db));
            // A new file records the application name TReader, version 102, build 68 and database
            // version 100.
            Assert.Equal(new object[] { "TReader", 102L, 68L, 100L }, Ui.Rows(db, "SELECT appName, appVer, appBuild, dbVer FROM appInfo").Single());
            Assert.True(Ui.Run(() => eqdb.validDB(db)));

            // Three files are each spoiled in one way: the wrong application name, an older
            // database version, or no torx table.
            Ui.Rows(NewDb("other.db"), "UPDATE appInfo SET appName = 'Other'");
            Ui.Rows(NewDb("old.db"), "UPDATE appInfo SET dbVer = 99");
            Ui.Rows(NewDb("notable.db"), "DROP TABLE torx");
            Assert.False(Ui.Run(() => eqdb.validDB(Path.Combine(Ui.Root, "other.db"))));
            Assert.False(Ui.Run(() => eqdb.validDB(Path.Combine(Ui.Root, "old.db"))));
            // The first two are refused without a message; only the missing table produces one.
            Assert.Empty(Ui.Boxes);
            Assert.False(Ui.Run(() => eqdb.validDB(Path.Combine(Ui.Root, "notable.db"))));
            Assert.Single(Ui.Boxes);
        }

        [Fact]
        public void DefaultDbReusesAValidRememberedFileElseCreatesAFreeName()
        {
            // Removes files left by earlier runs so that ttreader.db is the first free name.
            foreach (string old in Directory.GetFiles(Ui.Root, "home\\ttreader*")) File.Delete(old);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string valid = NewDb("remembered.db");
            eqdb.setGetDefaultDB(valid);
            Assert.Equal(valid, Ui.Run(() => eqdb.defaultDB()));

            Ui.Rows(valid, "UPDATE appInfo SET dbVer = 99");
            // Once the remembered file fails validDB, the free name ttreader.db in the home folder
            // is used.
            Assert.Equal(home + "\\ttreader.db", Ui.Run(() => eqdb.defaultDB()));
            eqdb.setGetDefaultDB(valid);
            // ttreader.db now exists, so the next free name is ttreader1.db.
            Assert.Equal(home + "\\ttreader1.db", Ui.Run(() => eqdb.defaultDB()));
            // Passing null returns the remembered file, which defaultDB has set to the one it
            // created.
            Assert.Equal(home + "\\ttreader1.db", eqdb.setGetDefaultDB(null));
            Assert.Equal(new[] { "appInfo", "tags", "torx" }, Ui.Tables(home + "\\ttreader1.db"));
        }

        [Fact]
        public void ClickingThePathOpensAnExistingFileAsIsOrCreatesANewOne()
        {
            string other = NewDb("opened.db");
            Ui.Rows(other, "UPDATE appInfo SET appName = 'Other'");
            string created = Path.Combine(Ui.Root, "created.db");
            File.Delete(created);
            f = Ui.Start();

            // A leftover grid row checks that opening a file clears the grid.
            Ui.Run(() => Grid.Rows.Add("9", "", "", "", "", ""));
            OpenHistory(other);
            Assert.Equal(0, Ui.Run(() => Grid.RowCount));
            // An existing file is opened as it is, with nothing rewritten, even when its appName
            // would fail validDB.
            Assert.Equal("Other", Ui.Rows(other, "SELECT appName FROM appInfo").Single()[0]);
            Assert.Equal(other, eqdb.setGetDefaultDB(null));

            // A name that does not exist yet gets a new file with all three tables, and becomes
            // the label text, CMM.histDB and the remembered default.
            OpenHistory(created);
            Assert.Equal(new[] { "appInfo", "tags", "torx" }, Ui.Tables(created));
            Assert.Equal(created, eqdb.setGetDefaultDB(null));
            Assert.Equal(created, Ui.Run(() => Ui.Field<Label>(f, "lbDbPath").Text));
            Assert.Equal(created, CMM.histDB);

            // A name that cannot be created is reported and the current file stays.
            OpenHistory("/proc/new.db");
            Assert.Single(Ui.Boxes);
            Assert.Equal(created, eqdb.setGetDefaultDB(null));
            Assert.Equal(created, CMM.histDB);
        }
    }
}
