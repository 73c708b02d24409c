// Stand-in for Windows Management Instrumentation (System.Management), a Windows host service
// that Mono does not implement. Only the members TReader calls. The machine's serial devices are
// read from the text file named by WMI_DEVICE_FILE, one device a line:
//   <DeviceID> <PNPDeviceID> <caption>      e.g.  COM7 USB\VID_10C4&PID_EA60\0001 CP210x USB to UART Bridge (COM7)
// No file means no devices.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate = 3 }
    public enum AuthenticationLevel { Default = 0 }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        internal string QueryString { get; private set; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString) { }
    }

    /// <summary>A WMI object: named properties, looked up case-insensitively as WMI does.</summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object this[string propertyName] { get { return props[propertyName]; } }
    }

    public class ManagementObject : ManagementBaseObject { }

    /// <summary>One serial device of the device file.</summary>
    class Device
    {
        public string DeviceID, PNPDeviceID, Caption;

        public static List<Device> ReadAll()
        {
            var list = new List<Device>();
            string file = Environment.GetEnvironmentVariable("WMI_DEVICE_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return list;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 3) list.Add(new Device { DeviceID = f[0], PNPDeviceID = f[1], Caption = f[2] });
            }
            return list;
        }
    }

    /// <summary>Answers a Win32_PnPEntity query with one object a device.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { }

        public IEnumerable<ManagementObject> Get()
        {
            return Device.ReadAll().Select(d =>
            {
                var o = new ManagementObject();
                o.props["Caption"] = d.Caption;
                o.props["DeviceID"] = d.PNPDeviceID;
                return o;
            }).ToList();
        }

        public void Dispose() { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Polls the device file at the query's WITHIN interval and raises EventArrived for each device
    /// that came (__InstanceCreationEvent) or went (__InstanceDeletionEvent). The polling thread is
    /// a background thread, so it never keeps the process alive.
    /// </summary>
    public class ManagementEventWatcher
    {
        public event EventArrivedEventHandler EventArrived;
        public WqlEventQuery Query { get; set; }
        volatile bool running;

        public void Start()
        {
            string q = Query.QueryString;
            bool creation = q.Contains("__InstanceCreationEvent");
            Match within = Regex.Match(q, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            int interval = 1000 * (within.Success ? int.Parse(within.Groups[1].Value) : 1);
            List<Device> before = Device.ReadAll();
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(interval);
                    List<Device> now = Device.ReadAll();
                    List<Device> from = creation ? now : before, to = creation ? before : now;
                    foreach (Device d in from.Where(d => !to.Any(t => t.PNPDeviceID == d.PNPDeviceID)))
                    {
                        var target = new ManagementBaseObject();
                        target.props["PNPDeviceID"] = d.PNPDeviceID;
                        target.props["DeviceID"] = d.DeviceID;
                        target.props["Name"] = d.Caption;
                        var ev = new ManagementBaseObject();
                        ev.props["TargetInstance"] = target;
                        if (running && EventArrived != null) EventArrived(this, new EventArrivedEventArgs(ev));
                    }
                    before = now;
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { running = false; }
    }
}
