using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TReader.Tests
{
    /// <summary>
    /// The window's thread: a message loop that runs for the whole test run, the way Program.Main's
    /// Application.Run does. Every message box it raises is recorded in Boxes and closed, and a
    /// file dialog is answered with the name given to Answer.
    /// </summary>
    static class Ui
    {
        /// <summary>The folder above HOME, which the test run settings point at bin/testhome/home.</summary>
        public static readonly string Root = Path.GetDirectoryName(Environment.GetEnvironmentVariable("HOME"));
        public static readonly List<string> Boxes = new List<string>();
        public static string Answer;
        static Control host;

        static Ui()
        {
            if (Path.GetFileName(Root) == "testhome") Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            Environment.CurrentDirectory = Root;
            var ready = new ManualResetEvent(false);
            Control c = null;
            var ui = new Thread(() =>
            {
                c = new Control();
                IntPtr h = c.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            host = c;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    host.BeginInvoke(new Action(CloseBoxes));
                }
            }) { IsBackground = true }.Start();
        }

        static void CloseBoxes()
        {
            foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                if (f.GetType().Name == "MessageBoxForm")
                {
                    Boxes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                    f.Close();
                }
                else if (f.GetType().Name == "DialogForm" && Answer != null)
                {
                    // Mono's file dialog: the editable box takes the name, then Open or Save.
                    Control[] controls = f.Controls.Cast<Control>().ToArray();
                    controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Answer;
                    Answer = null;
                    controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                }
            }
        }

        public static T Run<T>(Func<T> work) { return (T)host.Invoke(work); }
        public static void Run(Action work) { host.Invoke(work); }

        /// <summary>fUpload, created and shown as Program.Main does.</summary>
        public static fUpload Start()
        {
            return Run(() => { var f = new fUpload(); f.Show(); return f; });
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return Run(() => o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args));
        }

        /// <summary>Writes the System.Management stand-in's device file, one device a line.</summary>
        public static void Devices(params string[] lines)
        {
            string file = Path.Combine(Root, "devices.txt");
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("WMI_DEVICE_FILE", file);
        }

        /// <summary>The rows a query gives, each as its column values.</summary>
        public static List<object[]> Rows(string path, string sql)
        {
            using (var cnn = new SQLiteConnection("Data Source=" + path))
            using (var cmd = new SQLiteCommand(sql, cnn))
            {
                cnn.Open();
                var rows = new List<object[]>();
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        /// <summary>The tables of an SQLite file, by name.</summary>
        public static string[] Tables(string path)
        {
            return Rows(path, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name").Select(r => (string)r[0]).ToArray();
        }

        /// <summary>Waits up to 10 s for a condition checked on the window's thread.</summary>
        public static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
