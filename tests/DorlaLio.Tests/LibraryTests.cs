/*
 * Tests the library parts directly, without the window: frame building and checking in
 * FrameSetting, the SQLite data helper for record tables and stored codes, the protocol list
 * helper, and loading translations from the Excel sheet. The database and translation tests use
 * files under App.Bin, which each class's constructor checks is set. Tests that change shared
 * state, namely the loaded language or the shipped sheet, put it back in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DorlaLio.Common;
using NPOI.HSSF.UserModel;
using SHDaL;
using TelsaTec;
using Xunit;

namespace DorlaLio.Tests
{
    public class FrameSettingTests
    {
        [Fact]
        public void GetFrame_BuildsLengthNibbleAndChecksum_CheckDataAcceptsIt()
        {
            // Address 0x01, command 0x42 and version 22: after 0x7E the text reads 22, 01, 46, 42,
            // the length field C004, then the info bytes as hex characters.
            byte[] frame = FrameSetting.GetFrame(new byte[] { 0x01, 0x02 }, 0x01, 0x42, "22");
            string text = Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
            Assert.Equal(0x7E, frame[0]);
            Assert.Equal(0x0D, frame[frame.Length - 1]);
            // 4 info characters: nibble sum 4, check nibble (~4 + 1) & 0xF = C.
            Assert.StartsWith("220146" + "42" + "C004" + "0102", text);
            Assert.True(FrameSetting.CheckData(frame));
            // frame[8] is the second character of the command field; changing it from 2 to 3
            // breaks the checksum, so CheckData refuses the frame.
            frame[8] = (byte)'3';
            Assert.False(FrameSetting.CheckData(frame));
        }

        [Fact]
        public void GetFrame_LengthWhoseCheckNibbleIsZero_ChecksumBelow0x1000_KeepTheirFourDigits()
        {
            // 23 info bytes: 46 = 0x02E characters, nibble sum 16, check nibble 0: the field reads "002E".
            byte[] frame = FrameSetting.GetFrame(new byte[23], 0x00, 0xB3, "12");
            Assert.Equal("002E", Encoding.ASCII.GetString(frame, 9, 4));
            // One start byte, 12 header characters, 4 checksum characters and one end byte make
            // 18, plus the 46 info characters.
            Assert.Equal(18 + 46, frame.Length);
            // 435 bytes of 0xFF: the characters sum to 0xF047, so the checksum is 0x0FB9.
            frame = FrameSetting.GetFrame(Enumerable.Repeat((byte)0xFF, 435).ToArray(), 0x00, 0x42, "12");
            Assert.Equal("0FB9", Encoding.ASCII.GetString(frame, frame.Length - 5, 4));
            Assert.True(FrameSetting.CheckData(frame));
        }
    }

    public class DbTests
    {
        public DbTests() => Assert.NotNull(App.Bin);   // the base folder as the program sees it

        /// <summary>
        /// Each row keys its values by translation key; 612.01 becomes column Column612_01, as the
        /// column check below shows.
        /// </summary>
        static Dictionary<double, string> Row(int i) =>
            new Dictionary<double, string> { { 601, "2024-01-01 00:00:" + i }, { 602, i + "" }, { 612.01, "3300" } };

        [Fact]
        public void InsertRows_TableFromFirstRowKeys_ListedReadPagedRemoved_FailedInsertGivesMinus100()
        {
            string t = "lib" + DateTime.Now.Ticks;
            // InsertRows returns the number of rows stored and builds the table from the first
            // row's keys.
            Assert.Equal(2, new SH_DbHelper(t).InsertRows(new List<Dictionary<double, string>> { Row(0), Row(1) }));
            List<string> names = new SH_DbHelper(null).GetTableNames();
            Assert.Contains(t, names);
            // The table of stored codes is not listed among the record tables.
            Assert.DoesNotContain("BMS_SN_Record", names);
            DataTable top = new SH_DbHelper(t).GetData_Top10();
            Assert.Equal(new[] { "Column601", "Column602", "Column612_01" }, top.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(1, Convert.ToInt32(top.Rows[1]["Column602"]));

            using (var db = new SQLiteConnection("Data Source=" + Path.Combine(App.Bin, "Files", "DB", "RecordData.db") + ";Version=3;"))
            {
                db.Open();   // 10001 rows in all, in one go
                new SQLiteCommand($"with recursive n(i) as (select 2 union all select i + 1 from n where i < 10000) insert into [{t}] select 'x', i, '3300' from n;", db).ExecuteNonQuery();
            }
            // Top10 stops at 10 rows; GetDatas reads 10000 rows a page, so page 0 is full and not
            // the end, while page 1 holds only the last row, i = 10000, read back with a trailing
            // space, and sets end.
            Assert.Equal(10, new SH_DbHelper(t).GetData_Top10().Rows.Count);
            bool end = false;
            Assert.Equal(10000, new SH_DbHelper(t).GetDatas(0, ref end).Rows.Count);
            Assert.False(end);
            Assert.Equal("10000 ", new SH_DbHelper(t).GetDatas(1, ref end).Rows[0]["Column602"]);
            Assert.True(end);

            // Key 613 is not a column of this table, so the insert fails and returns −100.
            Assert.Equal(-100, new SH_DbHelper(t).InsertRows(new List<Dictionary<double, string>> { new Dictionary<double, string> { { 601, "x" }, { 613, "y" } } }));

            Assert.True(new SH_DbHelper(null).RemoveTable(t));
            Assert.DoesNotContain(t, new SH_DbHelper(null).GetTableNames());
            // Once the table is removed, reading it gives null.
            Assert.Null(new SH_DbHelper(t).GetData_Top10());
        }

        [Fact]
        public void BmsSn_RecordedPerVersion()
        {
            string sn = "LIB" + DateTime.Now.Ticks;
            // A code counts as recorded only together with the version it was stored under.
            Assert.False(new SH_DbHelper(null).IsSnExist(sn, "V1"));
            Assert.True(new SH_DbHelper(null).AddBmsSn(sn, "V1"));
            Assert.True(new SH_DbHelper(null).IsSnExist(sn, "V1"));
            Assert.False(new SH_DbHelper(null).IsSnExist(sn, "V2"));
        }

        [Fact]
        public void SysHelper_ListsDefaultFirst_AddsFindsDeletes()
        {
            // The first item is the default entry with no type, and every later one has the type
            // asked for.
            List<InterverProtocolInfo> can = new SH_SysHelper().GetList("CAN");
            Assert.Null(can[0].TypeName);
            Assert.True(can.Count > 1 && can.Skip(1).All(p => p.TypeName == "CAN"));
            var sys = new SH_SysHelper();
            Assert.False(sys.IsInterverExist("7F", "CAN"));
            Assert.True(sys.Add(new InterverProtocolInfo { TypeName = "CAN", Hex = "7F", EnName = "Test", CnName = "测试" }));
            Assert.True(sys.IsInterverExist("7F", "CAN"));
            Assert.False(sys.IsInterverExist("7F", "RS485"));
            InterverProtocolInfo added = sys.GetList("CAN").Single(p => p.Hex == "7F");
            // DisplayName joins the English and Chinese names as English(Chinese).
            Assert.Equal("Test(测试)", added.DisplayName);
            // DeleteItem takes the Id as a string.
            Assert.True(sys.DeleteItem(added.Id + ""));
            Assert.False(sys.IsInterverExist("7F", "CAN"));
        }
    }

    public class TranslateTests
    {
        public TranslateTests() => Assert.NotNull(App.Bin);

        [Fact]
        public void Load_TakesTheLanguageColumn_DecimalKeys_UiOnlyRowsOutOfMessages_UnknownKeyBlanks()
        {
            // The language in use is saved and reloaded in finally, falling back to English when
            // none was loaded.
            string was = Translate.ToolLanguageName;
            try
            {
                Translate.Load_Translate("中文(简体)");
                // The language list holds the sheet's language columns, Chinese first.
                Assert.Equal(new[] { "中文(简体)", "English" }, Translate.TranslateAs_List);
                string zh = Translate.GetText(612.01);
                Translate.Load_Translate("English");
                string en = Translate.GetText(612.01);
                Assert.True(zh.Any(c => c > 127) && en.Length > 0 && en.All(c => c < 128), zh + " / " + en);
                // 612.01 and 612.1 are separate keys with different texts.
                Assert.NotEqual(Translate.GetText(612.01), Translate.GetText(612.1));
                Assert.Contains(Translate.UiList, m => m.ControlFullName == "FrmMain.button2");
                Assert.DoesNotContain(Translate.MsgList, m => m.Key == 0);

                var label = new Label { Text = "x" };
                // Passing a control sets its text and stores the key in its Tag as a double; an
                // unknown key blanks the text and clears the Tag.
                Assert.Equal(Translate.GetText(666), Translate.GetText(666, null, label));
                Assert.Equal(666d, label.Tag);
                Translate.GetText(99999, null, label);
                Assert.Equal("", label.Text);
                Assert.Null(label.Tag);
            }
            finally { Translate.Load_Translate(was == "" ? "English" : was); }
        }

        [Fact]
        public void Load_KeyStoredAsText_RowWithoutType_UiOnlyKeyKeptOnSecondPass()
        {
            string file = Path.Combine(App.Bin, "Files", "Translate", "Translate.xls");
            // The shipped sheet is kept in memory and written back in finally, because this test
            // replaces it on disk.
            byte[] shipped = File.ReadAllBytes(file);
            string was = Translate.ToolLanguageName;
            try
            {
                var wb = new HSSFWorkbook();
                var sheet = wb.CreateSheet();
                // A header with two language columns, a row with only a key, a msg row whose key
                // is text, and a ui row for control F.lbl.
                var rows = new object[][]
                {
                    new object[] { "Key", "Type", "Control", "Note", "中文(简体)", "English" },
                    new object[] { 7001d },                                  // no type cell
                    new object[] { "7002", "msg", "", "", "二", "Two" },    // key typed as text
                    new object[] { 7003d, "ui", "F.lbl", "", "三", "Three" },
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    var row = sheet.CreateRow(i);
                    for (int j = 0; j < rows[i].Length; j++)
                        if (rows[i][j] is double v) row.CreateCell(j).SetCellValue(v); else row.CreateCell(j).SetCellValue((string)rows[i][j]);
                }
                using (var fs = File.Create(file)) wb.Write(fs);
                Translate.Load_Translate("English");
                // The key written as text is still found as 7002, and the row with no type does
                // not stop the load.
                Assert.Equal("Two", Translate.GetText(7002));

                var form = new Form { Name = "F" };
                var lbl = new Label { Name = "lbl" };
                form.Controls.Add(lbl);
                // The first pass finds the label by its full name F.lbl and keeps key 7003 in its
                // Tag.
                Translate.Translate_Ui(form, form.Controls);
                Translate.Translate_Ui(form, form.Controls);   // now through the key stored in Tag
                Assert.Equal("Three", lbl.Text);
            }
            finally
            {
                File.WriteAllBytes(file, shipped);
                Translate.Load_Translate(was == "" ? "English" : was);
            }
        }
    }
}
