// Part of the stand-in for the tester's serial device: it stands for Windows' serial event
// thread, which Mono lacks on Linux (SerialPort.DataReceived is never raised there). It runs
// TReader's own entry point unchanged and, while the program runs, one worker thread raises
// DataReceived on each open port of the window's rcvDic that has bytes waiting, one port at a
// time, as Windows does.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;

static class TReaderLauncher
{
    [STAThread]
    static void Main()
    {
        new Thread(RaiseDataReceived) { IsBackground = true }.Start();
        typeof(fUpload).Assembly.EntryPoint.Invoke(null, null);
    }

    static void RaiseDataReceived()
    {
        object args = typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
            null, new[] { typeof(SerialData) }, null).Invoke(new object[] { SerialData.Chars });
        MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
            null, new[] { args.GetType() }, null);
        while (true)
        {
            Thread.Sleep(10);
            try
            {
                fUpload window = Application.OpenForms.OfType<fUpload>().FirstOrDefault();
                if (window == null || window.rcvDic == null) continue;
                foreach (var dev in window.rcvDic.Values.ToArray())
                {
                    SerialPort port = dev.port;
                    if (port != null && port.IsOpen && port.BytesToRead > 0) raise.Invoke(port, new[] { args });
                }
            }
            catch (InvalidOperationException) { } // a collection or port that changed meanwhile
            catch (IOException) { }
        }
    }
}
