/*
 * Drives the program's main window the way its user would, through the shared App fixture. Each
 * test clicks, types and selects controls by name, waits for a text or a message, and then checks
 * both the screen and the simulated board behind the port. Expected texts are looked up by
 * translation key through T, so they follow whichever language is loaded. Steps that change shared
 * state, such as the language, a board field, a check box or the configuration, are undone in
 * finally blocks, so a failing test does not leave the next one in a changed window.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using DevComponents.DotNetBar.Controls;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using SHDaL;
using Xunit;
using static DorlaLio.Tests.App;
using static SH_Entities.EnumObj;

namespace DorlaLio.Tests
{
    /// <summary>
    /// One test a job of the program, each run as its user runs it on the one window, in the order of
    /// their names (they share the window, the port and the board); the rule tests follow (RuleTests.cs).
    /// </summary>
    [Collection("app")]
    [TestCaseOrderer("DorlaLio.Tests.ByName", "DorlaLio.Tests")]
    public partial class JobTests
    {
        readonly App app;
        /// <summary>
        /// The fixture's simulated board: tests set its fields to stage what the window reads, and
        /// read them back to see what the window wrote.
        /// </summary>
        readonly BmsDevice.BmsBoard board;

        /// <summary>
        /// Runs before every test, because xUnit makes a new instance for each test while the
        /// fixture lives on: it logs in at the highest level, sets Ask back to Cancel so a
        /// confirmation only goes through where a test sets OK itself, and clears Tamper, so no
        /// test inherits an earlier one's settings.
        /// </summary>
        public JobTests(App app)
        {
            this.app = app;
            board = app.Board;
            app.Tamper = null;
            app.Ask = DialogResult.Cancel;
            app.Login(SuperAdmin);
            app.Clear();
        }

        ComboBox Combo(string name) => app.C<ComboBox>(name);

        /// <summary>
        /// Checks the startup window: the translated title and button texts, each of the eight
        /// buttons opening its page, and how an RS232 window differs from the fixture's RS485 one
        /// in its address label and box.
        /// </summary>
        [Fact]
        public void J01_Start_ShowsTranslatedWindow_EachButtonItsPage_Rs232ShowsPack()
        {
            Assert.True(app.Shows("tableLayoutPanel37"));
            string title = app.Ui(() => app.Main.Text);
            Assert.Equal(Translate.UiList.Find(l => l.ControlFullName == "FrmMain").Msg, title);
            for (int k = 1; k <= 8; k++)
            {
                Assert.Equal(Translate.UiList.Find(l => l.ControlFullName == "FrmMain.Btn" + k).Msg, app.Text("Btn" + k));
                app.Page(k);
            }
            // On the fixture's window the address label uses key 602 and the main address box is
            // hidden.
            Assert.Equal(T(602), app.Text("lblDisplayAddr"));
            Assert.False(app.Shows("TxtMainAddr"));

            // A second window over RS232 switches both label keys, shows the address box and lists
            // addresses starting at 1.
            FrmMain rs232 = app.Another(CommunicationType.RS232);
            Assert.Equal(T(602.4), app.Text("lblDisplayAddr", rs232));
            Assert.Equal(T(4.3), app.Text("lblAdr", rs232));
            Assert.True(app.Shows("TxtMainAddr", rs232));
            Assert.Equal("1", app.Ui(() => app.C<ComboBox>("cmbxAddrFrom", rs232).Items[0]));
            // The extra window is hidden so later tests deal only with the main one.
            app.Ui(() => rs232.ParentForm.Hide());
            Assert.Equal(title, app.Ui(() => app.Shell.Text));   // the title the user sees
        }

        /// <summary>
        /// Each login level shows its own parts: SuperAdmin sees all of these on page 5, Admin
        /// loses Btn6 and button1 but keeps Btn7, User has Btn8, PicPwdOk and an enabled groupBox33
        /// but not Btn7 or groupPanel16, and a wrong password turns those off too and sends the
        /// tabs back to the first page.
        /// </summary>
        [Fact]
        public void J02_Login_LevelsEnableTheirParts_WrongTextTurnsAllOff()
        {
            app.Page(5);
            Assert.True(app.Shows("PicPwdOk") && app.Shows("Btn6") && app.Shows("Btn7") && app.Shows("button44") && app.Shows("button1"));
            app.Login(Admin);
            Assert.True(app.Shows("Btn7") && app.Shows("groupPanel16"));
            Assert.False(app.Shows("Btn6") || app.Shows("button1"));
            app.Login(User);
            Assert.True(app.Shows("PicPwdOk") && app.Shows("Btn8") && app.Ui(() => app.C("groupBox33").Enabled));
            Assert.False(app.Shows("Btn7") || app.Shows("groupPanel16"));
            app.Login("wrong");
            Assert.False(app.Shows("PicPwdOk") || app.Shows("Btn8") || app.Ui(() => app.C("groupBox33").Enabled));
            Assert.Equal(0, app.Ui(() => app.C<TabControl>("tabControl1").SelectedIndex));
        }

        /// <summary>
        /// Switching to 中文(简体) retranslates the loaded tables, the buttons and the title, while the
        /// port button shows whichever of its two texts fits the port's state.
        /// </summary>
        [Fact]
        public void J03_Language_SwitchesEveryText()
        {
            string english = app.Text("Btn1"), englishPort = app.Text("btnOpenOrClose");
            try
            {
                app.Select("cmbLanguage", "中文(简体)");
                Assert.Equal("中文(简体)", Translate.ToolLanguageName);
                string chinese = Translate.UiList.Find(l => l.ControlFullName == "FrmMain.Btn1").Msg;
                Assert.NotEqual(english, chinese);
                app.See("Btn1", chinese);
                Assert.Equal(Translate.UiList.Find(l => l.ControlFullName == "FrmMain").Msg, app.Ui(() => app.Main.Text));
                Assert.Contains(app.Text("btnOpenOrClose"), new[] { T(1), T(2) });
                Assert.NotEqual(englishPort, app.Text("btnOpenOrClose"));
            }
            finally
            {
                // English is restored even after a failure, so every later test runs in the
                // language this test started in.
                app.Select("cmbLanguage", "English");
            }
            // After switching back, both texts must equal the ones read before the switch, so
            // nothing was left in Chinese.
            app.See("Btn1", english);
            app.See("btnOpenOrClose", englishPort);
        }

        /// <summary>
        /// Opening with no port selected fails with message 65 and leaves the button closed; with a
        /// port, both combos lock while it is open and unlock once it is closed.
        /// </summary>
        [Fact]
        public void J04_SerialPort_OpensAndCloses_NoPortFails()
        {
            // Monitoring is stopped and the port closed first (T(2) is the button text while
            // open), so the test starts from a closed port whatever ran before.
            app.Monitor(false);
            if (app.Text("btnOpenOrClose") == T(2)) app.Click("btnOpenOrClose");
            app.See("btnOpenOrClose", T(1));
            app.Ui(() => Combo("cmbPort").SelectedIndex = -1);
            app.Click("btnOpenOrClose");
            app.Expect(T(65));
            Assert.Equal(T(1), app.Text("btnOpenOrClose"));

            app.OpenPort();
            Assert.False(app.Ui(() => app.C("cmbPort").Enabled || app.C("cmbBaudRate").Enabled));
            app.Click("btnOpenOrClose");
            app.See("btnOpenOrClose", T(1));
            Assert.True(app.Ui(() => app.C("cmbPort").Enabled && app.C("cmbBaudRate").Enabled));
        }

        /// <summary>
        /// Shows a monitored pack, stops, then polls an address that never answers, then lets auto
        /// display step through two addresses.
        /// </summary>
        [Fact]
        public void J05_Monitoring_ShowsThePack_Stops_SilentAddressTimesOut_AutoDisplayCycles()
        {
            app.Monitor(false);
            if (app.Text("btnOpenOrClose") == T(2)) app.Click("btnOpenOrClose");
            app.See("btnOpenOrClose", T(1));
            // Listening while the port is closed is refused with message 30.
            app.Click("btnListen");
            app.Expect(T(30));

            // LowSoc is raised to 100 so the board reports the low SOC warning, and it is put back
            // to 10 in finally so later tests see no warning.
            board.LowSoc = 100;
            try
            {
                app.Monitor(true);
                app.Page(1);
                // Waits up to 8 s for the first answers; the bar then shows message 666 in green.
                app.See("prBar", T(666), 8000);
                Assert.Equal(Color.FromArgb(46, 197, 102), app.Ui(() => app.C<ProgressBarX>("prBar").ChunkColor));
                app.See("lblVersion", board.Version);
                app.See("lblBmsSn", board.BmsSn);
                app.See("lblPackSn", board.PackSn);
                // The cell is shown in volts and compared with the board's millivolts within 15
                // mV: 3300 mV shown as 3.30V gives 3.30 × 1000 = 3300.
                app.See("lblVoltCell1", t => t.EndsWith("V") && Math.Abs(double.Parse(t.TrimEnd('V')) * 1000 - board.CellMv[0]) <= 15, board.CellMv[0] + " mV");
                app.See("lblCycle", board.Cycles + "");
                // Design capacity is shown divided by 100 with two decimals, so 10000 reads
                // 100.00Ah.
                app.See("lblDesignCap", (board.DesignCap / 100).ToString("0.00") + "Ah");
                app.See("txtWarnig", t => t.Contains(T(164.13)), "the low SOC warning");
            }
            finally { board.LowSoc = 10; }

            app.Click("btnListen");
            app.See("btnListen", T(3));
            Assert.Equal(T(4), app.Text("prBar"));

            app.Monitor(true, 1, 1);   // nothing answers address 1
            // Within 10 s the bar shows message 79 in red, the state for an address that gave no
            // answer.
            app.See("prBar", T(79), 10000);
            Assert.Equal(Color.Red, app.Ui(() => app.C<ProgressBarX>("prBar").ChunkColor));

            // Polling addresses 0 and 1 with auto display on, the shown address must step to 1 and
            // back to 0, each within 8 s.
            app.Monitor(true, 0, 1);
            app.Ui(() => app.C<CheckBox>("chkIsAutoDisplay").Checked = true);
            try
            {
                app.See("cmbxDisplayAddr", "1", 8000);
                app.See("cmbxDisplayAddr", "0", 8000);
            }
            finally { app.Ui(() => app.C<CheckBox>("chkIsAutoDisplay").Checked = false); }
            app.Monitor(false);
        }

        /// <summary>
        /// Export before anything is stored warns with 660; with automatic storage on, rows reach
        /// both the list and the database table named on screen, export to an .xls that repeats
        /// them, and clearing empties the list.
        /// </summary>
        [Fact]
        public void J06_RealtimeRecord_ListsStoresAndExports_NothingToExportWarns()
        {
            app.Page(2);
            app.Click("Btn_SaveMonitoringData");
            app.Expect(T(660));

            app.Monitor(true);
            app.Ui(() => app.C<CheckBox>("chk_AutomaticStorage").Checked = true);
            // This table name matters later: J07 uses it as the table in use.
            string table = app.Text("lblRealTbName");
            Assert.NotEqual("", table);
            var list = app.C<ListView>("Lw_data");
            Assert.True(Until(() => app.Ui(() => list.Items.Count) >= 2, 8000), "no rows listed");
            Assert.Equal(T(601), app.Ui(() => list.Columns[0].Text));
            Assert.Equal("0", app.Ui(() => list.Items[0].SubItems[1].Text));
            app.See("lblHasRecordCount", t => t.StartsWith("(") && int.Parse(t.Trim('(', ')')) >= 1, "a count");
            bool end = false;
            // Page 0 of the same table is read straight from the database, so the check does not
            // rely on the list alone.
            Assert.True(new SH_DbHelper(table).GetDatas(0, ref end).Rows.Count >= 1);

            string file = Out("realtime.xls");
            // FileName is the path handed to the next file dialog, so the export lands where the
            // test reads it back.
            app.FileName = file;
            app.Click("Btn_SaveMonitoringData");
            app.Expect(T(39.1));
            using (var fs = File.OpenRead(file))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                Assert.Equal(T(601), sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("0", sheet.GetRow(1).GetCell(1).StringCellValue);
            }
            // Exporting must leave automatic storage on.
            Assert.True(app.Ui(() => app.C<CheckBox>("chk_AutomaticStorage").Checked));

            // Storage is turned off before clearing, so monitoring cannot refill the list before
            // it is checked for zero rows.
            app.Ui(() => app.C<CheckBox>("chk_AutomaticStorage").Checked = false);
            app.Click("btn_ClearRealTimeData");
            app.Expect(T(660.1));
            Assert.True(Until(() => app.Ui(() => list.Items.Count) == 0));
            app.Monitor(false);
        }

        /// <summary>
        /// Uses the table J06 left in use and a spare one made directly: export with nothing
        /// selected (659.1) and deleting the table in use (304) are refused, export writes
        /// translated headers, and deleting the spare after confirmation removes it from both the
        /// list and the database.
        /// </summary>
        [Fact]
        public void J07_StoredTables_ListedExportedDeleted_InUseAndNoneSelectedRefused()
        {
            string inUse = app.Text("lblRealTbName");
            Assert.NotEqual("", inUse);
            // The spare table gets one row through the data helper, so only its listing and
            // deletion go through the window.
            new SH_DbHelper("spare").InsertRows(new List<Dictionary<double, string>> { new Dictionary<double, string> { { 601, "x" }, { 602, "1" } } });
            app.Page(8);
            var lst = app.C<ListBox>("lstTableNames");
            Assert.True(Until(() => app.Ui(() => lst.Items.Contains(inUse) && lst.Items.Contains("spare"))), "tables not listed");

            app.Ui(() => lst.SelectedIndex = -1);
            app.Click("button30");
            app.Expect(T(659.1));
            app.Ui(() => lst.SelectedItem = inUse);
            app.Click("btnDeletetb");
            app.Expect(T(304));

            string file = Out("table.xls");
            app.FileName = file;
            app.Click("button30");
            app.Expect(T(39.1));
            using (var fs = File.OpenRead(file))
            {
                IRow head = new HSSFWorkbook(fs).GetSheetAt(0).GetRow(0);
                Assert.Equal(T(601), head.GetCell(0).StringCellValue);
                // Header cells are the translated column keys, here key 612.01 in column 4.
                Assert.Equal(T(612.01), head.GetCell(4).StringCellValue);
            }

            app.Ui(() => lst.SelectedItem = "spare");
            // OK answers only this deletion's confirmation; the constructor sets Cancel again for
            // the next test.
            app.Ask = DialogResult.OK;
            app.Click("btnDeletetb");
            app.Expect(T(303));
            Assert.True(Until(() => !app.Ui(() => lst.Items.Contains("spare"))), "still listed");
            Assert.DoesNotContain("spare", new SH_DbHelper(null).GetTableNames());
        }

        /// <summary>Every parameter box from ParamSetting.xml's defaults, as an export file holds them.</summary>
        static string DefaultsFile()
        {
            // Each Param named parameterText_N becomes a Param element whose Index is the part
            // after the 14-character prefix and whose text is the default value, so
            // parameterText_24 gives Index 24.
            string file = Out("defaults.xml");
            new XDocument(new XElement("DocumentElement",
                XDocument.Load(Path.Combine(Bin, "Files", "XML", "ParamSetting.xml")).Descendants("Param")
                    .Where(p => ((string)p.Attribute("name")).StartsWith("parameterText_"))
                    .Select(p => new XElement("Param", new XAttribute("Index", ((string)p.Attribute("name")).Substring(14)), (string)p.Attribute("default")))))
                .Save(file);
            return file;
        }

        /// <summary>
        /// Imports the defaults file and writes it at once, showing that a write needs no earlier
        /// read from the board.
        /// </summary>
        [Fact]
        public void J08a_Parameters_ImportedThenWritten_BeforeAnyRead()
        {
            app.OpenPort();
            app.Page(6);
            app.FileName = DefaultsFile();
            app.Click("button23");
            app.Expect(T(593));
            // The imported value lands in its box before anything is sent.
            app.See("parameterText_24", "25");
            app.Clear();
            app.Click("button29");
            app.Expect(T(584) + "100%", 10000);
            Assert.Equal(1, board.Field(0xD2, 1));   // 25 % sent in units of 25
        }

        /// <summary>
        /// Reads the board's defaults back, exports and re-imports them, refuses a file without
        /// Index, then writes an edited value and reads it back.
        /// </summary>
        [Fact]
        public void J08b_Parameters_DefaultsReadBack_ExportImport_EditedWriteStored()
        {
            app.OpenPort();
            app.Page(6);
            app.Click("button25");   // the board's defaults, read back
            app.Expect(T(531));
            app.Expect(T(586) + "100%", 10000);
            // Field(0xC0, 1) is shown divided by 1000 with two decimals: 3650 gives 3.65.
            app.See("parameterText_1", (board.Field(0xC0, 1) / 1000d).ToString("f2"));
            // Field(0xCC, 1) is shown divided by 10 less 273: 3230 gives 323 − 273 = 50.
            app.See("parameterText_32", (board.Field(0xCC, 1) / 10 - 273) + "");
            Assert.True(app.Ui(() => app.C<CheckBox>("checkBox1").Checked));

            string file = Out("params.xml");
            app.FileName = file;
            app.Click("button22");
            app.Expect(T(593));
            Assert.True(Until(() => File.Exists(file)));
            // The import must overwrite this edit with the exported board value.
            app.Set("parameterText_1", "3.70");
            app.FileName = file;
            app.Click("button23");
            app.See("parameterText_1", (board.Field(0xC0, 1) / 1000d).ToString("f2"));
            string bad = Out("bad.xml");
            // A Param without Index cannot be matched to a box, and the import is refused with
            // message 65.
            File.WriteAllText(bad, "<Params><Param>3.70</Param></Params>");   // no Index
            app.FileName = bad;
            app.Click("button23");
            app.Expect(T(65));

            app.Set("parameterText_1", "3.60");
            app.Clear();
            app.Click("button29");
            app.Expect(T(584) + "100%", 10000);
            // 3.60 is sent as 3600, the display rule reversed.
            Assert.Equal(3600, board.Field(0xC0, 1));
            app.Click("button28");
            app.Expect(T(586) + "100%", 10000);
            app.See("parameterText_1", "3.60");
        }

        /// <summary>
        /// Each calibration reaches the board as a big-endian two-byte value under its own key; a
        /// value outside the range, or one that is not a number, is refused with a message quoting
        /// the allowed range.
        /// </summary>
        [Fact]
        public void J09_Calibration_SentAndAnswered_BadValueGetsRange()
        {
            app.OpenPort();
            app.Page(5);
            // Emptied so each key checked below holds only this test's writes.
            board.Calibrations.Clear();
            app.Set("textBox65", "3300");
            app.Click("button33");
            app.Expect(T(41));
            Assert.Equal(new byte[] { 0x0C, 0xE4 }, board.Calibrations[0x98]);   // 3300 mV
            app.Set("textBox67", "10000");
            app.Click("button35");
            app.Expect(T(533));
            Assert.Equal(new byte[] { 0x03, 0xE8 }, board.Calibrations[0x9B]);   // 10000 shown, sent in tenths: 1000
            // Range gives the limits the message must quote; 9 lies outside those for total
            // voltage.
            double[] r = Range("TotalVoltage");
            app.Set("textBox66", "9");
            app.Click("button34");
            app.Expect(string.Format(T(513), r[0], r[1]));
            r = Range("LowRangeDsgCurrent");
            app.Set("textBox69", "x");
            app.Click("button38");
            app.Expect(string.Format(T(510), r[0], r[1]));
        }

        /// <summary>
        /// Reads and writes capacities, battery number and codes, checking the code rules: empty,
        /// too long, before the version is known, and repeated.
        /// </summary>
        [Fact]
        public void J10_BatteryData_CapacitiesNumberCodes_CodeRules()
        {
            app.Monitor(false);
            app.OpenPort();
            app.Page(5);
            app.Click("btn_ReadBatteryCapacity");
            // Capacities are shown at ten times the board's value, so writing 90000 below leaves
            // 9000 on the board.
            app.See("textBox70", (board.FullCap * 10) + "");
            app.See("textBox8", (board.DesignCap * 10) + "");
            app.Set("textBox71", "50000");
            app.Set("textBox70", "90000");
            app.Set("textBox8", "100000");
            app.Click("button41");
            app.Expect(T(539));
            Assert.Equal(9000, board.FullCap);
            app.Set("textBox1", "7");
            app.Click("button47");
            app.Expect(T(549));
            Assert.Equal(7, board.BatteryNo);
            app.Click("button36");
            app.Expect(T(533));

            // Ticks make the code new to the database on every run, so the first write is not
            // taken as a repeat.
            string code = "SN" + DateTime.Now.Ticks;
            app.Set("textBox77", "");
            app.Click("button48");
            app.Expect(T(504));
            // Typing 31 characters is refused at once, with no click, and the box keeps only 30.
            app.Set("textBox77", new string('1', 31));
            app.Expect(T(505));
            Assert.Equal(30, app.Text("textBox77").Length);
            // Before monitoring has shown the board's version, writing a valid code gets message
            // 670.
            app.Set("textBox77", code);
            app.Click("button48");
            app.Expect(T(670));

            app.Monitor(true);
            app.See("lblVersion", board.Version);
            app.Click("button48");
            app.Expect(T(551));
            Assert.Equal(code, board.BmsSn);
            // The database keeps the code padded to 30 characters together with the board's
            // version.
            Assert.True(new SH_DbHelper(null).IsSnExist(code.PadRight(30), board.Version));
            app.See("lblVersion", board.Version);   // the code is recorded with the version shown
            app.Click("button48");
            // Writing the same code again gets 669 rather than the success message 551.
            Assert.True(Until(() => app.WasShown(T(669)) || app.WasShown(T(551))), "no answer");
            Assert.True(app.WasShown(T(669)), "written again");

            app.Set("txtPackSN", new string('P', 31));
            app.Click("btnPackSn");
            app.Expect(T(505));
            app.Set("txtPackSN", "PK-1");
            app.Click("btnPackSn");
            app.Expect(T(551));
            Assert.Equal("PK-1", board.PackSn);
            app.Monitor(false);
        }

        /// <summary>
        /// Bytes 0 to 5 of a record are year after 2000, month, day, hour, minute and second: {24,
        /// 3, 5, 9, 7, 1} gives 2024-03-05 09:07:01.
        /// </summary>
        static string RecordTime(byte[] r) => new DateTime(2000 + r[0], r[1], r[2], r[3], r[4], r[5]).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Checks the range rules for a history read, pause and resume, the cell decoding, a read
        /// past the last record, deletion on the board, and export of what the grid still holds.
        /// </summary>
        [Fact]
        public void J11_History_ReadPausedExported_RangeRules_PastTheEnd_Deleted()
        {
            app.OpenPort();
            app.Page(3);
            var grid = app.C<DataGridView>("dataGridView1");
            app.Set("txtStoreBegin", "0");
            app.Click("button24");
            // A begin of 0 is below the allowed range 1 to 65535.
            app.Expect(string.Format(T(651), 1, 65535));
            app.Set("txtStoreBegin", "5");
            app.Set("txtStoreEnd", "3");
            app.Click("button24");
            // A begin after the end gets its own message with the same range.
            app.Expect(string.Format(T(651.1), 1, 65535));

            int n = board.History.Count;
            app.Set("txtStoreBegin", "1");
            app.Set("txtStoreEnd", n + "");
            app.Click("button24");
            Assert.True(Until(() => app.Ui(() => grid.Rows.Count) >= 2), "no records read");
            // button13 pauses the running read: its text becomes 597 and the row count holds for
            // half a second, and the second click resumes until 541 with all n rows.
            app.Click("button13");
            app.See("button13", T(597));
            int rows = app.Ui(() => grid.Rows.Count);
            System.Threading.Thread.Sleep(500);
            Assert.Equal(rows, app.Ui(() => grid.Rows.Count));
            app.Click("button13");
            app.Expect(T(541), 15000);
            Assert.Equal(n, app.Ui(() => grid.Rows.Count));
            byte[] rec = board.History[0];
            Assert.Equal(RecordTime(rec), app.Ui(() => grid.Rows[0].Cells[0].Value + ""));
            // Column 10 is bytes 7 and 8 big-endian: 0x0C, 0xE4 gives 3300.
            Assert.Equal(((rec[7] << 8) | rec[8]) + "", app.Ui(() => grid.Rows[0].Cells[10].Value + ""));
            // Column 26 is bytes 40 and 41 big-endian less 2730, in tenths: 0x0B4A = 2890 gives
            // 16.0.
            Assert.Equal(((((rec[40] << 8) | rec[41]) - 2730) / 10.0).ToString("f1"), app.Ui(() => grid.Rows[0].Cells[26].Value + ""));

            // Reading past the board's last record stops with 502 after the two records that
            // exist, n − 1 and n.
            app.Set("txtStoreBegin", (n - 1) + "");
            app.Set("txtStoreEnd", "65535");
            app.Click("button24");
            app.Expect(T(502));
            Assert.Equal(2, app.Ui(() => grid.Rows.Count));
            // The first of those rows is kept now because the deletion below empties the board's
            // history, while the grid keeps it for the export.
            rec = board.History[n - 2];
            // A request sent while the read winds down is refused (668).
            Assert.True(Until(() => !Field<bool>(app.Main, "IsHistoryGetting"), 10000), "history read still running");

            // A confirmed deletion reports 303.1 and then 553, and leaves the board with no
            // records.
            app.Ask = DialogResult.OK;
            app.Click("button27");
            app.Expect(T(303.1));
            app.Expect(T(553));
            Assert.Empty(board.History);

            string file = Out("history [board 1].xls");   // brackets, which a sheet name may not hold
            app.FileName = file;
            app.Click("button26");
            app.Expect(T(39.1));
            using (var fs = File.OpenRead(file))
                Assert.Equal(RecordTime(rec), new HSSFWorkbook(fs).GetSheetAt(0).GetRow(1).GetCell(0).StringCellValue);
        }

        /// <summary>
        /// Reads and writes the board clock, the two stored times and the interval, refuses a bad
        /// date and an empty interval, and lets monitoring correct the clock by itself.
        /// </summary>
        [Fact]
        public void J12_TimeAndInterval_ReadWritten_AutoTimeWrite_BadDateRefused()
        {
            app.OpenPort();
            app.Page(3);
            // With the board's clock three days behind, a read shows its date, and writing the PC
            // time brings the offset within 2 s.
            board.ClockOffset = TimeSpan.FromDays(-3);
            app.Click("button4");
            app.See("label182", t => t.StartsWith(board.DeviceTime.ToString("yyyy-MM-dd")), "the board's date");
            app.Click("button12");
            app.Expect(T(543));
            Assert.True(Math.Abs(board.ClockOffset.TotalSeconds) < 2);

            app.Set("textBox11", "2024-03-05 09:07:01");
            app.Click("button15");
            app.Expect(T(559));
            // Each box is emptied before its read, so the read can only pass by filling it back.
            app.Set("textBox11", "");
            app.Click("button14");
            app.See("textBox11", "2024-03-05 09:07:01");
            app.Set("textBox12", "2025-12-31 23:59:58");
            app.Click("button17");
            app.Expect(T(563));
            app.Set("textBox12", "");
            app.Click("button16");
            app.See("textBox12", "2025-12-31 23:59:58");
            app.Set("textBox11", "not a date");
            app.Click("button15");
            app.Expect(T(139));

            // An empty interval is refused with 598; 15 is written, then read back with textBoxX3
            // showing ON.
            app.Select("comboBox1", "");
            app.Click("button19");
            app.Expect(T(598));
            app.Select("comboBox1", "15");
            app.Click("button19");
            app.Expect(T(555));
            Assert.Equal(15, board.Interval);
            app.Select("comboBox1", "");
            app.Click("button18");
            app.See("textBoxX3", "ON");
            Assert.Equal("15", app.Ui(() => Combo("comboBox1").Text));

            // Five hours off; with auto-write checked, monitoring alone must correct the clock
            // within 8 s.
            board.ClockOffset = TimeSpan.FromHours(-5);
            app.Ui(() => app.C<CheckBox>("chkBmsTimeAutoWrite").Checked = true);
            try
            {
                app.Monitor(true);
                Assert.True(Until(() => Math.Abs(board.ClockOffset.TotalSeconds) < 2, 8000), "time not written automatically");
            }
            finally { app.Ui(() => app.C<CheckBox>("chkBmsTimeAutoWrite").Checked = false); }
            app.Monitor(false);
        }

        /// <summary>
        /// Switches the five outputs and checks their state labels, then the single-value commands,
        /// the start current range and the test mode.
        /// </summary>
        [Fact]
        public void J13_BoardControls_SwitchAndShowState_NoValueRefused()
        {
            app.OpenPort();
            app.Page(5);
            foreach (var (button, state) in new[] { ("button2", "lblDI1State"), ("button3", "lblDI2State"), ("button5", "lblMainPvState"), ("button6", "lblBackup1State"), ("button11", "lblPowerDrawState") })
            {
                // Each switch starts OFF in its Tag, and one click turns it ON and sets its state
                // label to 599.
                Assert.Equal("OFF", app.Ui(() => app.C(button).Tag + ""));
                app.Click(button);
                Assert.True(Until(() => app.Ui(() => app.C(button).Tag + "") == "ON"), button + " not on");
                app.See(state, T(599));
            }
            // A second click on button2 turns DI1 back off: the board's bit 0x02 clears while
            // relay bits 0x01 and 0x04 stay set.
            app.Click("button2");
            app.See("lblDI1State", T(600));
            Assert.Equal(0, board.DiState & 0x02);
            Assert.Equal(0x05, board.Relays & 0x05);

            app.Clear();
            app.Click("button7");
            app.Expect(T(59));
            Assert.Equal(1, board.Mains);
            // No selection is refused with 598; Low writes 9 to the board.
            app.Ui(() => Combo("comboBox3").SelectedIndex = -1);
            app.Click("button21");
            app.Expect(T(598));
            app.Select("comboBox3", "Low");
            app.Click("button21");
            app.Expect(T(179));
            Assert.Equal(9, board.ChargeLimit);
            app.Select("comboBox5", "3");
            app.Click("button20");
            app.Expect(T(180));
            Assert.Equal(3, board.IntermittentThreshold);
            app.Select("comboBox4", "1");
            app.Click("button10");
            app.Expect(T(545));
            Assert.Equal(1, board.PowerOnSetting);

            app.Click("btnStartCurrentRead");
            app.See("cmbxStartCurrent", board.StartCurrent + "");
            // Both a non-number and a value above 655 get the range message for 0 to 655.
            foreach (string bad in new[] { "x", "656" })
            {
                app.Set("cmbxStartCurrent", bad);
                app.Click("btnStartCurrentSet");
                app.Expect(string.Format(T(651.2), 0, 655));
            }
            app.Set("cmbxStartCurrent", "250");
            app.Click("btnStartCurrentSet");
            Assert.True(Until(() => board.StartCurrent == 250));
            app.Click("button8");
            Assert.True(Until(() => board.TestMode));
            app.Clear();
            app.Click("button1");
            app.Expect(T(567));
        }

        /// <summary>
        /// Item 0 in either list is refused with 598, items 2 are written by their Id, and a read
        /// selects the items whose Ids the board holds.
        /// </summary>
        [Fact]
        public void J14_InverterProtocol_SetStored_ReadSelected_EmptyRefused()
        {
            app.OpenPort();
            app.Page(4);
            var can = app.C<ComboBox>("CmbxCanProtocol");
            var rs485 = app.C<ComboBox>("CmbxInterver485Protocol");
            // The lists fill after the page opens, so the test waits until each holds more than
            // two items.
            Assert.True(Until(() => app.Ui(() => can.Items.Count > 2 && rs485.Items.Count > 2)), "no protocols listed");
            app.Ui(() => { can.SelectedIndex = 0; rs485.SelectedIndex = 1; });
            app.Click("BtnInterverProtocolSet");
            app.Expect(T(598));

            var p = app.Ui(() => new[] { (TelsaTec.InterverProtocolInfo)can.Items[2], (TelsaTec.InterverProtocolInfo)rs485.Items[2] });
            app.Ui(() => { can.SelectedIndex = 2; rs485.SelectedIndex = 2; });
            app.Click("BtnInterverProtocolSet");
            app.Expect(T(545));
            Assert.Equal(new[] { p[0].Id, p[1].Id }, new int[] { board.CanProtocol, board.Rs485Protocol });

            var q = app.Ui(() => new[] { (TelsaTec.InterverProtocolInfo)can.Items[1], (TelsaTec.InterverProtocolInfo)rs485.Items[1] });
            board.CanProtocol = (byte)q[0].Id;
            board.Rs485Protocol = (byte)q[1].Id;
            app.Click("BtnInterverProtocolGet");
            // Ids are formatted X2 and followed by H, so an Id of 10 reads 0AH.
            app.Expect(T(541) + string.Format(" CAN={0:X2}H,RS485={1:X2}H", q[0].Id, q[1].Id));
            Assert.True(Until(() => app.Ui(() => can.SelectedIndex == 1 && rs485.SelectedIndex == 1)), "board's protocols not selected");
        }

        /// <summary>
        /// With chkShowCmd checked, a read logs the sent frame and its reply as two rows;
        /// unchecked, the same read adds none.
        /// </summary>
        [Fact]
        public void J15_CommandLog_ShowsRequestAndReply()
        {
            app.OpenPort();
            app.Page(5);
            var grid = app.C<DataGridView>("gridVwSendAndRec");
            app.Ui(() => app.C<CheckBox>("chkShowCmd").Checked = true);
            try
            {
                int before = app.Ui(() => grid.Rows.Count);
                app.Click("btnStartCurrentRead");
                Assert.True(Until(() => app.Ui(() => grid.Rows.Count) >= before + 2), "no rows logged");
                // Cells: 1 is the direction arrow, 2 the frame bytes in hex, 3 the command and,
                // for the reply, 4 the result text.
                string[] sent = app.Ui(() => grid.Rows[before].Cells.Cast<DataGridViewCell>().Select(c => c.Value + "").ToArray());
                string[] got = app.Ui(() => grid.Rows[before + 1].Cells.Cast<DataGridViewCell>().Select(c => c.Value + "").ToArray());
                Assert.Equal(new[] { "↘", "DCH" }, new[] { sent[1], sent[3] });
                Assert.StartsWith("7E 31 32 30 30 34 36 44 43 ", sent[2]);   // ~1200 46 DC
                Assert.Equal(new[] { "↗", "DCH", T(586) }, new[] { got[1], got[3], got[4] });
                Assert.EndsWith(" 0D ", got[2]);
            }
            finally { app.Ui(() => app.C<CheckBox>("chkShowCmd").Checked = false); }
            // Counted after unchecking, so the read below must leave the count unchanged.
            int after = app.Ui(() => grid.Rows.Count);
            app.Clear();
            app.Click("btnStartCurrentRead");
            app.Expect(T(586));
            Assert.Equal(after, app.Ui(() => grid.Rows.Count));
        }

        /// <summary>
        /// Params1=up opens a window with only Btn7, tab index 6 and tool name 0.002; with Params1
        /// missing, the window still opens normally on page 1.
        /// </summary>
        [Fact]
        public void J16_UpgradeOnlyMode_OnlyTheUpgradePage()
        {
            // Mono hands out a fresh read-only copy of appSettings at each call, so its loaded App.config
            // is edited in memory instead, as if the file said Params1=up.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            KeyValueConfigurationElement params1 = Field<Configuration>(system, "cfg").AppSettings.Settings["Params1"];
            // Set back in finally right after the window is built, so later windows see the value
            // empty again.
            params1.Value = "up";
            FrmMain up;
            try { up = app.Another(CommunicationType.RS485); }
            finally { params1.Value = ""; }
            try
            {
                for (int k = 1; k <= 8; k++) Assert.Equal(k == 7, app.Shows("Btn" + k, up));
                Assert.Equal(6, app.Ui(() => app.C<TabControl>("tabControl1", up).SelectedIndex));
                Assert.False(app.Shows("tableLayoutPanel37", up));
                Assert.False(app.Shows("pictureBox1", up.ParentForm));
                Assert.Equal(T(0.002), app.Text("LblToolsName", up.ParentForm));
                Assert.True(app.Shows("TxtPwd", up));
                // Typing the admin password into TxtShPwd hides TxtPwd and copies the text into
                // the upgrade form's own box.
                app.Ui(() => app.C<Control>("TxtShPwd", up).Text = Admin);
                Assert.False(app.Shows("TxtPwd", up));
                Assert.Equal(Admin, app.Ui(() => up.UpFrm.TxtPwd.Text));
            }
            finally { app.Ui(() => up.ParentForm.Hide()); }

            KeyValueConfigurationCollection settings = Field<Configuration>(system, "cfg").AppSettings.Settings;
            // With the key removed the window must still start on page 1; the key is added back
            // empty afterwards.
            settings.Remove("Params1");
            FrmMain plain;
            try { plain = app.Another(CommunicationType.RS485); }
            finally { settings.Add("Params1", ""); }
            try { Assert.Equal(Color.DodgerBlue, app.Ui(() => app.C<Button>("Btn1", plain).BackColor)); }   // page 1 shown
            finally { app.Ui(() => plain.ParentForm.Hide()); }
        }
    }
}
