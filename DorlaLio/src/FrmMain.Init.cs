/*
 * Sets up the main window: fields hold the monitoring state, command queues, pause events and
 * caches, and the constructor fills the address list for the chosen communication type and creates
 * 64 per-address monitor slots. The Load handler then runs the rest of the setup in order. It maps
 * the navigation buttons, embeds the upgrade form in a tab, starts the timers, applies config
 * switches, translates the UI and opens the first page. The remaining methods handle window
 * dragging, double-click maximise, rebinding the protocol combo boxes, and opening and closing the
 * serial port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using BMS_Upgrade;
using DevComponents.DotNetBar.Controls;
using SH_Entities;
using TelsaTec;
using static SH_Entities.EnumObj;

namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// 监控时循环刷新的次数
        /// </summary>
        private int refreshTimes = 0x64;

        #region 在 释放模板后 画告警模板时， 告警地址的显示格式。
        /// <summary>
        /// 告警数据行标题是字符串，
        /// MyFont_1 用来画标题
        /// </summary>
        private readonly Font MyFont_1 = new Font("宋体", 11f, FontStyle.Regular);
        #endregion

        /// <summary>
        /// 监视线程事件
        /// </summary>
        private ManualResetEvent Display_PauseEvent = new ManualResetEvent(initialState: true);

        /// <summary>
        /// 在本工具中是否启动监视。
        /// 此值为真时，监视参数设置中的监视列表非零。
        /// </summary>
        private bool IsMonitoringOn = false;

        /// <summary>
        /// 命令行接收缓存
        /// </summary>
        public byte[] AllBuffer = new byte[0x0];

        /// <summary>
        /// 手动发送时，当前命令生成后存入这个队列。
        /// 发出的命令全部存在这里
        /// </summary>
        public readonly Queue<Model> ModelQue_ByBtn = new Queue<Model>();

        /// <summary>
        /// “历史数据”页中 ，读历史点击按钮后，将生成的命令存入这里
        /// </summary>
        public readonly Queue<Model> ModelQue_History_ByBtn = new Queue<Model>();

        /// <summary>
        /// 自动查询时，将当前命令存入此队列。
        /// </summary>
        public readonly Queue<Model> ModelQue_Monitoring = new Queue<Model>();

        /// <summary>
        /// 监视线程事件
        /// </summary>
        public ManualResetEvent Monitoring_PauseEvent = new ManualResetEvent(initialState: true);

        /// <summary>
        /// 监视间隔时间
        /// </summary>
        private int MyInterval = 1000;

        /// <summary>
        /// 波特率
        /// </summary>
        private int MyBaudrate = 9600;

        /// <summary>
        /// 刷新过的次数
        /// </summary>
        private int RefreshTimes = 0;

        private bool IsFirstDisplay = true;

        /// <summary>
        /// 当前程序是哪个工具。在切换语言时要用到它 。
        /// </summary>
        public string AppName = "";

        /// <summary>
        /// 当前通讯方式。RS485 or RS232 only
        /// </summary>
        private CommunicationType MyCommunicationType = CommunicationType.RS485;

        /// <summary>
        /// 读取参数设置页中各参数项时用。
        /// </summary>
        private List<ParamsControlGroup> SysParams = null;

        /// <summary>
        /// 包含有：DataGridView视图模式  or  文本框模式切换对象的集合。
        /// </summary>
        public InvokeSet MyInvokeSet = null;

        /// <summary>
        /// 升级模式对象
        /// </summary>
        public FrmBmsUp UpFrm = null;

        /// <summary>
        /// 当前通讯方式RS485时，显示协议工具可以打开的文件编码 ，程序其他部分时需要用到这些编码。
        /// BMS RS485
        /// </summary>
        private string FileCode_1_RS485 = "RS485-0001";

        /// <summary>
        /// 当前通讯方式RS485时，显示协议工具可以打开的文件编码 ，程序其他部分时需要用到这些编码。
        /// BMS RS232
        /// </summary>
        private string FileCode_1_RS232 = "RS232-0001";

        /// <summary>
        /// RS485 打包，有两个协议文件，对应第一个协议文件
        /// </summary>
        private List<string> FileCodeList_RS485 = new List<string>();

        /// <summary>
        /// RS232 打包，有两个协议文件 ，对应第一个协议文件
        /// </summary>
        private List<string> FileCodeList_RS232 = new List<string>();

        /// <summary>
        /// 存button序号，与button码。
        /// </summary>
        private Dictionary<int, Button> PageIndex_Button = new Dictionary<int, Button>();

        /// <summary>
        /// Starts a minute in the past, the same value ControlMouseDown resets it to after a double
        /// click, so a stale timestamp cannot fall inside the 1.05-second window.
        /// </summary>
        private DateTime MouseClickTime = DateTime.Now.AddMinutes(-1.0);

        /// <summary>
        /// True once ControlMouseDown has recorded a first press in MouseClickTime and is waiting
        /// to see whether a second press follows in time.
        /// </summary>
        private bool IsMouseClick = false;

        /// <summary>
        /// 升级模式时，提取协议版本。值存这里。
        /// </summary>
        private string UpdateProtocolVer = "";

        /// <summary>
        /// 实时数据行待Ui显示存储队列
        /// </summary>
        private Queue<Dictionary<double, string>> RowsToView_Que = new Queue<Dictionary<double, string>>();

        /// <summary>
        /// 实时数据行待放入数据库队列
        /// </summary>
        private Queue<Dictionary<double, string>> RowsToBase_Que = new Queue<Dictionary<double, string>>();

        /// <summary>
        /// ui刷新缓存信息临时存储
        /// </summary>
        private MonitorInfo _monitorCache = new MonitorInfo();

        private Dictionary<int, string> Addr_fileCode_dic = new Dictionary<int, string>();

        /// <summary>
        /// 报警相关信息临时存储
        /// </summary>
        private Dictionary<int, WarningPack> _alarmDic = new Dictionary<int, WarningPack>();

        /// <summary>
        /// 模拟相关信息临时存储
        /// </summary>
        private Dictionary<int, AnalogPack> _analogDic = new Dictionary<int, AnalogPack>();

        private bool _isNewCycle = true;

        private byte MonitorAddr_From = 0x0;

        /// <summary>
        /// Maps the five indexes 0 to 4 to fixed byte values; the table is read-only, and reading
        /// any other key with the indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, byte> Cid2_Dic = new Dictionary<int, byte>
        {
            {
                0,
                17
            },
            {
                1,
                176
            },
            {
                2,
                177
            },
            {
                3,
                49
            },
            {
                4,
                51
            }
        };

        /// <summary>
        /// Like the other pause events, it starts signalled, so a thread waiting on it runs freely
        /// until something calls Reset.
        /// </summary>
        public ManualResetEvent History_PauseEvent = new ManualResetEvent(initialState: true);

        /// <summary>
        /// 权限级别
        /// </summary>
        private LoginType UserType = LoginType.None;

        /// <summary>
        /// 实时数据入库时,表名
        /// 自动入库与手动入库时的表名。
        /// </summary>
        private string _autoSaveTableName = null;

        /// <summary>
        /// 发生错误标志
        /// </summary>
        private bool IsRealtimeSave_Error = false;

        /// <summary>
        /// 入库错误计数
        /// </summary>
        private int RealtimeTb_Error_Count = 0;

        private Dictionary<string, Param> ProtectParams_RangeDic = new Dictionary<string, Param>();

        private int _packSnLength = 30;

        private byte MonitoringAddr_To = 0;

        private bool IsAutoDisplay = true;

        /// <summary>
        /// Starts as an empty list rather than null; LoadInterverProtocolList replaces it with the
        /// CAN entries and binds it to CmbxCanProtocol.
        /// </summary>
        private List<InterverProtocolInfo> _interverProtocolList_Can = new List<InterverProtocolInfo>();

        /// <summary>
        /// Same as the CAN list, but filled with the RS485 entries for CmbxInterver485Protocol.
        /// </summary>
        private List<InterverProtocolInfo> _interverProtocolList_Rs485 = new List<InterverProtocolInfo>();

        private bool IsShowCmd = false;

        /// <summary>
        /// Designer container for components; it starts null here.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FrmMain(CommunicationType cmmType)
        {
            // Must run first, because every control touched below is created by
            // InitializeComponent.
            InitializeComponent();
            MyCommunicationType = cmmType;
            // RS485 lists addresses 0 to 63 (64 entries), while RS232 lists 1 to 63 (63 entries)
            // and also shows the main-address label and text box. Any other CommunicationType
            // leaves the combo box and labels as the designer left them.
            switch (cmmType)
            {
                case CommunicationType.RS485:
                    lblAdr.Tag = "4.1";
                    lblAdr_to.Tag = "4.2";
                    groupPanel7.Tag = "4.5";
                    cmbxAddrFrom.Items.Clear();
                    // The display-address label is set through Translate.GetText, passing "ADDR"
                    // here and "Pack" in the RS232 branch.
                    Translate.GetText(602d, "ADDR",
                        lblDisplayAddr);
                    for (int addr = 0; addr <= 63; addr++)
                    {
                        cmbxAddrFrom.Items.Add((addr.ToString() ?? ""));
                    }

                    break;
                case CommunicationType.RS232:
                    Translate.GetText(602.4, "Pack", 
                        lblDisplayAddr);
                    lblAdr.Tag = "4.3";
                    lblAdr_to.Tag = "4.4";
                    groupPanel7.Tag = "4.6";
                    label14.Visible = true;
                    TxtMainAddr.Visible = true;
                    cmbxAddrFrom.Items.Clear();
                    for (int i = 1; i <= 63; i++)
                    {
                        cmbxAddrFrom.Items.Add((i.ToString() ?? ""));
                    }

                    break;
            }

            // One MonitorInfo per key 0 to 63 covers every address either branch can list, so a
            // lookup by a selected address always finds a slot.
            UiMonitorDic = new Dictionary<int, MonitorInfo>();
            for (int j = 0; j < 64; j++)
            {
                UiMonitorDic.Add(j, new MonitorInfo());
            }


            // The tab headers are owner-drawn by TabControl_Draw.
            tabControl1.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabControl1.DrawItem += TabControl_Draw;
            FormClosing += FrmMain_FormClosing;
            ushort hisMaxValue;
            // A missing HistoryMax key becomes "" and fails to parse, as does any value outside 0
            // to 65535 or any non-number; these all fall back to 65535. For example "500" gives
            // 500, while "70000" gives 65535.
            if (!ushort.TryParse(ConfigurationManager.AppSettings["HistoryMax"] ?? "", out hisMaxValue))
            {
                hisMaxValue = UInt16.MaxValue;
            }

            txtStoreEnd.Text = hisMaxValue.ToString() ?? "";
            // Runs last, after all controls and the address list are set up.
            PermissionSet();
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            // Page numbers 1 to 8 map to the navigation buttons. The upgrade-only branch below
            // walks keys 1 to Count and indexes directly, so the keys must stay contiguous from 1.
            PageIndex_Button.Add(1, Btn1);
            PageIndex_Button.Add(2, Btn2);
            PageIndex_Button.Add(3, Btn3);
            PageIndex_Button.Add(4, Btn4);
            PageIndex_Button.Add(5, Btn5);
            PageIndex_Button.Add(6, Btn6);
            PageIndex_Button.Add(7, Btn7);
            PageIndex_Button.Add(8, Btn8);
            // The list is a blank entry followed by 5 to 180, which is 177 items; selecting index
            // 0 picks the blank.
            comboBox1.Items.Add("");
            for (int i = 5; i <= 180; i++)
            {
                comboBox1.Items.Add(i.ToString() ?? "");
            }

            comboBox1.SelectedIndex = 0;
            // MyInvokeSet must exist before UpFrm, MsgForm and InitForm, which all receive it or
            // hook its paint handlers.
            MyInvokeSet = new InvokeSet();
            FileCodeList_RS485.Add(FileCode_1_RS485);
            FileCodeList_RS232.Add(FileCode_1_RS232);
            SysParams = ParamsControlGroup_Init();
            // Fixed sizing with a height of 1 and flat buttons collapses the tab strip; here pages
            // are chosen through BtnDaohang_Click with the Btn buttons.
            tabControl1.SizeMode = TabSizeMode.Fixed;
            tabControl1.ItemSize = new Size(0, 1);
            tabControl1.Appearance = TabAppearance.FlatButtons;
            // TopLevel must be false before a Form can be added to another control's Controls
            // collection, or WinForms throws.
            UpFrm = new FrmBmsUp(MyInvokeSet, MyCommunicationType)
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                Dock = DockStyle.Fill
            };
            tabPage6.Controls.Add(UpFrm);
            UpFrm.Show();
            MsgForm = new MsgFrmBase(Sh_tbpnl_all, MyInvokeSet);
            // LoadParamsConfig runs on a thread-pool thread at the same time as the rest of Load,
            // with no wait for it here.
            ThreadPool.QueueUserWorkItem(delegate { LoadParamsConfig(); });
            try
            {
                // Any exception in this block is swallowed, and the remaining steps are skipped
                // silently. The finally block below still runs.
                try
                {
                    Lw_data.GridLines = true;
                    Lw_data.Dock = DockStyle.Fill;
                    Lw_data.AutoArrange = false;
                    Lw_data.HideSelection = false;
                    Lw_data.AllowColumnReorder = false;
                    Lw_data.TabIndex = 0;
                    Lw_data.UseCompatibleStateImageBehavior = false;
                    Lw_data.FullRowSelect = true;
                    Lw_data.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                    Lw_data.MultiSelect = false;
                    Lw_data.View = View.Details;
                    // The timers start before InitForm and Translate_Ui, so they are already
                    // running while the controls are still being set up.
                    DeFrameTimer_Start();
                    DataToView_Timer_Start();
                    RealDataToDataBaseTimerStart();
                    UiShowTimerStart();
                    MonitorTimerStart(5);
                    // Only the exact, case-sensitive value "B1" for bsn shows the BMS
                    // serial-number controls, and only "P1" for psn shows the pack serial-number
                    // controls. A missing key or any other value hides them.
                    string bsn = ConfigurationManager.AppSettings["bsn"];
                    string psn = ConfigurationManager.AppSettings["psn"];
                    label144.Visible = textBox77.Visible = button48.Visible = btnBmsSnClear.Visible =
                        (bsn == "B1");

                    lblPackNo.Visible = txtPackSN.Visible = btnPackSn.Visible = btnPkSnClear.Visible =
                        (psn == "P1");

                    // InitForm needs MyInvokeSet, which was created above; Translate_Ui then
                    // translates the controls InitForm has prepared.
                    InitForm();
                    Translate_Ui();
                    cmbLanguage.Items.AddRange(Translate.TranslateAs_List.ToArray());
                    // If ToolLanguageName is not among the added names, the combo box keeps no
                    // selection.
                    cmbLanguage.SelectedItem = Translate.ToolLanguageName;
                    ProgressTimerStart();

                    string param1 = ConfigurationManager.AppSettings["Params1"];
                    // Upgrade-only mode: hides the logo, renames the tool and leaves only the
                    // seventh navigation button visible. A missing Params1 setting is the normal mode.
                    if ((param1 ?? "").ToLower() == "up")
                    {
                        // Find(...)[0] needs a ParentForm that contains these controls. If
                        // ParentForm is null or lacks them, the exception goes to the catch below
                        // and the rest of this branch, including the page switch, is skipped.
                        ParentForm.Controls.Find("pictureBox1", true)[0].Visible = false;
                        Control c2 = ParentForm.Controls.Find("LblToolsName", true)[0];
                        Translate.GetText(0.002, LogManager.RecordKeyAddr009,
                            c2);
                        // With eight buttons, only Btn7 stays visible and Btn1 to Btn6 and Btn8
                        // are hidden.
                        for (int i = 1; i <= PageIndex_Button.Count; i++)
                        {
                            if (i == 7)
                            {
                                PageIndex_Button[i].Visible = true;
                            }
                            else
                            {
                                PageIndex_Button[i].Visible = false;
                            }
                        }

                        // The upgrade-only mode opens the Btn7 page; normal mode opens the Btn1
                        // page.
                        BtnDaohang_Click(Btn7, null);
                        tableLayoutPanel37.Visible = false;
                    }
                    else
                    {
                        BtnDaohang_Click(Btn1, null);
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs even when setup threw, so auto display is always unchecked and the password
                // box always cleared after Load.
                chkIsAutoDisplay.Checked = false;
                TxtShPwd.Text = "";
            }
        }

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Environment.Exit ends the whole process, so the thread-pool work and the timers
            // started in Load stop with it.
            Application.ExitThread();
            Environment.Exit(Environment.ExitCode);
         }

        /// <summary>
        /// 动态加载变频器协议文件
        /// </summary>
        /// <param name="typeIndex">0-两种类型都加载，1-加载can，2-加载485</param>
        private void LoadInterverProtocolList(int typeIndex = 0)
        {
            // typeIndex 0 reloads both lists, 1 only CAN and 2 only RS485; any other value does
            // nothing.
            var systemHelper = new SHDaL.SH_SysHelper();
            if (typeIndex == 0 || typeIndex == 1)
            {
                // The index is saved before rebinding because assigning DataSource resets the
                // selection. It is restored if it still fits the new list, otherwise it falls back
                // to 0. For example, old index 5 with a new 3-item list gives 0, old index 1 with
                // 3 items stays 1, and -1 (no selection) stays -1.
                var selectedIndex = CmbxCanProtocol.SelectedIndex;
                _interverProtocolList_Can = systemHelper.GetList("CAN");
                // DisplayMember and ValueMember are set before DataSource, so the combo box shows
                // DisplayName and takes Id as its value from the moment it is bound.
                CmbxCanProtocol.DisplayMember = "DisplayName";
                CmbxCanProtocol.ValueMember = "Id";
                CmbxCanProtocol.DataSource = _interverProtocolList_Can;
                if (CmbxCanProtocol.Items.Count > 0)
                {
                    CmbxCanProtocol.SelectedIndex = selectedIndex <= CmbxCanProtocol.Items.Count - 1
                        ? selectedIndex
                        : 0;
                }
            }
            if (typeIndex == 0 || typeIndex == 2)
            {
                var selectedIndex = CmbxInterver485Protocol.SelectedIndex;
                _interverProtocolList_Rs485 = systemHelper.GetList("RS485");
                CmbxInterver485Protocol.DisplayMember = "DisplayName";
                CmbxInterver485Protocol.ValueMember = "Id";
                CmbxInterver485Protocol.DataSource = _interverProtocolList_Rs485;
                if (CmbxInterver485Protocol.Items.Count > 0)
                {
                    CmbxInterver485Protocol.SelectedIndex = selectedIndex <= CmbxInterver485Protocol.Items.Count - 1
                        ? selectedIndex
                        : 0;
                }
            }
        }

        /// <summary>
        /// A first press records the time. A second press within 1.05 s toggles maximise and clears
        /// the state, so a third press starts a fresh pair; a slower second press is counted as a
        /// new first press. For example, presses at 0.0 s and 0.8 s toggle, while presses at 0.0 s
        /// and 1.2 s do not.
        /// </summary>
        private void ControlMouseDown(object sender, MouseEventArgs e)
        {
            if (!IsMouseClick)
            {
                IsMouseClick = true;
                MouseClickTime = DateTime.Now;
            }
            else if ((DateTime.Now - MouseClickTime).TotalSeconds < 1.05)
            {
                IsMouseClick = false;
                MouseClickTime = DateTime.Now.AddMinutes(-1.0);
                MaxOrNormal();
            }
            else
            {
                IsMouseClick = true;
                MouseClickTime = DateTime.Now;
            }
            // Runs on every press, including the one that toggled the window: mouse capture is
            // released and WM_SYSCOMMAND is sent to this form's handle.
            ReleaseCapture();
            SendMessage(Handle, WM_SYSCOMMAND, 61458u, 0u);
        }

        private void MaxOrNormal()
        {
            // Any state other than Normal, including Minimized, goes back to Normal.
            if (WindowState == FormWindowState.Normal)
            {
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                WindowState = FormWindowState.Normal;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // The extra style bit is OR-ed in, so the base window styles are kept.
                CreateParams createParams = base.CreateParams;
                createParams.Style |= 131072;
                return createParams;
            }
        }

        private void InitForm()
        {
            cmbInterval.SelectedIndex = 4;
            textBox14.Paint += MyInvokeSet.Panel_Paint;
            // Relies on the designer giving cmbBaudRate at least four items.
            cmbBaudRate.SelectedIndex = 3;
            // Ports are listed once, at start-up. When none exist, no port is selected, and
            // COM_Open's read of the selection can fail.
            cmbPort.Items.AddRange(SerialPort.GetPortNames());
            if (cmbPort.Items.Count > 0) cmbPort.SelectedIndex = 0;
            cmbInterval.SelectedIndex = 0;
            // This selects the first listed address: "0" for RS485 and "1" for RS232.
            cmbxAddrFrom.SelectedIndex = 0;
            txtVolt.Paint += MyInvokeSet.Panel_Paint;
            string autoWriteTime = ConfigurationManager.AppSettings["AutoWriteTime"];
            // Only the exact value "1" checks automatic BMS time writing; a missing key or any
            // other value leaves it unchecked.
            chkBmsTimeAutoWrite.Checked = autoWriteTime == "1";
            // All of these panels share the same PanelSH_Paint handler from MyInvokeSet.
            PnlIndexAll.Paint += MyInvokeSet.PanelSH_Paint;
            PnlHistory.Paint += MyInvokeSet.PanelSH_Paint;
            PnlRealtimeTb.Paint += MyInvokeSet.PanelSH_Paint;
            PnlSystemSetAll.Paint += MyInvokeSet.PanelSH_Paint;
            tabpgParamsSetting.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel19.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel20.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel21.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel22.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel23.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel24.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel25.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel26.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel27.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel28.Paint += MyInvokeSet.PanelSH_Paint;
            tableLayoutPanel7.Paint += MyInvokeSet.PanelSH_Paint;
        }

        private void Translate_Ui()
        {
            // A null language becomes "". Any name containing 中文 maps to 中文(简体), including a
            // traditional-Chinese name, and everything else maps to English, so only these two
            // languages are reachable from here.
            string langString = Translate.PC_Language ?? "";
            langString = (langString.Contains("中文") ? "中文(简体)" : "English");
            Translate.Load_Translate(langString);
            Translate.Translate_Ui(this, base.Controls, true);
        }

        /// <summary>
        /// 打开串口，保存打开结果、关闭状态发生变化
        /// </summary>
        /// <param name="msg">串口操作结果描述</param>
        /// <returns>操作结果</returns>
        private bool COM_Open(ref string msg)
        {

            // Each setting is tried on its own. A failure to set PortName or BaudRate returns
            // false and leaves msg unchanged; only a failure in Open fills msg with the exception
            // text.
            try
            {
                MySerialPort.PortName = MyInvokeSet.GetComboxSelectedItem(cmbPort);
            }
            catch
            {
                return false;
            }

            try
            {
                MySerialPort.BaudRate = MyBaudrate;
            }
            catch
            {
                return false;
            }

            try
            {
                // A port that is already open is not reopened, and the call still reports success.
                if (!MySerialPort.IsOpen)
                {
                    MySerialPort.Open();
                }
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        private void COM_Close()
        {
            // Any exception from Close is ignored, so callers get no feedback on whether the port
            // closed.
            try
            {
                MySerialPort.Close();
            }
            catch
            {
            }
        }
    }
}
