using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BmsDevice;
using SerialEventHost;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static SH_Entities.EnumObj;

namespace DorlaLio.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App> { }

    /// <summary>Runs a class's tests in the order of their names, so the jobs go in turn on the one window.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// The program as its user starts it (Program.Main on an STA thread) against the board stand-in
    /// on a pty pair made by scripts/device.sh, with the DataReceived pump. Dialogs the program opens
    /// are answered from a timer on the UI thread; every text it shows is kept for Expect.
    /// </summary>
    public sealed class App : IDisposable
    {
        public const string Port = "/dev/ttyUSB9";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
        static readonly string RunDir = Path.Combine(Bin, "run");
        public readonly BmsBoard Board = new BmsBoard(0);
        /// <summary>Rewrites each reply the board sends (null: sent as it is).</summary>
        public volatile Func<byte[], byte[]> Tamper;
        public Form Shell { get; private set; }
        public FrmMain Main { get; private set; }
        readonly List<string> _shown = new List<string>();
        /// <summary>The button pressed in the next FrmAsk; the file name typed into the next file dialog (null: Cancel).</summary>
        public DialogResult Ask = DialogResult.Cancel;
        public string FileName;
        readonly HashSet<Form> _answered = new HashSet<Form>();

        static App() => SerialEventHost.Program.UseBaseDirectory(Bin);   // the runner's domain names it without the closing '/'

        public App()
        {
            try { Start(); }
            catch { Dispose(); throw; }
        }

        void Start()
        {
            File.Delete(Path.Combine(Bin, "Files", "DB", "RecordData.db"));
            Device("pair");
            string dev = Path.Combine(RunDir, "bms-device");
            var input = new FileStream(dev, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var output = new FileStream(dev, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() => { try { Board.Serve(input, new Wire(this, output)); } catch (IOException) { } }) { IsBackground = true }.Start();
            SerialEventPump.Start();
            Exception failed = null;
            var ui = new Thread(() =>
            {
                try { typeof(FrmMain).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); }
                catch (Exception e) { failed = e; }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form shell = null;
            Assert.True(Until(() => failed != null || (shell = Forms().FirstOrDefault(f => f.Name == "FrmShell" && f.Visible)) != null, 30000), "no window");
            Assert.Null(failed);
            Shell = shell;
            Main = (FrmMain)Shell.Invoke(new Func<Control>(() => Shell.Controls.Find("FrmMain", true)[0]));
            Form msg = null;
            Assert.True(Until(() => (msg = Field<Form>(Main, "MsgForm")) != null, 10000), "FrmMain not loaded");
            Ui(() =>
            {
                Control lbl = msg.Controls.Find("LblMsg", true)[0];
                lbl.TextChanged += (s, e) => Note(lbl.Text);
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
            });
        }

        public void Dispose()
        {
            SerialEventPump.Stop();
            Device("stop");
        }

        static void Device(string cmd)
        {
            var psi = new ProcessStartInfo("bash", Path.Combine(Root, "scripts", "device.sh") + " " + cmd) { UseShellExecute = false };
            psi.EnvironmentVariables["BMS_PORT"] = Port;
            psi.EnvironmentVariables["BMS_RUN"] = RunDir;
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(20000) && p.ExitCode == 0, "device.sh " + cmd);
        }

        // ------------------------------------------------------------ driving the window

        public T Ui<T>(Func<T> f) => (T)Main.Invoke(f);
        public void Ui(Action a) => Main.Invoke(a);
        public T C<T>(string name, Control under = null) where T : Control =>
            Ui(() => (T)(under ?? Main).Controls.Find(name, true)[0]);
        public Control C(string name) => C<Control>(name);
        public string Text(string name, Control under = null) => Ui(() => C<Control>(name, under).Text);
        public bool Shows(string name, Control under = null) => Ui(() => C<Control>(name, under).Visible);

        /// <summary>Waits until the control's text passes the test (texts change on timer threads).</summary>
        public void See(string name, Func<string, bool> match, string what, int ms = 6000)
        {
            if (!Until(() => match(Text(name)), ms)) throw new XunitException(name + " shows \"" + Text(name) + "\", expected " + what);
        }

        public void See(string name, string text, int ms = 6000) => See(name, t => t == text, "\"" + text + "\"", ms);

        /// <summary>Another window, made as Program.cs makes its own (shell with pictureBox1 and LblToolsName), shown and loaded.</summary>
        public FrmMain Another(CommunicationType type)
        {
            FrmMain frm = Ui(() =>
            {
                var shell = new Form { Name = "FrmShell2", Width = 1280, Height = 800 };
                var head = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 2 };
                head.Controls.Add(new PictureBox { Name = "pictureBox1" });
                head.Controls.Add(new Label { Name = "LblToolsName", AutoSize = true });
                var f = new FrmMain(type) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
                shell.Controls.Add(f);
                shell.Controls.Add(head);
                f.Show();
                shell.Show();
                return f;
            });
            Assert.True(Until(() => Field<Form>(frm, "MsgForm") != null, 10000), "second window not loaded");
            return frm;
        }

        /// <summary>A fresh file path under the output folder.</summary>
        public static string Out(string name)
        {
            string dir = Path.Combine(Bin, "out");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Delete(path);
            return path;
        }

        /// <summary>min and max of a Param of Files/XML/ParamSetting.xml.</summary>
        public static double[] Range(string name)
        {
            var p = System.Xml.Linq.XDocument.Load(Path.Combine(Bin, "Files", "XML", "ParamSetting.xml")).Descendants("Param")
                .First(e => (string)e.Attribute("name") == name);
            return new[] { (double)p.Attribute("min"), (double)p.Attribute("max") };
        }
        public void Set(string name, string text) => Ui(() => C(name).Text = text);
        public void Select(string combo, string item) => Ui(() =>
        {
            var c = C<ComboBox>(combo);
            c.SelectedIndex = c.FindStringExact(item);
            Assert.True(c.SelectedIndex >= 0, combo + " has no item " + item);
        });

        /// <summary>Presses a button as a user would (it must be shown and enabled); does not wait for what it opens.</summary>
        /// <summary>
        /// Waits, as a user does, until no earlier request is running (those presses are ignored), forgets
        /// what was shown, then presses the button (it must be shown and enabled); does not wait for what it opens.
        /// </summary>
        public void Click(string name, Control under = null)
        {
            var b = C<Button>(name, under);
            Assert.True(Until(() => !Field<bool>(Main, "IsBtnRequesting"), 10000), "a request is still running");
            Assert.True(Ui(() => b.CanSelect), name + " cannot be pressed: " + Ui(() => string.Join(", ",
                Chain(b).Select(c => c.Name + (c.Visible ? "" : " hidden") + (c.Enabled ? "" : " disabled") + (c.IsHandleCreated ? "" : " no handle")))));
            Clear();
            Main.BeginInvoke(new Action(b.PerformClick));
        }

        static IEnumerable<Control> Chain(Control c)
        {
            for (; c != null; c = c.Parent) yield return c;
        }

        public void Page(int k)
        {
            Click("Btn" + k);
            Assert.True(Until(() => Ui(() => C<TabControl>("tabControl1").SelectedIndex) == k - 1), "page " + k);
        }

        public void Login(string password) => Set("TxtShPwd", password);
        public const string SuperAdmin = "super_admin_password", Admin = "admin_password", User = "user_password";

        public void OpenPort()
        {
            if (Text("btnOpenOrClose") == T(2)) return;
            Select("cmbPort", Port);
            Click("btnOpenOrClose");
            Assert.True(Until(() => Text("btnOpenOrClose") == T(2)), "port did not open");
        }

        /// <summary>Monitoring of addresses from…to on or off (the port is opened first).</summary>
        public void Monitor(bool on, int from = 0, int to = 0)
        {
            bool isOn = Text("btnListen") == T(4);
            if (isOn && (!on || Ui(() => C<ComboBox>("cmbxAddrFrom").Text != from + "" || C<ComboBox>("cmbxAddrTo").Text != to + "")))
            {
                Click("btnListen");
                Assert.True(Until(() => Text("btnListen") == T(3)), "monitoring did not stop");
                // Stopping does not wait for the poll in flight (a press at once can lose its answer); a user presses later.
                Assert.True(Until(() => Field<SH_Entities.FrameInfo>(Main, "SerialPort_Info").RecStatus != RequestStatus.Reqesting, 3000));
                Thread.Sleep(50);
                isOn = false;
            }
            if (!on || isOn) return;
            OpenPort();
            Select("cmbxAddrFrom", from + "");
            Select("cmbxAddrTo", to + "");
            Set("lblVersion", "");   // still showing the last pack of an earlier run
            Click("btnListen");
            Assert.True(Until(() => Text("btnListen") == T(4)), "monitoring did not start");
            if (from == 0 && !Board.Rs232) See("lblVersion", Board.Version, 8000);   // a whole round of the board read
        }

        // ------------------------------------------------------------ what the program shows

        void Note(string text)
        {
            if (!string.IsNullOrEmpty(text)) lock (_shown) _shown.Add(text);
        }

        /// <summary>Forgets what was shown (and blanks the message window, so the same text shows again).</summary>
        public void Clear()
        {
            lock (_shown) _shown.Clear();
            Ui(() => Field<Form>(Main, "MsgForm").Controls.Find("LblMsg", true)[0].Text = "");
        }

        /// <summary>Waits until a shown text (message, message box, question) passes the test; returns it.</summary>
        public string Expect(Func<string, bool> match, string what, int ms = 6000)
        {
            string found = null;
            if (Until(() => { lock (_shown) return (found = _shown.FirstOrDefault(match)) != null; }, ms)) return found;
            lock (_shown) throw new XunitException("expected " + what + "; shown: [" + string.Join(" | ", _shown) + "]");
        }

        public string Expect(string text, int ms = 6000) => Expect(s => s.StartsWith(text), "\"" + text + "\"", ms);

        public bool WasShown(string text) { lock (_shown) return _shown.Any(s => s.StartsWith(text)); }

        /// <summary>The text of a key in the loaded language (never empty, or the test would prove nothing).</summary>
        public static string T(double key)
        {
            string t = Translate.GetText(key);
            Assert.False(string.IsNullOrEmpty(t), "no text for key " + key);
            return t;
        }

        /// <summary>Answers the program's modal dialogs as a user would (runs on the UI thread).</summary>
        void AnswerDialogs()
        {
            foreach (Form f in Forms())
            {
                if (!f.Modal || !f.Visible || !_answered.Add(f)) continue;
                Button press = null;
                switch (f)
                {
                    case FrmAsk ask:
                        Note(ask.Msg);
                        press = (Button)f.Controls.Find(Ask == DialogResult.OK ? "BtnOK" : "BtnCancel", true)[0];
                        break;
                    case FrmDataExport _:
                        press = (Button)f.Controls.Find(FileName != null ? "btnOK" : "btnCancel", true)[0];
                        break;
                    default:
                        if (f.GetType().Name == "MessageBoxForm")
                        {
                            Note(Field<string>(f, "msgbox_text"));
                            press = f.Controls.OfType<Button>().First();
                        }
                        else if (f.GetType().Name == "DialogForm")   // Mono's file dialog
                        {
                            var name = f.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
                            if (FileName != null && name != null) name.Text = FileName;
                            press = (Button)(FileName != null ? f.AcceptButton : f.CancelButton) ??
                                    f.Controls.OfType<Button>().First(b => b.Text == "Cancel");
                            FileName = null;
                        }
                        break;
                }
                if (press != null) f.BeginInvoke(new Action(press.PerformClick));
            }
        }

        // ------------------------------------------------------------ helpers

        public static List<Form> Forms()
        {
            var l = new List<Form>();
            try { foreach (Form f in Application.OpenForms) l.Add(f); } catch (InvalidOperationException) { }
            return l;
        }

        public static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi != null) return (T)fi.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static bool Until(Func<bool> cond, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                try { if (cond()) return true; } catch (Exception) { }
                Thread.Sleep(20);
            } while (DateTime.Now < end);
            return false;
        }

        /// <summary>The board's side of the line: passes its replies through Tamper.</summary>
        sealed class Wire : Stream
        {
            readonly App _app; readonly Stream _out;
            public Wire(App app, Stream output) { _app = app; _out = output; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                byte[] b = buffer.Skip(offset).Take(count).ToArray();
                b = _app.Tamper?.Invoke(b) ?? b;
                _out.Write(b, 0, b.Length);
            }
            public override void Flush() => _out.Flush();
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
