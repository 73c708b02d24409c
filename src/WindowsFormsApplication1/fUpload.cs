/*
 * Collects torque readings from serial devices, stores them and shows them in a grid. On load the
 * form reads the monitored ports into rcvDic and starts two threads: deviceMonitor opens ports,
 * sends discovery frames and ages out silent devices, while insertThread drains bQueue, writing
 * each reading through eqdb.insertHist and adding it to the grid. serialReceived runs on each
 * port's receive event, splits the byte stream into binary frames and CR LF text lines, and feeds
 * readings and discovery results into bQueue. rcvDic is shared by these paths and guarded by
 * lock(rcvDic), and worker threads reach the controls through BeginInvoke. Inquiry and Excel
 * export work on the same grid, reading back from the SQLite file named by CMM.histDB.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EQDB;
using dalveLix;
using System.Diagnostics;
using System.Threading;
using FontAwesomeNet;
using System.Globalization;

namespace WindowsFormsApplication1 {
    public partial class fUpload : Form{
        public RCVREC xDev;
        /// <summary>
        /// Devices keyed by port name, since serialReceived looks them up by SerialPort.PortName.
        /// COMMS.loadMonitoredPorts fills it in fUpload_Load, and the UI, monitor and serial-event
        /// threads all use it, so every access in this form takes lock(rcvDic).
        /// </summary>
        public Dictionary<string, RCVREC> rcvDic;

        /// <summary>
        /// Created in fUpload_Load over the same rcvDic; the form only holds the reference.
        /// </summary>
        private vcpMonitor vcpdaemon;

        public long prevAck = -1;
        public Dictionary<uint, uint> recKey = new Dictionary<uint, uint>();

        /// <summary>
        /// Signature used to re-post addUploadList onto the grid's UI thread.
        /// </summary>
        private delegate void dlgAddUploadList(int act, QTORQ wRec);

        /// <summary>
        /// Producer/consumer channel: serialReceived and deviceMonitor add QPACKET items and
        /// insertThread takes them. It stays null until fUpload_Load creates it, which is why
        /// producers check for null; a null item is the shutdown signal added in
        /// fUpload_FormClosing.
        /// </summary>
        public BlockingCollection<Object> bQueue = null;
        /// <summary>
        /// Loop flag for both worker threads, cleared by fUpload_FormClosing or by a failing Take.
        /// </summary>
        public bool keepRunning = true;
        /// <summary>
        /// Whether the language controls are shown; the gear icon toggles it.
        /// </summary>
        bool showConfig = false;

        public fUpload() { InitializeComponent();}

        /// <summary>
        /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns at once, so the caller does not wait. On the UI thread it appends one row,
        /// scrolls it into view and selects it.
        /// </summary>
        private void addUploadList(int act, QTORQ wRec) {
            if(dgvUpload.InvokeRequired) {
                dgvUpload.BeginInvoke(new dlgAddUploadList(addUploadList), new Object[] { act, wRec});
            }else {
                String resultStr = "";
                // Result codes 1, 2 and 3 show as LO, OK and HI; any other code leaves the cell
                // empty.
                switch(wRec.result) {
                    case 1: resultStr = "LO"; break;
                    case 2: resultStr = "OK"; break;
                    case 3: resultStr = "HI"; break;
                }
                dgvUpload.Rows.Add( wRec.rid.ToString(), wRec.dt.ToString("yyyy/MM/dd HH:mm:ss"), wRec.tag, wRec.torque2.ToString(),
                                    CMM.getUnitStr(wRec.unit), resultStr );
                dgvUpload.FirstDisplayedScrollingRowIndex = dgvUpload.RowCount - 1;
                dgvUpload.Rows[dgvUpload.RowCount - 1].Selected = true;
                dgvUpload.AutoResizeColumns();
            }
        }

        /// <summary>
        /// Sets six columns with translated headers, in the same order addUploadList and runQuery
        /// add cells: #, Date Time, Tag, Measured, Unit, Result.
        /// </summary>
        private void loadColumnHeaders() {
            int i = 0;

            dgvUpload.ColumnCount = 6;
            dgvUpload.Columns[i++].HeaderCell.Value = ML.tr(12, "#");
            dgvUpload.Columns[i++].HeaderCell.Value = ML.tr(13, "Date Time");
            dgvUpload.Columns[i++].HeaderCell.Value = ML.tr(14, "Tag");
            // i stays at 3 across these lines, so the header, the right alignment and the width
            // all apply to Measured; the following i++ moves on to Unit.
            dgvUpload.Columns[i  ].HeaderCell.Value = ML.tr(15, "Measured");
            dgvUpload.Columns[i  ].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgvUpload.Columns[i++].Width *= 2;
            dgvUpload.Columns[i++].HeaderCell.Value = ML.tr(16, "Unit");
            dgvUpload.Columns[i  ].HeaderCell.Value = ML.tr(17, "Result");
            dgvUpload.Columns[i++].Width *= 2;
            dgvUpload.AutoResizeColumns();
        }

        /// <summary>
        /// Consumer loop for bQueue. A TORQ packet is stored and shown, a FOUND packet switches the
        /// group header to the connected text, and a LOST packet may switch it back. Header changes
        /// go through BeginInvoke because this thread does not own the controls.
        /// </summary>
        private void insertThread() {
            keepRunning = true;
            QTORQ t;
            QPACKET qr = null;
            do {
                // Take blocks until an item arrives; any exception from it ends the loop.
                try       { qr = (QPACKET)bQueue.Take(); }
                catch(Exception ex) {
                    Console.WriteLine(String.Format("{0}", ex));
                    keepRunning = false;
                } 
                // A null item, the shutdown signal, does no work; the loop then ends because
                // keepRunning was cleared before it was added.
                if (qr != null) {
                    if (qr.TORQ) {
                        t = (QTORQ)qr.Tag;
                        // The tag typed in tbTag is stamped on each reading as it is stored, and
                        // the value insertHist returns becomes rid, shown in the # column.
                        t.tag = tbTag.Text;
                        t.rid = eqdb.insertHist(t, CMM.histDB);
                        addUploadList(1, t);
                    }else if(qr.FOUND) {
                        gbUpload.BeginInvoke(new Action(() => {
                            gbUpload.Text = ML.tr(3, "Tester Connected");
                        }));
                    }else if(qr.LOST) {
                        // The No Device header comes back only when no remaining device has a
                        // state at or above DISCOVERED, so losing one of several devices leaves
                        // the header unchanged.
                        bool lost = true;
                        lock(rcvDic) foreach(KeyValuePair<string, RCVREC> rec in rcvDic) {
                            if(rec.Value.state >= DSTA.DISCOVERED) {
                                lost = false;
                                break;
                            }
                        }
                        if(lost) {
                            gbUpload.BeginInvoke(new Action(() => {
                                gbUpload.Text = ML.tr(2, "No Device");
                            }));
                        }
                    }
                }
            } while(keepRunning);
        }

        public static int getStrUnit(String uStr) {
            List<String> uList = new List<string>() { "N.m", "lbf.in", "lbf.ft", "kgf.cm", "Unknow unit" };
            // Case-insensitive prefix match that returns the first matching index: "n.m" gives 0,
            // "lbf" gives 1 because "lbf.in" comes before "lbf.ft", an empty token gives 0, and no
            // match gives -1.
            return uList.FindIndex(x => x.ToUpper().StartsWith(uStr.ToUpper()));
        }

        private void showConfigs(bool show) {
            lbLang.Enabled = cmbLang.Enabled = show;
            lbLang.Visible = cmbLang.Visible = show;
        }
        
        /// <summary>
        /// Runs on the port's receive thread for each DataReceived event. The bytes are scanned
        /// with start as the scan position and end as the first byte not yet consumed. It
        /// recognises binary frames that begin with CMD.START and carry their total length in the
        /// second byte, and CR LF-terminated text lines that carry a reading.
        /// </summary>
        private void serialReceived(object sender, SerialDataReceivedEventArgs e) {
            SerialPort sp = (SerialPort)sender;
            // A fresh buffer is made for each event; the only continuity between events is
            // dev.partial.
            byte[] buf1 = new byte[CMM.MAX_PKT_BUFF];
            int i = 0;
            int remain = 0, start = 0, end = 0;

            RCVREC dev;
            // Events from a port that is no longer in rcvDic are ignored. The lock is released
            // before parsing, so dev is used without it afterwards.
            lock(rcvDic) if(!rcvDic.TryGetValue(sp.PortName, out dev)) return;
            if(!sp.IsOpen) return;
            // The unfinished line or frame left at the end of the last event comes first.
            if(dev.partial != null) {
                Array.Copy(dev.partial, buf1, dev.partial.Length);
                i = dev.partial.Length;
            }
            try {
                while(sp.BytesToRead > 0) {
                    remain = CMM.MAX_PKT_BUFF - i;
                    // When fewer than 128 bytes are free, the unconsumed bytes from end onward
                    // move to the front. Example: i=1950 and end=1900 give i=50, leaving 1998
                    // bytes free for the next Read. Unconsumed bytes that still fill the buffer
                    // hold no line or frame and are dropped.
                    if(remain < 128) {
                        remain = 0;
                        for(int k = end; k < i; k++) {
                            buf1[remain++] = buf1[k];
                        }
                        i = i - end;
                        start = start - end;
                        end = 0;
                        if(i > CMM.MAX_PKT_BUFF - 128) i = start = 0;
                        remain = CMM.MAX_PKT_BUFF - i;
                    }
                    i += sp.Read(buf1, i, remain);
                    // Marks the device alive 3,000,000 ticks (300 ms) ahead; deviceMonitor
                    // measures silence from this value.
                    dev.timeout = DateTime.Now.Ticks + 3000000L;

                    // start + 1 must be in range because both the frame-length read and the CR LF
                    // test look at the byte after start.
                    while(start < i - 1) {
                        if(buf1[start] == CMD.START) {
                            byte len = buf1[start + 1];
                            // A frame whose declared length runs past the received bytes stops the
                            // scan with start and end unchanged, so its bytes are carried over in
                            // dev.partial and parsed again once more data arrives.
                            if(start + len > i) break;
                            // The check covers len - 2 bytes from start, the same span
                            // sendDiscovery uses when it builds its request, and start then jumps
                            // the whole len.
                            if(URTR.calcCRC(buf1, start, len - 2, false)) {
                                if(buf1[start + 2] == CMD.DISCOVERY) {//discovery ACK
                                    if(len >= 8) {
                                        // Fields are little-endian: bytes 0x34 then 0x12 at
                                        // offsets 5 and 6 give id 0x1234, and the same value
                                        // becomes rotKey.
                                        dev.id = buf1[start + 5] + (buf1[start + 6] << 8);
                                        dev.rotKey = (ushort)dev.id;
                                        if(len >= 12) {
                                            dev.pType = buf1[start + 7] + (buf1[start + 8] << 8);
                                            // ver is read from the same two bytes as pType.
                                            dev.ver = (ushort)(buf1[start + 7] + (buf1[start + 8] << 8));
                                            dev.pModel = buf1[start + 9] + (buf1[start + 10] << 8);
                                        }else {
                                            dev.pType = dev.pModel = -1;
                                        }
                                        if(len >= 14) {
                                            dev.pMCU = buf1[start + 11] + (buf1[start + 12] << 8);
                                            // Only MCU codes 1 and 515 move the state forward. A
                                            // state already at or above DISCOVERED is kept as it
                                            // is, and each accepted ACK queues another FOUND
                                            // packet.
                                            if(dev.pMCU == 1 || dev.pMCU == 515) {
                                                if(dev.state < DSTA.DISCOVERED) {
                                                    dev.state = DSTA.DISCOVERED;
                                                }
                                                if(dev.pMCU == 1) {
                                                    Debug.WriteLine(String.Format("MTT-E Tester Discovered: 0x{0:X4} @{1}", dev.pMCU, dev.portName));
                                                }else {
                                                    Debug.WriteLine(String.Format("DTT-NU Display Discovered: 0x{0:X4} @{1}", dev.pMCU, dev.portName));
                                                }
                                                if(bQueue != null) bQueue.Add(new QPACKET() { FOUND = true, Tag = dev });
                                            }
                                        }else dev.pMCU = -1;
                                    }else dev.id = -1;
                                }else {
                                    // Any other valid frame is matched against the pending request
                                    // by its command byte at offset 2. On a match the whole frame
                                    // replaces dev.response and waitResponse is cleared.
                                    if(dev.waitResponse && buf1[start + 2] == dev.response[2]) {
                                        dev.waitResponse = false;
                                        byte[] b1 = new byte[len];
                                        Array.Copy(buf1, start, b1, 0, len);
                                        dev.response = b1;
                                    }
                                }
                                start += len;
                                end = start;
                            }else {
                                // When the check fails, the text between the last consumed byte
                                // and this start byte is logged and the scan moves on by one byte,
                                // so a stray START value costs only one position.
                                String s1 = Encoding.ASCII.GetString(buf1.Skip(end).Take(start - end).ToArray());
                                Debug.WriteLine(String.Format("CRC fault: {0}", s1));
                                start = start + 1;
                            }
                        }else if(buf1[start] == '\r' && buf1[start + 1] == '\n') {
                            for(int k = end; k < start; k++) {
                                if(buf1[k] >= 0x40) {
                                    String s1 = Encoding.ASCII.GetString(buf1.Skip(end).Take(k - end).ToArray());
                                    Single fvalue;
                                    if(Single.TryParse(s1, NumberStyles.Any, CultureInfo.InvariantCulture, out fvalue)) {
                                        s1 = Encoding.ASCII.GetString(buf1.Skip(k).Take(start - k).ToArray());
                                        String[] sa1 = s1.Split(new char[] { ' ' });
                                        QTORQ t1 = new QTORQ();
                                        t1.torque2 = fvalue;
                                        t1.dt = DateTime.Now;
                                        // getStrUnit returns -1 for an unknown unit token, and the
                                        // byte cast turns that into 255.
                                        t1.unit = (byte)getStrUnit(sa1[0]);
                                        if(sa1.Count() > 1) {
                                            Debug.WriteLine(string.Format("Read: {0}, {1}, {2}", fvalue, sa1[0], sa1[1]));
                                            switch(sa1[1]) {
                                                case "HI": t1.result = 3;break;
                                                case "OK": t1.result = 2; break;
                                                case "LO": t1.result = 1; break;
                                            }
                                        } else {
                                            Debug.WriteLine(string.Format("Read: {0}, {1}", fvalue, s1));
                                        }

                                        if(bQueue != null) bQueue.Add(new QPACKET() { TORQ = true, Tag = t1 });
                                    }
                                    break;
                                }
                            }
                            start += 2;
                            end = start;
                        }else start++;
                    }
                }
                // The unconsumed bytes from end up to i are kept for the next event. An exception
                // skips this step and leaves the previous dev.partial in place.
                dev.partial = buf1.Skip(end).Take(i - end).ToArray();
            }catch(Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Opens the device's port on first use or after it was closed, then writes one discovery
        /// request. A port that fails to open is disposed and dev.port is left null, so the next
        /// deviceMonitor pass tries again; diff only appears in the log. deviceMonitor calls this
        /// while holding lock(rcvDic), so serialReceived for any port waits at its own lock until
        /// this returns.
        /// </summary>
        private void sendDiscovery(ref RCVREC dev, long diff) {
            byte len = 6;
            // Six-byte request made of START, length 6, DISCOVERY and three zero bytes. calcCRC is
            // called with true over the first four bytes, whereas serialReceived calls it with
            // false on received frames.
            byte[] buf = new byte[]{ CMD.START, len, CMD.DISCOVERY, 0x0, 0x0, 0x0};
            URTR.calcCRC(buf, 0, len - 2, true);
            if(dev.port == null || !dev.port.IsOpen) {
                SerialPort sp = new SerialPort(dev.portName);
                // The port is opened at a fixed 115200 baud, 8N1, with no handshake; dev.baud
                // appears only in the log line.
                sp.BaudRate = 115200;
                sp.Parity = Parity.None;
                sp.DataBits = 8;
                sp.StopBits = StopBits.One;
                sp.Handshake = Handshake.None;
                sp.ReadTimeout = 500;
                sp.WriteTimeout = 500;
                try {
                    Console.WriteLine("##Try Open: {0}: {1}", dev.portName, dev.baud);
                    sp.Open();
                    dev.port = sp;
                    // The receive handler is attached only after Open succeeds, so a failed
                    // attempt leaves no handler behind.
                    dev.port.DataReceived += new SerialDataReceivedEventHandler(serialReceived);
                }catch(Exception ex) {
                    Console.WriteLine("##Open serial port: IO Exception message: {0}: {1}", dev.portName, ex.Message);
                    sp.Dispose();
                    dev.port = null;
                    return;
                }
            }
            if(dev.port != null && dev.port.IsOpen) {
                try {
                    Console.WriteLine("discovery {0} {1}.....", dev.portName, diff);
                    // Pending input and output are discarded before the request so that bytes left
                    // from earlier traffic do not mix with the reply.
                    dev.port.DiscardInBuffer();
                    dev.port.DiscardOutBuffer();
                    dev.port.Write(buf, 0, len);
                    Thread.Sleep(1);
                } catch(Exception ex) {
                    Console.WriteLine("##Write serial port: Exception message: {0}: {1}", dev.portName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs once a second until keepRunning is cleared. It probes undiscovered devices, skips
        /// devices in ACCESS and times out silent ones. Once the loop ends it closes every port.
        /// </summary>
        private void deviceMonitor() {
            Stack<String> delKey = new Stack<string>();
            do {
                lock(rcvDic) foreach(KeyValuePair<String, RCVREC> dRec in rcvDic) {
                    RCVREC dev = dRec.Value;
                    // A negative state marks an entry for removal, and a LOST packet is queued for
                    // it. The key is only stacked here because changing a Dictionary while
                    // enumerating it throws; removal happens after the loop.
                    if(dev.state < 0) {
                        delKey.Push(dRec.Key);
                        bQueue?.Add(new QPACKET() { LOST = true, Tag = dev });
                        continue;
                    }else if(dev.state < DSTA.DISCOVERED) {
                        sendDiscovery(ref dev, 0);
                        continue;
                    }else if (dev.state == DSTA.ACCESS) {
                        continue;
                    }
                    // dev.timeout lies 300 ms past the last received data, so diff is the
                    // milliseconds since that data minus 300. Example: data that last arrived 5 s
                    // ago gives diff 4700, which falls between 3000 and 45000 and sends a probe.
                    Int64 diff = DateTime.Now.Ticks - dev.timeout;
                    diff /= 10000;//1 ms = 10000 ticks
                    if(dev.state == DSTA.FWUPG) {
                        // A device in firmware upgrade may stay silent for 180000 ms (3 minutes)
                        // before it is reset to UNKNOW and rediscovered.
                        if (diff > 180000) {
                            dev.state = DSTA.UNKNOW;
                            sendDiscovery(ref dev, 0);
                        }
                    }else {
                        if (diff < 3000) continue;
                        if (diff < 45000) {
                            sendDiscovery(ref dev, 0);
                            continue;
                        }
                        // After 45 s of silence the device is set to UNKNOW, and the LOST packet
                        // lets insertThread reset the header once no discovered device remains.
                        dev.state = DSTA.UNKNOW;
                        Debug.Print("Device ID:{0} Lost Connection!!!", dev.id);
                        if(bQueue != null) bQueue.Add(new QPACKET() { LOST = true, Tag = dev });
                    }
                }
                lock(rcvDic) while (delKey.Count > 0) rcvDic.Remove(delKey.Pop());
                // One pass per second. keepRunning is tested only after the sleep, so stopping can
                // take up to about a second.
                Thread.Sleep(1000);
            }while(keepRunning);
            // After shutdown every open port is unhooked, closed and disposed under the lock.
            // Errors are caught and logged per port, so one failure does not stop the rest from
            // closing.
            lock(rcvDic) foreach(KeyValuePair<string, RCVREC> dRec in rcvDic) {
                try {
                    if(dRec.Value.port.IsOpen) {
                        dRec.Value.port.DataReceived -= new SerialDataReceivedEventHandler(serialReceived);
                        dRec.Value.port.Close();
                        dRec.Value.port.Dispose();
                        Console.WriteLine("Closing:{0}", dRec.Value.portName);
                    }
                } catch(Exception ex) {
                    Console.WriteLine("{0}", ex.Message);
                }
                dRec.Value.port = null;
            }
        }

        

        private void setLanguage(String locale) {
            Font f = ML.getBaseFont();
            this.Font = f;
            // The version shows with two decimals from appVer / 100, so 123 gives "V1.23".
            float retVer = (float)(APP.appVer / 100.0);
            this.Text = String.Format("{0} V{1}", ML.tr(1, APP.appName), retVer.ToString("F2"));
            // The header starts at the no-device text, and insertThread changes it as devices are
            // found or lost.
            gbUpload.Text = ML.tr(2, "No Device");
            lbDbFile.Text = ML.tr(4, "Database File");
            lbTag.Text = ML.tr(6, "Tag:");
            lbQuery.Text = ML.tr(7, "Query");
            lbFrom.Text = ML.tr(8, "From:");
            lbTo.Text = ML.tr(9, "To:");
            lbTagQuery.Text = ML.tr(6, "Tag:");
            btnInquiry.Text = ML.tr(10, "Inquiry");
            btnExport.Text = ML.tr(11, "Export Excel");

            lbLang.Text = ML.tr(24, "Language:");
        }

        /// <summary>
        /// Draws image into a new width by height bitmap with high-quality settings and the
        /// source's resolution. TileFlipXY wrap mode stops bicubic sampling from blending edge
        /// pixels with empty space outside the image. The caller owns the returned bitmap.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height) {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using(var graphics = Graphics.FromImage(destImage)) {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using(var wrapMode = new System.Drawing.Imaging.ImageAttributes()) {
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// Fills cmbLang with "Auto" first and then each ML._lang pair in enumeration order. j ends
        /// at the position of sLang, or at 0 ("Auto") when no key matches. Example: languages A, B
        /// and C with sLang "B" give the items Auto, A, B, C and SelectedIndex 2.
        /// </summary>
        private void addLang(String sLang) {
            Dictionary<String, String> dLang = new Dictionary<string, string>();
            cmbLang.Items.Clear();
            int i = 0, j = 0;
            dLang.Add("Auto", ML.tr(25, "Auto"));
            foreach(KeyValuePair<String,  String> x in ML._lang ) {
                ++i;
                dLang.Add(x.Key, x.Value);
                if(x.Key.Equals(sLang)) {
                    j = i;
                }
            }
            cmbLang.DataSource = new BindingSource(dLang, null);
            cmbLang.DisplayMember = "Value";
            cmbLang.ValueMember = "Key";
            cmbLang.SelectedIndex = j;
            // The handler is attached only after DataSource and SelectedIndex are set, so filling
            // the list does not set off a restart.
            cmbLang.SelectedIndexChanged += CmbLang_SelectedIndexChanged;
        }

        /// <summary>
        /// "Auto" is stored as null. Any choice is saved through CMM.setDefLangUnit and the
        /// application restarts, so the form is loaded again from the start.
        /// </summary>
        private void CmbLang_SelectedIndexChanged(object sender, EventArgs e) {
            if(cmbLang.SelectedItem == null) return;
            String s = ((KeyValuePair<string, string>)cmbLang.SelectedItem).Key;
            if(!String.IsNullOrWhiteSpace(s)) {
                if(s.Equals("Auto")) s = null;
                CMM.setDefLangUnit(true, s);
                Application.Restart();
            }
        }

        /// <summary>
        /// The order matters here. The language is loaded before labels and headers are set,
        /// eqdb.TBLNAME is set before defaultDB and any query, and bQueue exists before either
        /// thread starts because insertThread calls Take on it at once.
        /// </summary>
        private void fUpload_Load(object sender, EventArgs e) {
            ML.load(null);
            String sLang = CMM.setDefLangUnit(false, null);
            ML.load(CMM.defLang);
            setLanguage(CMM.defLang);
            showConfigs(showConfig);
            addLang(sLang);

            // The default query range is today, from 00:00:00 to 23:59:59.
            dtpFrom.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            dtpTo.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);
            dgvUpload.Rows.Clear();

            loadColumnHeaders();
            Application.DoEvents();

            eqdb.TBLNAME = "torx";
            CMM.histDB = eqdb.defaultDB();
            lbDbPath.Text = CMM.histDB;
            // FontAwesome icons replace the designer images on both picture boxes.
            int _typ = FontAwesome.TypeDict["fa-database"];
            Bitmap bmp = FontAwesome.GetImage(_typ);
            picDb.Image = bmp;
            _typ = FontAwesome.TypeDict["fa-cog"];
            bmp = FontAwesome.GetImage(_typ);
            picConfig.Image = bmp;

            foreach (DataGridViewColumn column in dgvUpload.Columns) {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }

            COMMS.loadMonitoredPorts(255u, out rcvDic);
            vcpdaemon = new vcpMonitor(rcvDic);
            bQueue = new BlockingCollection<Object>();
            // Both threads are foreground threads, the Thread default, so the process stays alive
            // until their loops end through keepRunning.
            Thread mon_thread = new Thread(new ThreadStart(deviceMonitor));
            mon_thread.Start();

            Thread inst_thread = new Thread(new ThreadStart(insertThread));
            inst_thread.Start();
        }

        /// <summary>
        /// keepRunning is cleared before the null item is added. Take then returns the null and
        /// insertThread exits, and deviceMonitor stops after its current sleep. Without the null
        /// item, insertThread would stay blocked in Take.
        /// </summary>
        private void fUpload_FormClosing(object sender, FormClosingEventArgs e) {
            COMMS.stopLoop();
            Thread.Sleep(100);
            if(bQueue != null) {
                keepRunning = false;
                bQueue.Add(null);
            }
        }

        /// <summary>
        /// Appends the rows from dbPath whose dtime lies in the picker range, ordered by rid. It
        /// does not clear the grid; btnInquiry_Click does that first. Errors from opening, querying
        /// or reading go to CMM.showMSG and are logged together with the SQL text.
        /// </summary>
        void runQuery(string dbPath) {
            String connectionString = String.Format("Data Source={0};Version=3;", dbPath);
            String sql = "SELECT rid, dtime, tag, unit, torque2, result  FROM " + eqdb.TBLNAME + " WHERE dtime >= @DTStart AND dtime <= @DTEnd ";
            String ntag = tbQTag.Text;
            // Tag filter rules: an empty box adds no filter, and whitespace only matches rows
            // whose tag is NULL. Text containing % uses LIKE, so "A%" matches every tag starting
            // with A. Any other text must match exactly.
            if(!string.IsNullOrEmpty(ntag)) {
                if(string.IsNullOrWhiteSpace(ntag)) {
                    sql += "AND tag is NULL ";
                }else if(ntag.Contains("%")) {
                    sql += "AND tag like @tag ";
                }else {
                    sql += "AND tag = @tag ";
                }
            }
            sql += "ORDER by rid ASC";

            try {
                using(SQLiteConnection myConn = new SQLiteConnection(connectionString)) {
                    myConn.Open();
                    using(SQLiteCommand myCmd = new SQLiteCommand(sql, myConn)) {
                        myCmd.Parameters.Clear();
                        // The picker values are swapped when From is after To, so a reversed range
                        // still returns rows.
                        if(dtpFrom.Value < dtpTo.Value) {
                            myCmd.Parameters.AddWithValue("@DTStart", dtpFrom.Value);
                            myCmd.Parameters.AddWithValue("@DTEnd", dtpTo.Value);
                        }else {
                            myCmd.Parameters.AddWithValue("@DTStart", dtpTo.Value);
                            myCmd.Parameters.AddWithValue("@DTEnd", dtpFrom.Value);
                        }
                        // @tag is bound only in the LIKE and equality cases, the same cases that
                        // put @tag into the SQL.
                        if(!String.IsNullOrEmpty(ntag) && !String.IsNullOrWhiteSpace(ntag)) {
                            myCmd.Parameters.AddWithValue("@tag", ntag);
                        }

                        using(SQLiteDataReader reader = myCmd.ExecuteReader()) {
                            while(reader.Read()) {
                                // NULL columns or columns of another type fall back to rid 0, time
                                // 2000/01/01 08:00:00, unit 0 and torque 0. Convert.ToString turns
                                // a NULL tag into an empty string.
                                long rid = reader["rid"] as Int64? ?? 0;
                                DateTime dt = reader["dtime"] as DateTime? ?? new DateTime(2000, 1, 1, 8, 0, 0);
                                String tsInfo  = dt.ToString("yyyy/MM/dd HH:mm:ss");
                                String tagInfo = Convert.ToString(reader["tag"]);
                                byte unit      = (byte)(reader["unit"] as Int64? ?? 0);
                                Single tValue  = (Single)(reader["torque2"] as Double? ?? 0);
                                int result     = Convert.ToInt32(reader["result"]);
                                String resultStr = "";
                                switch(result) {
                                    case 1: resultStr = "LO"; break;
                                    case 2: resultStr = "OK"; break;
                                    case 3: resultStr = "HI"; break;
                                }
                                dgvUpload.Rows.Add(rid.ToString(), tsInfo, tagInfo, tValue.ToString(), CMM.getUnitStr(unit), resultStr);
                                // Calling DoEvents for each row keeps the form repainting during
                                // long reads.
                                Application.DoEvents();
                            }
                        }
                    }
                }
                // This runs only when rows exist, because scrolling to index -1 on an empty grid
                // would throw.
                if(dgvUpload.RowCount > 0) {
                    dgvUpload.FirstDisplayedScrollingRowIndex = dgvUpload.RowCount - 1;
                    dgvUpload.Rows[dgvUpload.RowCount - 1].Selected = true;
                    dgvUpload.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                }
            }catch(Exception e1) {
                CMM.showMSG(e1.Message);
                Console.WriteLine(e1.Message);
                Console.WriteLine(sql);
            }
        }

        /// <summary>
        /// Copies the grid, headers included, into a new worksheet. An existing workbook gets the
        /// sheet appended and is saved in place; otherwise a new file is written with SaveAs. When
        /// an existing file fails to open, the error is shown and nothing is written.
        /// </summary>
        private void exportExcel(String fileName) {
            ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook();
            ClosedXML.Excel.IXLWorksheet ws;
            bool setNew = true;

            if(File.Exists(fileName)) {
                try {
                    wb = new ClosedXML.Excel.XLWorkbook(fileName);
                    setNew = false;
                }catch(Exception ex1) {
                    using(CenterWinDialog cd = new CenterWinDialog(this)) {
                        MessageBox.Show(String.Format(ML.tr(18,"Open Excel File Failed:{0}"), ex1.Message));
                    }
                    return;
                }
            }

            // The sheet name is the translated title plus the sheet count plus one, so a workbook
            // with 2 sheets gets "Torque Sheet3" and a new workbook gets "Torque Sheet1".
            ws = wb.Worksheets.Add(String.Format(ML.tr(19,"Torque Sheet")+ "{0}", wb.Worksheets.Count + 1));
            for(int j = 0; j < dgvUpload.ColumnCount; j++) {
                ws.Cell(1, j+1).Value = dgvUpload.Columns[j].HeaderCell.Value.ToString();
            }
            // Column 4 holds the measured value and is right-aligned, as in the grid.
            ws.Cell(1, 4).Style.Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Right);

            for(int i = 0; i < dgvUpload.RowCount; i++) {
                for(int j = 0; j < dgvUpload.ColumnCount; j++) {
                    // Rows shift down one for the header, so grid row 0 goes to sheet row 2; each
                    // value is written as its string form.
                    ws.Cell(i + 2, j + 1).Value = dgvUpload[j, i].Value.ToString();
                }
                ws.Cell(i + 2, 4).Style.Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Right);
            }
            ws.Columns().AdjustToContents();

            if(setNew)
                wb.SaveAs(fileName);
            else wb.Save();
        }

        /// <summary>
        /// Uses an open dialog with CheckFileExists off so that a new name can be typed. It returns
        /// null on cancel, or after a warning when the name already exists.
        /// </summary>
        private String chooseFile() {
            String fileName = null;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = ML.tr(20, "Please Input File Name to Create New Excel file...");
            ofd.CheckFileExists = false;
            ofd.Filter = ML.tr(23, "Excel files") + " (*.xlsx)|*.xlsx";
            if(ofd.ShowDialog() == DialogResult.OK) {
                if(ofd.FileName != null) {
                    fileName = ofd.FileName;
                    if(File.Exists(ofd.FileName)) {
                        using(new CenterWinDialog(this)) {
                            MessageBox.Show(ML.tr(21, "File Existed, Please Input File Name Again!"), ML.tr(22, "File Existed..."), MessageBoxButtons.OK);
                        }
                        return null;
                    }
                } else {
                    fileName = null;
                }
            }
            return fileName;
        }
        #region Event Handler
        /// <summary>
        /// The grid is cleared and the headers reset before runQuery, because runQuery only
        /// appends.
        /// </summary>
        private void btnInquiry_Click(object sender, EventArgs e) {
            dgvUpload.Rows.Clear();
            loadColumnHeaders();
            runQuery(CMM.histDB);
        }

        private void miExit_Click(object sender, EventArgs e) {
            Close();
        }

        private void miExport_Click(object sender, EventArgs e) {
            String nfn = chooseFile();
            if((nfn != null) && !string.IsNullOrEmpty(nfn))
                exportExcel(nfn);
        }

        /// <summary>
        /// A null from eqdb.fileNewDB leaves the current database unchanged.
        /// </summary>
        private void miNew_Click(object sender, EventArgs e) {
            String strFile = eqdb.fileNewDB();
            if(strFile != null) {
                CMM.histDB = strFile;
                lbDbPath.Text = CMM.histDB;
            }
        }

        /// <summary>
        /// A null from eqdb.fileOpenDB leaves the current database unchanged.
        /// </summary>
        private void miOpen_Click(object sender, EventArgs e) {
            String strFile = eqdb.fileOpenDB();
            if(strFile != null) {
                CMM.histDB = strFile;
                lbDbPath.Text = CMM.histDB;
            }
        }

        private void miSetting_Click(object sender, EventArgs e) {
            fSetupProto setP = new fSetupProto();
            setP.ShowDialog();
        }

        /// <summary>
        /// The upgrade dialog opens only when COMMS.xDev is set.
        /// </summary>
        private void miUpgrade_Click(object sender, EventArgs e) {
            RCVREC dev = COMMS.xDev;
            if(dev != null) {
                fFWupg f = new fFWupg(ref dev);
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Wired to both the database icon and the path label. After a switch the grid is cleared,
        /// so rows from the old file are not shown next to the new one.
        /// </summary>
        private void lbDbPath_Click(object sender, EventArgs e) {
            String sFile = eqdb.dbOpenNew();
            if (sFile != null) {
                dgvUpload.Rows.Clear();
                CMM.histDB = sFile;
                lbDbPath.Text = CMM.histDB;
            }
        }

        private void btnExport_Click(object sender, EventArgs e) {
            String nfn = chooseFile();
            if ((nfn != null) && !string.IsNullOrEmpty(nfn)) {
                exportExcel(nfn);
            }
        }
        /// <summary>
        /// Flips the visibility and enabled state of the language controls.
        /// </summary>
        private void picConfig_Click(object sender, EventArgs e) {
            showConfig = !showConfig;
            showConfigs(showConfig);
        }
        #endregion
    }
}
