using System;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Data.SQLite;
using ClosedXML.Excel;
using System.Net.Sockets;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Both limits start at zero until loaded from the table.
    /// </summary>
    public class TORKRANGE
    {
        public double hi; // set (must be set from table)
        public double lo;  // set (must be set from table)
    }

    /** <summary>Used to Describe each received chunk of data from serial port.. used by LV</summary> */
    public class CMDDesc
    {
        public byte cmd;
        public byte opt;
        public byte sz;
        public byte type;    // DT_RAW = 0;  DT_VALUE = 1;   DT_INFO = 2; DT_RESERVED=3
        public string desc;
        public byte[] bValue; //pointer to value set by LV
        public byte[] oValue;
        public Int64 value;   // set by LearnView Function - OLD method
        public CMDDesc(byte cmdByte,byte cmdOpt, byte size, byte typ,byte[] bytes, string des)
        {
            this.cmd = cmdByte;
            this.opt = cmdOpt;
            this.sz = size;
            this.type = typ;
            this.desc= des;
            // The array reference is stored as given, not copied, so later writes by the caller
            // show through here; oValue and value are left at null and zero.
            this.bValue = bytes;
        }
    }
}
