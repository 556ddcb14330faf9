// Stand-in for the Windows serial driver's event thread: Mono's SerialPort never raises
// DataReceived, so this pump raises it for every open SerialPort of the open forms while bytes wait.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SerialEventHost
{
    public static class SerialEventPump
    {
        static readonly MethodInfo OnDataReceived =
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        static readonly object CharsArgs = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
        static Thread _thread;
        static volatile bool _running;
        static List<SerialPort> _ports = new List<SerialPort>();
        static DateTime _scanned = DateTime.MinValue;

        /// <summary>Starts the background pump (idempotent); it looks for waiting bytes every periodMs.</summary>
        public static void Start(int periodMs = 5)
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(() =>
            {
                while (_running)
                {
                    try { PumpOnce(); } catch { }   // forms come and go while we look
                    Thread.Sleep(periodMs);
                }
            }) { IsBackground = true, Name = "SerialEventPump" };
            _thread.Start();
        }

        public static void Stop() => _running = false;

        /// <summary>Raises DataReceived once for each open port that has bytes waiting.</summary>
        /// <remarks>The handler runs on the pump's own thread (as on the Windows event thread, not on the
        /// busy thread pool), so a port is never raised again while its previous handler call runs.</remarks>
        public static void PumpOnce()
        {
            if ((DateTime.Now - _scanned).TotalMilliseconds > 200) { _ports = FindPorts(); _scanned = DateTime.Now; }
            foreach (SerialPort port in _ports)
            {
                try
                {
                    if (port.IsOpen && port.BytesToRead > 0) OnDataReceived.Invoke(port, new[] { CharsArgs });
                }
                catch { }   // the port closed under us, or the handler threw: the driver would go on too
            }
        }

        /// <summary>The SerialPort fields of every open form and of the forms hosted inside them.</summary>
        public static List<SerialPort> FindPorts()
        {
            var forms = new List<Form>();
            foreach (Form f in Application.OpenForms.Cast()) AddForms(f, forms);
            var ports = new List<SerialPort>();
            foreach (Form f in forms)
                for (Type t = f.GetType(); t != null && t != typeof(Form); t = t.BaseType)
                    foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(SerialPort).IsAssignableFrom(fi.FieldType) && fi.GetValue(f) is SerialPort p && !ports.Contains(p))
                            ports.Add(p);
            return ports;
        }

        static void AddForms(Control c, List<Form> forms)
        {
            if (c is Form f && !forms.Contains(f)) forms.Add(f);
            foreach (Control child in c.Controls.Cast()) AddForms(child, forms);
        }

        // Copies a collection first, since the UI thread may change it while we walk it.
        static List<Form> Cast(this FormCollection c) { var l = new List<Form>(); foreach (Form f in c) l.Add(f); return l; }
        static List<Control> Cast(this Control.ControlCollection c) { var l = new List<Control>(); foreach (Control x in c) l.Add(x); return l; }
    }
}
