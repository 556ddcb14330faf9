// Stand-in for the BMS board at the far end of the serial line: a simulated 16-cell LiFePO4 pack
// that answers the program's ASCII-hex request frames (0x7E ... 0x0D) as the real board would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BmsDevice
{
    public class BmsBoard
    {
        public const int Cells = 16, CellTemps = 4;
        public const double SimSpeed = 20;          // pack time runs this much faster than wall time

        public byte Address { get; set; }
        public bool Rs232 { get; set; }
        public string Version = "SIM16S-BMS-V1.0.3";
        public string ProtocolVersion = "01";
        public string BmsSn, PackSn;

        // Simulated state
        public double Current, Demand;              // A, + charging, - discharging; Demand: what charger/load ask
        public int LowSoc = 10;                     // SOC (%) at or below which the board warns
        public double RemainCap, FullCap, DesignCap; // units of 10 mAh
        public int Cycles = 35;
        public int[] CellMv = new int[Cells];
        public double[] TempC = new double[CellTemps + 2]; // cells, MOS, ambient
        public bool[] Balancing = new bool[Cells];
        public byte Sta1, Sta2, Sta5, Sta8, Sta9;    // protection, temperature protection, failure, warnings
        public byte[] CellStatus = new byte[Cells], TempStatus = new byte[CellTemps + 2];
        public byte ChgCurrStatus, TotalVoltStatus, DsgCurrStatus;

        // Stored settings
        readonly Dictionary<byte, byte[]> _params = new Dictionary<byte, byte[]>();
        public TimeSpan ClockOffset;
        public byte[] StartTime, EndTime;
        public byte Interval = 10, StoreOn = 1;     // history interval (minutes)
        public byte CanProtocol = 1, Rs485Protocol = 0x11;   // inverter protocol indexes (Pylon)
        public ushort StartCurrent = 300, BatteryNo;
        public byte Relays, DiState, Mains, ChargeLimit = 0x08, IntermittentThreshold, PowerOnSetting;
        public bool TestMode;
        public readonly List<byte[]> History = new List<byte[]>();
        public readonly Dictionary<byte, byte[]> Calibrations = new Dictionary<byte, byte[]>();   // last INFO per calibration CID2

        readonly Random _rnd;
        readonly double[] _cellOffset = new double[Cells], _cellWalk = new double[Cells], _tempWalk = new double[CellTemps + 2];
        readonly HashSet<string> _latched = new HashSet<string>();
        double _dischargedAh;
        bool _charging;
        DateTime _lastStep = DateTime.Now, _lastRecord = DateTime.Now;
        readonly object _lock = new object();

        // Read CID2 -> field layout of its INFO (b = 1 byte, w = 2 bytes, d = 4 bytes, big-endian).
        static readonly Dictionary<byte, string> Layouts = new Dictionary<byte, string>
        {
            {0xC0,"bwwwb"},{0xC4,"bdddb"},{0xC2,"bwwwb"},{0xC6,"bdddb"},{0xC8,"bwwb"},{0xCA,"bwwb"},
            {0xD2,"wb"},{0xD4,"b"},{0xA5,"ww"},{0x8F,"ww"},{0x9E,"wwb"},
            {0xCC,"bwwwwww"},{0xCE,"bwwwwww"},{0xD0,"bwww"},{0xD6,"bwwwwww"},
        };
        // Write CID2 -> the read CID2 that returns what it stored.
        static readonly Dictionary<byte, byte> WriteToRead = new Dictionary<byte, byte>
        {
            {0xBF,0xC0},{0xC3,0xC4},{0xC1,0xC2},{0xC5,0xC6},{0xC7,0xC8},{0xC9,0xCA},{0xD1,0xD2},{0xD3,0xD4},
            {0xA4,0xA5},{0x97,0x8F},{0x9D,0x9E},{0xCB,0xCC},{0xCD,0xCE},{0xCF,0xD0},{0xD5,0xD6},
        };

        public BmsBoard(byte address = 0, bool rs232 = false, int seed = 1)
        {
            Address = address;
            Rs232 = rs232;
            _rnd = new Random(seed);
            BmsSn = "SIMBMS" + address.ToString("D2") + "000001";
            PackSn = "SIMPACK" + address.ToString("D2") + "00001";
            FullCap = 9800; DesignCap = 10000; RemainCap = FullCap * 0.62;
            for (int i = 0; i < Cells; i++) _cellOffset[i] = _rnd.Next(-8, 9);
            RestoreDefaults();
            DateTime t = DateTime.Now;
            StartTime = TimeBytes(t.Date);
            EndTime = TimeBytes(t.Date.AddYears(1));
            // A short past: 20 records taken as the pack ran, oldest first.
            for (int k = 0; k < 20; k++)
            {
                Simulate(30);
                History.Add(Record(t.AddMinutes(-(20 - k) * Interval)));
            }
        }

        public void RestoreDefaults()
        {
            // Each group: enable flag, then protect, alarm, recover ..., in the units the board keeps.
            _params[0xC0] = Pack("bwwwb", 1, 3650, 3550, 3400, 10);      // cell over-voltage (mV), delay in 100 ms
            _params[0xC4] = Pack("bdddb", 1, 58400, 56800, 54400, 10);   // pack over-voltage (mV)
            _params[0xC2] = Pack("bwwwb", 1, 2500, 2800, 3000, 10);      // cell under-voltage
            _params[0xC6] = Pack("bdddb", 1, 40000, 44800, 48000, 10);   // pack under-voltage
            _params[0xC8] = Pack("bwwb", 1, 110, 105, 10);               // charge over-current (A)
            _params[0xCA] = Pack("bwwb", 1, -120, -110, 10);             // discharge over-current (A, kept negative)
            _params[0xD2] = Pack("wb", 500, 1);                          // short-circuit current (A), SOC in 25 %
            _params[0xD4] = Pack("b", 4);                                // SOH in 25 %
            _params[0xA5] = Pack("ww", 3400, 30);                        // balancing: start (mV), cell difference (mV)
            _params[0x8F] = Pack("ww", 3100, 5);                         // sleep voltage (mV), delay (min)
            _params[0x9E] = Pack("wwb", 3500, 1000, 1);                  // full charge: voltage (mV), current (mA), use RSOC (0/1)
            _params[0xCC] = Pack("bwwwwww", 1, K(60), K(55), K(50), K(50), K(55), K(50));       // cell high temperature, charge inhibit
            _params[0xCE] = Pack("bwwwwww", 1, K(-20), K(-15), K(-10), K(-10), K(-20), K(-15)); // cell low temperature, discharge inhibit
            _params[0xD0] = Pack("bwww", 1, K(90), K(85), K(75));                              // MOS high temperature
            _params[0xD6] = Pack("bwwwwww", 1, K(-20), K(-15), K(-10), K(-10), K(65), K(55));  // ambient: low p/a/r/ar, high p/r
            _latched.Clear();
        }

        public byte[] Param(byte readCid) { lock (_lock) return (byte[])_params[readCid].Clone(); }

        /// <summary>Field i of a stored parameter group, as the signed or unsigned number its layout holds.</summary>
        public long Field(byte readCid, int i)
        {
            string lay = Layouts[readCid];
            byte[] v = _params[readCid];
            int at = 0;
            for (int k = 0; k < i; k++) at += Width(lay[k]);
            switch (lay[i])
            {
                case 'b': return v[at];
                case 'w': return (short)((v[at] << 8) | v[at + 1]);
                default: return (v[at] << 24) | (v[at + 1] << 16) | (v[at + 2] << 8) | v[at + 3];
            }
        }

        static int Width(char c) => c == 'b' ? 1 : c == 'w' ? 2 : 4;
        static int K(double c) => (int)Math.Round((c + 273) * 10);        // 0.1 K as the board stores it

        static byte[] Pack(string layout, params long[] v)
        {
            var b = new List<byte>();
            for (int i = 0; i < layout.Length; i++)
                for (int s = Width(layout[i]) - 1; s >= 0; s--) b.Add((byte)(v[i] >> (8 * s)));
            return b.ToArray();
        }

        // ---------------------------------------------------------------- simulation

        public int TotalMv => CellMv.Sum();
        public int Soc => (int)Math.Round(Math.Min(100, Math.Max(0, RemainCap * 100 / FullCap)));

        /// <summary>Advances the pack by dt seconds of wall time (pack time runs SimSpeed faster).</summary>
        public void Simulate(double dt)
        {
            lock (_lock)
            {
                double soc = RemainCap / FullCap;
                // The load pattern is made up. The pack charges until SOC reaches 90 %, then
                // discharges until it falls to 30 %, at about 10 A in and 12 A out with ±0.2 A of
                // noise. A real board only measures whatever charger or load is connected to it.
                if (_charging && soc >= 0.90) _charging = false;
                if (!_charging && soc <= 0.30) _charging = true;
                // A voltage or temperature protection stops the charger (or the load) and the other side takes over.
                if (VoltTempBlocked(_charging) && !VoltTempBlocked(!_charging)) _charging = !_charging;
                Demand = (_charging ? 10 : -12) + (_rnd.NextDouble() - 0.5) * 0.4;
                Current = VoltTempBlocked(_charging) || CurrentBlocked(_charging) ? 0 : Demand;
                // Pack time is multiplied by SimSpeed. At 20, one wall-clock minute at −12 A
                // removes 12 × 60 × 20 / 3600 = 4 Ah, which is 400 units of 10 mAh. A real pack
                // changes only in real time.
                double ah = Current * dt * SimSpeed / 3600;
                RemainCap = Math.Min(FullCap, Math.Max(0, RemainCap + ah * 100));
                if (ah < 0) { _dischargedAh -= ah; if (_dischargedAh >= FullCap / 100) { Cycles++; _dischargedAh = 0; } }
                soc = RemainCap / FullCap;
                for (int i = 0; i < Cells; i++)
                {
                    _cellWalk[i] = Math.Max(-6, Math.Min(6, _cellWalk[i] + _rnd.Next(-1, 2)));
                    // Cell voltages are computed here rather than measured as on a real board.
                    // Each is built from SOC, current, a fixed per-cell offset and a random walk
                    // held within ±6 mV. At 62 % SOC, 10 A of charge and a zero offset and walk, a
                    // cell reads 3200 + 93 + 8 = 3301 mV.
                    CellMv[i] = (int)Math.Round(3200 + 150 * soc + Current * 0.8 + _cellOffset[i] + _cellWalk[i]);
                }
                for (int j = 0; j < TempC.Length; j++)
                {
                    _tempWalk[j] = Math.Max(-0.5, Math.Min(0.5, _tempWalk[j] + (_rnd.NextDouble() - 0.5) * 0.2));
                    double baseC = j < CellTemps ? 25 + 0.3 * j + 0.04 * Math.Abs(Current) : j == CellTemps ? 27 + 0.2 * Math.Abs(Current) : 24;
                    TempC[j] = Math.Round(baseC + _tempWalk[j], 1);
                }
                Evaluate();
            }
        }

        // Protection bits that open the charge (or discharge) MOS.
        bool VoltTempBlocked(bool charging) => charging
            ? (Sta1 & 0x05) != 0 || (Sta2 & 0x75) != 0
            : (Sta1 & 0x0A) != 0 || (Sta2 & 0x7A) != 0;
        bool CurrentBlocked(bool charging) => (Sta1 & (charging ? 0x50 : 0x60)) != 0;

        // A protection sets when its value passes the protect level and clears once back past the recover level.
        bool Latch(string name, bool enabled, bool over, bool back)
        {
            if (!enabled || back) _latched.Remove(name);
            else if (over) _latched.Add(name);
            return _latched.Contains(name);
        }

        /// <summary>Computes alarm and protection bits from the cell/temperature values against the stored parameters.</summary>
        void Evaluate()
        {
            byte s1 = 0, s2 = 0, s8 = 0, s9 = 0;
            int max = CellMv.Max(), min = CellMv.Min(), total = TotalMv;
            bool dsg = Demand < 0;
            bool en(byte c) => Field(c, 0) != 0;

            if (Latch("cov", en(0xC0), max >= Field(0xC0, 1), max <= Field(0xC0, 3))) s1 |= 0x01;
            if (Latch("cuv", en(0xC2), min <= Field(0xC2, 1), min >= Field(0xC2, 3))) s1 |= 0x02;
            if (Latch("pov", en(0xC4), total >= Field(0xC4, 1), total <= Field(0xC4, 3))) s1 |= 0x04;
            if (Latch("puv", en(0xC6), total <= Field(0xC6, 1), total >= Field(0xC6, 3))) s1 |= 0x08;
            // Current protections hold while the charger or load still asks for more than the limit.
            if (en(0xC8) && Demand >= Field(0xC8, 1)) s1 |= 0x10;
            if (en(0xCA) && -Demand >= Math.Abs(Field(0xCA, 1))) s1 |= 0x20;
            if (Math.Abs(Demand) >= Field(0xD2, 0)) s1 |= 0x40;
            if (en(0xC0) && max >= Field(0xC0, 2)) s8 |= 0x01;
            if (en(0xC2) && min <= Field(0xC2, 2)) s8 |= 0x02;
            if (en(0xC4) && total >= Field(0xC4, 2)) s8 |= 0x04;
            if (en(0xC6) && total <= Field(0xC6, 2)) s8 |= 0x08;
            if (en(0xC8) && Demand >= Field(0xC8, 2)) s8 |= 0x10;
            if (en(0xCA) && -Demand >= Math.Abs(Field(0xCA, 2))) s8 |= 0x20;
            for (int i = 0; i < Cells; i++)
            {
                int v = CellMv[i];
                Balancing[i] = Current > 0 && v >= Field(0xA5, 0) && v - min >= Field(0xA5, 1);
                CellStatus[i] = (byte)((Balancing[i] ? 0x10 : 0) |
                    (en(0xC0) && v >= Field(0xC0, 2) ? 2 : en(0xC2) && v <= Field(0xC2, 2) ? 1 : 0));
            }

            // Temperatures in 0.1 K, as the parameters hold them.
            int[] k = TempC.Select(c => (int)Math.Round(c * 10 + 2730)).ToArray();
            int tMax = k.Take(CellTemps).Max(), tMin = k.Take(CellTemps).Min(), mos = k[CellTemps], env = k[CellTemps + 1];
            if (Latch("cot", en(0xCC), tMax >= Field(0xCC, 1), tMax <= Field(0xCC, 3))) s2 |= (byte)(dsg ? 0x02 : 0x01);
            if (Latch("cut", en(0xCE), tMin <= Field(0xCE, 1), tMin >= Field(0xCE, 3))) s2 |= (byte)(dsg ? 0x08 : 0x04);
            if (Latch("mot", en(0xD0), mos >= Field(0xD0, 1), mos <= Field(0xD0, 3))) s2 |= 0x10;
            if (Latch("eht", en(0xD6), env >= Field(0xD6, 5), env <= Field(0xD6, 6))) s2 |= 0x20;
            if (Latch("elt", en(0xD6), env <= Field(0xD6, 1), env >= Field(0xD6, 3))) s2 |= 0x40;
            if (en(0xCC) && tMax >= Field(0xCC, 2)) s9 |= (byte)(dsg ? 0x02 : 0x01);
            if (en(0xCE) && tMin <= Field(0xCE, 2)) s9 |= (byte)(dsg ? 0x04 : 0x08);
            if (en(0xD6) && env >= Field(0xD6, 6)) s9 |= 0x10;   // ambient warm enough to be past its recovery level
            if (en(0xD6) && env <= Field(0xD6, 2)) s9 |= 0x20;
            if (en(0xD0) && mos >= Field(0xD0, 2)) s9 |= 0x40;
            if (Soc <= LowSoc) s9 |= 0x80;
            for (int j = 0; j < k.Length; j++)
            {
                bool high, low;
                if (j < CellTemps) { high = en(0xCC) && k[j] >= Field(0xCC, 2); low = en(0xCE) && k[j] <= Field(0xCE, 2); }
                else if (j == CellTemps) { high = en(0xD0) && k[j] >= Field(0xD0, 2); low = false; }
                else { high = en(0xD6) && k[j] >= Field(0xD6, 6); low = en(0xD6) && k[j] <= Field(0xD6, 2); }
                TempStatus[j] = (byte)(high ? 2 : low ? 1 : 0);
            }
            Sta1 = s1; Sta2 = s2; Sta8 = s8; Sta9 = s9; Sta5 = 0;
            int any = s1 | s8;                            // status bytes: 0 normal, 1 low, 2 high
            ChgCurrStatus = (byte)((any & 0x10) != 0 ? 2 : 0);
            DsgCurrStatus = (byte)((any & 0x20) != 0 ? 2 : 0);
            TotalVoltStatus = (byte)((any & 0x04) != 0 ? 2 : (any & 0x08) != 0 ? 1 : 0);
        }

        void Tick()
        {
            DateTime now = DateTime.Now;
            Simulate(Math.Min(60, (now - _lastStep).TotalSeconds));
            _lastStep = now;
            if (StoreOn != 0 && (now - _lastRecord).TotalMinutes >= Interval)
            {
                History.Add(Record(DeviceTime));
                _lastRecord = now;
            }
        }

        public DateTime DeviceTime => DateTime.Now + ClockOffset;

        static byte[] TimeBytes(DateTime t) =>
            new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };

        static DateTime? FromBytes(byte[] b)
        {
            try { return new DateTime(2000 + b[0], b[1], b[2], b[3], b[4], b[5]); } catch { return null; }
        }

        static void U16(List<byte> b, int v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
        static void U32(List<byte> b, long v) { b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v); }

        /// <summary>One history record: time, cells, temperatures, current, voltage, capacities, five status bytes.</summary>
        byte[] Record(DateTime t)
        {
            var b = new List<byte>(TimeBytes(t)) { Cells };
            foreach (int v in CellMv) U16(b, v);
            b.Add((byte)TempC.Length);
            foreach (double c in TempC) U16(b, (int)Math.Round(c * 10 + 2730));
            U32(b, (int)Math.Round(Current * 100));
            U32(b, TotalMv);
            U32(b, (long)RemainCap);
            U32(b, (long)FullCap);
            b.AddRange(new[] { Sta1, Sta2, Sta5, Sta8, Sta9 });
            return b.ToArray();
        }

        byte[] Analog()
        {
            var b = new List<byte> { 0, Address, Cells };
            foreach (int v in CellMv) U16(b, v);
            b.Add((byte)TempC.Length);                    // cell sensors, then MOS, then ambient
            foreach (double c in TempC) U16(b, (int)Math.Round(c * 10 + 2730));
            U32(b, (int)Math.Round(Current * 100));       // 10 mA
            U32(b, TotalMv);
            U32(b, (long)RemainCap);
            b.Add(4);                                     // user-defined items that follow: full, cycles, design, SOC
            U32(b, (long)FullCap);
            U16(b, Cycles);
            U32(b, (long)DesignCap);
            b.Add((byte)Soc);
            return b.ToArray();
        }

        byte[] Alarm()
        {
            var b = new List<byte> { 0, Address, Cells };
            b.AddRange(CellStatus);
            b.Add((byte)TempStatus.Length);
            b.AddRange(TempStatus);
            b.AddRange(new[] { ChgCurrStatus, TotalVoltStatus, DsgCurrStatus });
            byte mos = (byte)((VoltTempBlocked(true) || CurrentBlocked(true) ? 0 : 1) | (VoltTempBlocked(false) || CurrentBlocked(false) ? 0 : 2));
            b.AddRange(new byte[] { Sta1, Sta2, 0, 0, Sta5, mos, 0, Sta8, Sta9 });
            return b.ToArray();
        }

        // ---------------------------------------------------------------- protocol

        /// <summary>Answers one request frame; null when the frame is not for this board or unreadable.</summary>
        public byte[] Handle(byte[] frame)
        {
            if (frame == null || frame.Length < 18 || frame[0] != 0x7E || frame[frame.Length - 1] != 0x0D) return null;
            string s = Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
            if (!TryHex(s.Substring(2, 2), out byte adr) || adr != Address) return null;
            string ver = s.Substring(0, 2);
            TryHex(s.Substring(6, 2), out byte cid2);
            int sum = 0;
            for (int i = 1; i < frame.Length - 5; i++) sum += frame[i];
            if (((-sum) & 0xFFFF).ToString("X4") != s.Substring(s.Length - 4)) return Reply(ver, 2, null);
            if (!ushort.TryParse(s.Substring(8, 4), System.Globalization.NumberStyles.HexNumber, null, out ushort lenField)
                || lenField != LengthField(s.Length - 16)) return Reply(ver, 3, null);
            byte[] info = new byte[(s.Length - 16) / 2];
            for (int i = 0; i < info.Length; i++)
                if (!TryHex(s.Substring(12 + 2 * i, 2), out info[i])) return Reply(ver, 5, null);
            if (s.Substring(4, 2) != "46") return Reply(ver, 4, null);
            lock (_lock)
            {
                // The simulated pack advances only when a request for this board arrives, by at
                // most 60 s of wall time per step, and history records are added only then. A real
                // board keeps running between requests.
                Tick();
                byte rtn = Answer(cid2, info, out byte[] data);
                return Reply(ver, rtn, rtn == 0 ? data : null);
            }
        }

        static bool TryHex(string h, out byte b) =>
            byte.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out b);

        /// <summary>Length field: low 12 bits the count of info characters, top nibble a check of its three nibbles.</summary>
        public static ushort LengthField(int chars)
        {
            int sum = (chars & 0xF) + ((chars >> 4) & 0xF) + ((chars >> 8) & 0xF);
            return (ushort)((((-sum) & 0xF) << 12) | chars);
        }

        /// <summary>Builds a frame: ver, address, CID1 0x46, code (RTN in a reply), length, info, checksum.</summary>
        public static byte[] Frame(string ver, byte adr, byte code, byte[] info)
        {
            var sb = new StringBuilder(ver + adr.ToString("X2") + "46" + code.ToString("X2"));
            int chars = (info?.Length ?? 0) * 2;
            sb.Append(LengthField(chars).ToString("X4"));
            if (info != null) foreach (byte x in info) sb.Append(x.ToString("X2"));
            int sum = 0;
            foreach (char c in sb.ToString()) sum += c;
            sb.Append(((-sum) & 0xFFFF).ToString("X4"));
            var bytes = new List<byte> { 0x7E };
            bytes.AddRange(Encoding.ASCII.GetBytes(sb.ToString()));
            bytes.Add(0x0D);
            return bytes.ToArray();
        }

        byte[] Reply(string ver, byte rtn, byte[] info) => Frame(ver, Address, rtn, info);

        static byte[] Ascii(string text, int width) => Encoding.ASCII.GetBytes((text ?? "").PadRight(width).Substring(0, width));

        /// <summary>The return code (0 accepted, 4 unknown CID2, 5 bad format, 6 bad data) and the reply INFO.</summary>
        byte Answer(byte cid2, byte[] info, out byte[] data)
        {
            data = null;
            if (Layouts.ContainsKey(cid2)) { data = (byte[])_params[cid2].Clone(); return 0; }
            if (WriteToRead.TryGetValue(cid2, out byte read))
            {
                if (info.Length != Layouts[read].Sum(Width)) return 5;
                _params[read] = info;
                Evaluate();
                return 0;
            }
            switch (cid2)
            {
                case 0x11: data = Ascii((Rs232 ? "RS232" : "RS485") + "-0001", 10).Concat(Ascii(ProtocolVersion, 2)).ToArray(); return 0;
                case 0xB0: data = Ascii(Version, 20); return 0;
                case 0xB1: data = Ascii(BmsSn, 30).Concat(Ascii(PackSn, 30)).ToArray(); return 0;
                case 0x31: data = Analog(); return 0;
                case 0x33: data = Alarm(); return 0;
                case 0x90:
                    if (info.Length != 2) return 5;
                    int idx = (info[0] << 8) | info[1];
                    data = idx < History.Count ? History[idx] : null;   // past the last record: empty INFO
                    return 0;
                case 0xA2: History.Clear(); return 0;                  // delete the stored records
                case 0x93: RestoreDefaults(); Evaluate(); return 0;
                case 0x95:
                    var cap = new List<byte>();
                    U32(cap, (long)RemainCap); U32(cap, (long)FullCap); U32(cap, (long)DesignCap);
                    data = cap.ToArray();
                    return 0;
                case 0x96:
                    if (info.Length != 12) return 5;
                    long rem = U32At(info, 0), full = U32At(info, 4), design = U32At(info, 8);
                    if (full == 0 || design == 0) return 6;
                    FullCap = full; DesignCap = design; RemainCap = Math.Min(rem, full);
                    return 0;
                case 0xA0: data = TimeBytes(DeviceTime); return 0;
                case 0xA9: data = StartTime; return 0;
                case 0xAB: data = EndTime; return 0;
                case 0xA1:
                case 0xA8:
                case 0xAA:
                    if (info.Length != 6) return 5;
                    DateTime? t = FromBytes(info);
                    if (t == null) return 6;
                    if (cid2 == 0xA1) ClockOffset = t.Value - DateTime.Now;
                    else if (cid2 == 0xA8) StartTime = info; else EndTime = info;
                    return 0;
                case 0xA6:
                    if (info.Length != 1) return 5;
                    if (info[0] == 0) return 6;
                    Interval = info[0];
                    return 0;
                case 0xEE:
                    if (info.Length < 1) return 5;
                    switch (info[0])
                    {
                        case 0x01: TestMode = true; return 0;              // test mode
                        case 0x02: return 0;                                // end battery activation
                        case 0xE5: data = new[] { (byte)0xE5, Interval, StoreOn }; return 0;
                        case 0xE1: data = TimeBytes(DeviceTime); return 0;  // basic info for the handshake
                        case 0xE2: case 0xE3: return info.Length == 7 ? (byte)0 : (byte)5;
                        default: return 6;
                    }
                case 0xEF:
                    if (info.Length != 2) return 5;
                    CanProtocol = info[0]; Rs485Protocol = info[1];
                    return 0;
                case 0xF0: data = new[] { CanProtocol, Rs485Protocol }; return 0;
                case 0xDD:
                    if (info.Length != 2) return 5;
                    StartCurrent = (ushort)((info[0] << 8) | info[1]);
                    data = info;
                    return 0;
                case 0xDC: data = new[] { (byte)(StartCurrent >> 8), (byte)StartCurrent }; return 0;
                case 0xB2:
                    if (info.Length != 30) return 5;
                    BmsSn = Encoding.ASCII.GetString(info).TrimEnd();
                    return 0;
                case 0xB3:
                    if (info.Length < 1 || info.Length > 30) return 5;
                    PackSn = Encoding.ASCII.GetString(info).TrimEnd();
                    return 0;
                case 0x88:                                                  // relays: the sub-code is the new state
                    if (info.Length != 1) return 5;
                    byte sub = info[0];
                    if (sub >= 0x06 && sub <= 0x07) Relays = (byte)((Relays & ~0x01) | (sub == 0x06 ? 0x01 : 0));
                    else if (sub >= 0x0A && sub <= 0x0B) Relays = (byte)((Relays & ~0x02) | (sub == 0x0A ? 0x02 : 0));
                    else if (sub >= 0x0C && sub <= 0x0D) Relays = (byte)((Relays & ~0x04) | (sub == 0x0D ? 0x04 : 0));
                    else if (sub == 0x08 || sub == 0x09) ChargeLimit = sub;
                    else return 6;
                    data = new[] { sub };
                    return 0;
                case 0x89:                                                  // DI1: 0 on, 1 off; state bit 0x02
                case 0x8A:                                                  // DI2: 0 on, 1 off; state bit 0x04
                    if (info.Length != 1) return 5;
                    byte bit = (byte)(cid2 == 0x89 ? 0x02 : 0x04);
                    DiState = info[0] == 0 ? (byte)(DiState | bit) : (byte)(DiState & ~bit);
                    data = new[] { DiState };
                    return 0;
                case 0x8B:
                    if (info.Length != 1) return 5;
                    Mains = info[0];
                    data = new[] { Mains };
                    return 0;
                case 0x94:
                    if (info.Length != 1) return 5;
                    IntermittentThreshold = info[0];
                    data = new[] { IntermittentThreshold };
                    return 0;
                case 0xA3:
                    if (info.Length != 1) return 5;
                    PowerOnSetting = info[0];
                    return 0;
                case 0xAC:
                    if (info.Length != 2) return 5;
                    BatteryNo = (ushort)((info[0] << 8) | info[1]);
                    return 0;
                case 0x98: case 0x99: case 0x9A: case 0x9B: case 0x9C:   // calibrations (and activate/set/clear)
                    if (info.Length != 2 && info.Length != 4) return 5;
                    Calibrations[cid2] = info;
                    return 0;
                default:
                    return 4;
            }
        }

        static long U32At(byte[] b, int at) => ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3];

        // ---------------------------------------------------------------- serving

        /// <summary>Reads request frames from input and writes each reply to output until input ends.</summary>
        public void Serve(Stream input, Stream output, TextWriter log = null)
        {
            var buf = new byte[1024];
            var frame = new List<byte>();
            bool inFrame = false;
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    if (b == 0x7E) { frame.Clear(); inFrame = true; }
                    if (!inFrame) continue;
                    frame.Add(b);
                    if (b == 0x0D)
                    {
                        inFrame = false;
                        byte[] req = frame.ToArray();
                        byte[] reply = Handle(req);
                        log?.WriteLine("<- " + Encoding.ASCII.GetString(req, 1, req.Length - 2) + (reply == null ? "  (no reply)" : "\n-> " + Encoding.ASCII.GetString(reply, 1, reply.Length - 2)));
                        if (reply != null) { output.Write(reply, 0, reply.Length); output.Flush(); }
                    }
                    else if (frame.Count > 8192) inFrame = false;
                }
            }
        }
    }
}
