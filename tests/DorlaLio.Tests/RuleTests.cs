/*
 * Checks the program's rules and error paths by driving its window while rewriting the board's
 * replies on the wire. Tamper is set for a test and reset afterwards, and Board.Rs232 is reset in
 * a finally block, so later tests see unchanged replies. Body, Seal, Info and InfoLength split a
 * reply into its 12-character header and hex INFO, or rebuild one with a valid checksum. Each
 * check presses a button and waits for the text the program shows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BmsDevice;
using Xunit;
using static DorlaLio.Tests.App;

namespace DorlaLio.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on, driven through the window after the jobs.</summary>
    public partial class JobTests
    {
        /// <summary>A reply frame's text between 0x7E and its checksum.</summary>
        static string Body(byte[] frame) => Encoding.ASCII.GetString(frame, 1, frame.Length - 6);

        /// <summary>A frame of that text with its checksum.</summary>
        static byte[] Seal(string body) =>
            Encoding.ASCII.GetBytes("~" + body + ((-body.Sum(c => (int)c)) & 0xFFFF).ToString("X4") + "\r");

        /// <summary>The reply's INFO bytes (its return code must be 0).</summary>
        static byte[] Info(byte[] frame)
        {
            // The first 12 body characters are the header, so INFO starts at index 12 as hex
            // pairs.
            string b = Body(frame).Substring(12);
            return Enumerable.Range(0, b.Length / 2).Select(i => Convert.ToByte(b.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>
        /// For example, a 22-character body holds 5 INFO bytes.
        /// </summary>
        static int InfoLength(byte[] frame) => (Body(frame).Length - 12) / 2;

        [Fact]
        public void R01_Receive_BadLengthCheckChecksumAddressOrShortFrame_Rejected()
        {
            app.OpenPort();
            app.Page(3);
            app.Set("label182", "");
            // Each tamper breaks one part of the reply; every case except the second reseals the
            // frame with Seal, so only the intended part is wrong. Case one adds one to the length
            // field's first hex digit, wrapping F to 0. Case two flips the last checksum digit
            // between '0' and another digit. Case three rewrites the address as 05. Case four
            // encodes b.Length - 10, two more than the INFO after the 12-character header.
            var cases = new (Func<byte[], byte[]> tamper, string shown)[]
            {
                (f => { string b = Body(f); return Seal(b.Substring(0, 8) + ((Convert.ToInt32(b.Substring(8, 1), 16) + 1) & 0xF).ToString("X") + b.Substring(9)); }, "LCHKSUM error"),
                (f => { var g = (byte[])f.Clone(); g[g.Length - 2] = (byte)(g[g.Length - 2] == (byte)'0' ? '1' : '0'); return g; }, "CRC error"),
                (f => { string b = Body(f); return Seal(b.Substring(0, 2) + "05" + b.Substring(4)); }, "ADDR error"),
                (f => { string b = Body(f); return Seal(b.Substring(0, 8) + BmsBoard.LengthField(b.Length - 10).ToString("X4") + b.Substring(12)); }, T(79)),
            };
            foreach (var (tamper, shown) in cases)
            {
                app.Tamper = tamper;
                app.Click("button4");
                app.Expect(shown);
            }
            app.Tamper = null;
            // label182 stays blank, so no rejected reply was decoded.
            Assert.Equal("", app.Text("label182"));
        }

        [Fact]
        public void R02_ReturnCode_NotZero_ShowsItsText_DecodesNothing()
        {
            app.OpenPort();
            app.Page(5);
            // The Tag is kept to show that a failed reply leaves this button's state unchanged.
            string tag = app.Ui(() => app.C("button5").Tag + "");
            foreach (var (button, code, shown) in new[] { ("btnStartCurrentRead", 6, T(686)), ("btnStartCurrentRead", 9, string.Format(T(687), 9)), ("button5", 5, T(685)) })
            {
                app.Set("cmbxStartCurrent", "");
                // The reply has the given return code and no INFO, so nothing could be decoded
                // even if the program tried.
                app.Tamper = f => BmsBoard.Frame("12", 0, (byte)code, null);
                app.Click(button);
                app.Expect(shown);
            }
            app.Tamper = null;
            Assert.Equal("", app.Text("cmbxStartCurrent"));
            Assert.Equal(tag, app.Ui(() => app.C("button5").Tag + ""));
        }

        [Fact]
        public void R03_Monitoring_BoardOfOtherFileCode_NotShown()
        {
            app.Board.Rs232 = true;   // answers 0x11 with RS232-0001
            try
            {
                app.Monitor(true);
                app.Page(1);
                app.See("lblVersion", "");   // the last pack shown is cleared
                // Waits three seconds to show that no pack of the other protocol reaches the page.
                Assert.False(Until(() => app.Text("prBar") == T(666) || app.Text("lblVersion") != "", 3000), "a pack of another protocol was shown");
            }
            finally { app.Board.Rs232 = false; }
            app.Monitor(false);
        }

        [Fact]
        public void R04_Decoders_OptionalPartsLeftOut_NotFittedSensorShownAsDashes()
        {
            app.OpenPort();
            app.Page(6);
            app.Set("parameterText_53", "7");
            app.Tamper = f => InfoLength(f) == 5 ? BmsBoard.Frame("12", 0, 0, Info(f).Take(4).ToArray()) : f;   // 0x9E without its fifth byte
            app.Click("button28");
            app.Expect(T(586) + "100%", 10000);
            app.Tamper = null;
            // The first field still decodes, shown in thousandths with two decimals.
            Assert.Equal((app.Board.Field(0x9E, 0) / 1000d).ToString("f2"), app.Text("parameterText_30"));
            // parameterText_53 keeps the 7 typed above, since the shortened reply left out its
            // byte.
            Assert.Equal("7", app.Text("parameterText_53"));

            app.Tamper = f =>   // 0x31 with the MOS sensor (5th of 6 temperatures) marked not fitted
            {
                if (InfoLength(f) != 72) return f;
                byte[] info = Info(f);
                info[44] = 0x80; info[45] = 0;
                return BmsBoard.Frame("12", 0, 0, info);
            };
            app.Monitor(true);
            app.Page(1);
            app.See("lblMosTemp", "--", 8000);
            app.See("lblEnvTemp", t => t.EndsWith("℃"), "a temperature");
            app.Tamper = null;
            app.Monitor(false);
        }

        [Fact]
        public void R05_ParamsRead_GroupTheBoardLacks_Skipped()
        {
            app.OpenPort();
            app.Page(6);
            // 0xD0 and 0xD6: CID2 invalid
            app.Tamper = f => InfoLength(f) == 7 || InfoLength(f) == 13 && Info(f).SequenceEqual(app.Board.Param(0xD6)) ? BmsBoard.Frame("12", 0, 4, null) : f;
            app.Click("button28");
            app.Expect(T(586) + "100%", 10000);
            app.Tamper = null;
            // The groups refused with return code 4 are skipped, and the read still reaches the
            // later group. The value is divided by 10 and 273 is subtracted, so 2980 shows as 25.
            Assert.Equal((app.Board.Field(0xCE, 1) / 10 - 273) + "", app.Text("parameterText_38"));
        }

        /// <summary>A history record as the board stores it: time, 16 cells, 6 temperatures, current, voltage, capacities, status.</summary>
        static byte[] Record(int minute)
        {
            // The grid shows these as 2024-03-05 09:MM:01, so the bytes hold year minus 2000,
            // month, day, hour, minute and second. The 16 after them is the cell count.
            var b = new List<byte> { 24, 3, 5, 9, (byte)minute, 1, 16 };
            // 0x0CE4 is 3300, the value the grid's cell 10 must show.
            for (int i = 0; i < 16; i++) b.AddRange(new byte[] { 0x0C, 0xE4 });
            b.Add(6);
            // 0x0BA4 is 2980 per temperature.
            for (int i = 0; i < 6; i++) b.AddRange(new byte[] { 0x0B, 0xA4 });
            b.AddRange(new byte[16]);
            b.AddRange(new byte[5]);
            return b.ToArray();
        }

        [Fact]
        public void R06_History_SingleBadRecordSkipped_FiveInARowStop()
        {
            app.OpenPort();
            app.Page(3);
            // A six-byte record holding only part of a time, with none of the data that follows.
            byte[] bad = { 24, 3, 5, 9, 0, 0 };
            lock (app.Board.History)
            {
                app.Board.History.Clear();
                // A single bad record after minute 1 is skipped. The five bad records in a row
                // stop the read, so minute 9 never appears and only two rows are expected.
                app.Board.History.AddRange(new[] { Record(1), bad, Record(3), bad, bad, bad, bad, bad, Record(9) });
            }
            app.Set("txtStoreBegin", "1");
            app.Set("txtStoreEnd", "9");
            app.Click("button24");
            app.Expect(T(502) + "!", 10000);
            var grid = app.C<DataGridView>("dataGridView1");
            Assert.Equal(new[] { "2024-03-05 09:01:01", "2024-03-05 09:03:01" }, app.Ui(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "").ToArray()));
            Assert.Equal("3300", app.Ui(() => grid.Rows[0].Cells[10].Value + ""));
        }

        [Fact]
        public void R07_Params_OutOfRangeMarked_RecoveryPastProtection_Refused_NothingSent()
        {
            app.OpenPort();
            app.Page(6);
            app.Click("button28");
            app.Expect(T(586) + "100%", 10000);
            // Both values are moved into range, so only the fault each step sets up can refuse the
            // write.
            app.Set("parameterText_24", "25");   // the board's own values of these two lie outside ParamSetting.xml (see the report)
            app.Set("parameterText_53", "1");
            // Kept to prove at the end that no refused write reached the board.
            byte[] stored = app.Board.Param(0xC0);

            // A value outside its range is refused and its box is marked MistyRose.
            app.Set("parameterText_1", "9");
            app.Click("button29");
            app.Expect(T(651.8));
            Assert.Equal(Color.MistyRose, app.Ui(() => app.C("parameterText_1").BackColor));
            app.Set("parameterText_1", "3.60");
            // Each tuple names a recovery box, its alarm box and the key of the refusal text.
            // Setting recovery equal to the alarm value must be refused; the old text is then put
            // back so the next pair starts valid.
            foreach (var (recovery, alarm, key) in new[] { (3, 2, 141), (7, 6, 142), (11, 10, 143), (15, 14, 144), (34, 33, 145), (37, 36, 146), (40, 39, 147), (43, 42, 148), (46, 45, 149), (49, 48, 181), (52, 51, 182) })
            {
                string keep = app.Text("parameterText_" + recovery);
                app.Set("parameterText_" + recovery, app.Text("parameterText_" + alarm));
                app.Click("button29");
                app.Expect(T(key));
                app.Set("parameterText_" + recovery, keep);
            }
            Assert.Equal(stored, app.Board.Param(0xC0));
        }

        void StartStoring()
        {
            app.Monitor(true);
            app.Page(2);
            app.Ui(() => app.C<CheckBox>("chk_AutomaticStorage").Checked = true);
            // The count appears in parentheses once rows are being stored.
            app.See("lblHasRecordCount", t => t.StartsWith("("), "rows stored", 8000);
        }

        void StopStoring()
        {
            app.Ui(() => app.C<CheckBox>("chk_AutomaticStorage").Checked = false);
            app.Monitor(false);
        }

        [Fact]
        public void R08_RealtimeStore_TableFull_NextTableStarted()
        {
            StartStoring();
            try
            {
                string table = app.Text("lblRealTbName");
                int max = app.Ui(() => app.Main.MyInvokeSet.Sheet_MaxRowCount);
                // The private row count is moved to 51 below the sheet maximum, so a table change
                // comes after about 51 more rows rather than after filling a whole table.
                app.Ui(() => typeof(FrmMain).GetField("_totalRecordRowCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(app.Main, max - 51));
                app.See("lblRealTbName", t => t != table, "a new table", 8000);
                // The new table's count starts again: 0, or a parenthesised count below 10.
                app.See("lblHasRecordCount", t => t == "0" || t.StartsWith("(") && int.Parse(t.Trim('(', ')')) < 10, "a new count");
            }
            finally { StopStoring(); }
        }

        [Fact]
        public void R09_RealtimeStore_FailedInsert_NextTableStarted()
        {
            StartStoring();
            try
            {
                string table = app.Text("lblRealTbName");
                using (var db = new SQLiteConnection("Data Source=" + Path.Combine(Bin, "Files", "DB", "RecordData.db") + ";Version=3;"))
                {
                    db.Open();
                    // The table now has other columns, so the program's next insert fails.
                    new SQLiteCommand($"drop table [{table}]; create table [{table}] (x int);", db).ExecuteNonQuery();
                }
                // A failed insert must start a new table, as a full one does.
                app.See("lblRealTbName", t => t != table, "a new table after the failed insert", 8000);
            }
            finally { StopStoring(); }
        }
    }
}
