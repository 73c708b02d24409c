/*
 * Contains the entry point, which allows only one running instance and then shows the main form,
 * together with data types and a serial port watcher. QTORQ carries one torque reading, including
 * the fields insertHist writes. QPACKET packs three flags into bits of one integer. vcpMonitor
 * keeps a caller-supplied port dictionary in step with supported USB serial adapters being plugged
 * in or removed, using WMI events raised on background threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using dalveLix;
using System.Threading;

namespace WindowsFormsApplication1
{
    public class QTORQ
    {
        public long rid;
        public DateTime dt;
        public string tag;
        public float torque1;
        public float torque2;
        public byte unit;
        public byte result;
    }
    /// <summary>
    /// The flags live in bits 1 to 3 of type, and bit 0 is unused. Example: setting FOUND and then
    /// TORQ gives type 2 | 8 = 10, and clearing FOUND afterwards leaves 8.
    /// </summary>
    public class QPACKET
    {
        uint type;
        public bool FOUND
        {
            get { return bs(1); }
            set { bs(1, value); }
        }
        public bool LOST
        {
            get { return bs(2); }
            set { bs(2, value); }
        }
        public bool TORQ
        {
            get { return bs(3); }
            set { bs(3, value); }
        }
        /// <summary>
        /// Objects Tag
        /// </summary>
        public object Tag;

        bool bs(int bit)
        {
            return ((type & (1 << bit)) > 0);
        }
        /// <summary>
        /// Setting a flag ORs in its bit; clearing ANDs with the bit's complement, so the other
        /// flags are unchanged.
        /// </summary>
        void bs(int bit, bool set)
        {
            if (set) type = type | (((uint)1) << bit);
            else type = (uint)(type & (~(1 << bit)));

        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A named mutex in the Global namespace is visible across all sessions on the machine.
            // WaitOne with a zero timeout returns at once, and returns false when another process
            // owns the mutex. The using block keeps it held until the main form closes.
            using (Mutex mutex = new Mutex(false, "Global\\" + APP.appName))
            {
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("Instance already running");
                    return;
                }
                Application.Run(new fUpload());
            }
        }
    }

    /// <summary>
    /// Works on the caller's dictionary object itself, so added and removed ports appear there.
    /// Readers elsewhere should lock the same object the handlers lock.
    /// </summary>
    class vcpMonitor
    {
        Dictionary<string, RCVREC> mPorts = null;
        ManagementEventWatcher insertWatcher;
        ManagementEventWatcher removeWatcher;

        public vcpMonitor(Dictionary<string, RCVREC> portDic)
        {
            mPorts = portDic;

            // The watchers are created and started on a separate thread. That thread ends once
            // usbSerialMonitor returns, while the watchers keep raising events.
            Thread monitorThread = new Thread(new ThreadStart(usbSerialMonitor));
            monitorThread.Start();

        }
        public void close()
        {
            insertWatcher.Stop();
            removeWatcher.Stop();
        }

        /// <summary>
        /// Runs on a WMI callback thread and writes to the shared dictionary under its lock.
        /// </summary>
        void usbSerialInserted(object sender, EventArrivedEventArgs ev)
        {
            ManagementBaseObject target = (ManagementBaseObject)ev.NewEvent["TargetInstance"];

            string pnpid = (string)target["PNPDeviceID"];     
            string portId=null;

            // Only adapters whose PNP device ID contains one of three VID/PID pairs are tracked.
            // Any other serial port leaves portId null and is ignored.
            if (pnpid.Contains("VID_10C4") && pnpid.Contains("PID_EA60"))
            {
                portId = (string)target["DeviceID"];
            }
            else if (pnpid.Contains("VID_0483") && pnpid.Contains("PID_5740"))
            {
                portId = (string)target["DeviceID"];
            }
            else if (pnpid.Contains("VID_067B") && pnpid.Contains("PID_23D3"))
            {
                portId = (string)target["DeviceID"];
            }

            if(portId!=null ){
           
                // A port already in the dictionary is left as it is, so a repeated arrival does
                // not reset its state.
                lock (mPorts) if (!mPorts.ContainsKey(portId))
                {
                    RCVREC u = new RCVREC();
                    u.portName = portId;
                    u.port = null;
                    u.state = DSTA.UNKNOW;

                    mPorts.Add(portId, u);
                    System.Diagnostics.Debug.WriteLine(String.Format("Add port ({0}) to uarts", portId));
                }
            }
        }

        void usbSerialRemoved(object sender, EventArrivedEventArgs ev)
        {
            ManagementBaseObject target = (ManagementBaseObject)ev.NewEvent["TargetInstance"];

            string pnpid = (string)target["PNPDeviceID"];
            System.Diagnostics.Debug.WriteLine((string)target["PNPDeviceID"] + " Removed!");
            System.Diagnostics.Debug.WriteLine((string)target["DeviceID"] + " Removed!");
            System.Diagnostics.Debug.WriteLine((string)target["Name"] + " Removed!");

            string portId = null;
            if (pnpid.Contains("VID_10C4") && pnpid.Contains("PID_EA60"))
            {
                portId = (string)target["DeviceID"];
            }
            else if (pnpid.Contains("VID_0483") && pnpid.Contains("PID_5740"))
            {
                portId = (string)target["DeviceID"];
            }
            else if (pnpid.Contains("VID_067B") && pnpid.Contains("PID_23D3"))
            {
                portId = (string)target["DeviceID"];
            }

            if (portId != null)
            {
                RCVREC u;
                lock (mPorts) if (mPorts.TryGetValue(portId, out u))
                {
                    System.Diagnostics.Debug.WriteLine(String.Format("Removing {0} ...", portId));
                    // The entry is only marked REMOVED, not deleted. If the same port name is
                    // inserted again later, it is found already present, so the entry is neither
                    // added again nor reset.
                    u.state = dalveLix.DSTA.REMOVED;
                }
            }
        }

        public void usbSerialMonitor()
        {
            insertWatcher = new ManagementEventWatcher();
            removeWatcher = new ManagementEventWatcher();

            // WITHIN 2 makes WMI poll Win32_SerialPort every 2 seconds, so arrivals and removals
            // can be reported up to about that late.
            WqlEventQuery sqlI = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'");

            WqlEventQuery sqlR = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'");

            // Handlers are attached before Start so that no early event is missed.
            insertWatcher.EventArrived += new EventArrivedEventHandler(usbSerialInserted);
            removeWatcher.EventArrived += new EventArrivedEventHandler(usbSerialRemoved);

            // Set the event query
            insertWatcher.Query = sqlI;
            insertWatcher.Start();
            // Set the event query
            removeWatcher.Query = sqlR;
            removeWatcher.Start();
            System.Diagnostics.Debug.WriteLine("start usbSerialMonitor...");
        }
    }

}
