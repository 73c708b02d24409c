/*
 * Shared types for the device link: enums for fitting type, measuring mode, connection state and
 * device state, and plain data classes for a wrench record, a bootloader frame, a queued item, a
 * torque sample, a thread and port pair, and per-port receive state. The classes hold public
 * fields with no behavior beyond RCVREC's two flag properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO.Ports;
using System.Threading;
using ClosedXML.Excel;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace dalveLix
{
    public enum FITTING {
        SINGLE1 = 0,
        CURVE3 = 1,
        CURVE3MORE = 2,
        NUAGE2 = 0x20,
        NUAGE2CHANGE = 0x21,
        NUAGE3CHANGE = 0x22,
        NONE = 0xFF
    }

    /// <summary>
    /// Values 0 to 5 follow the order of CMM.getMode's names, so (int)mode indexes that list.
    /// </summary>
    public enum SMODE {
        PEAK = 0,
        TRACK = 1,
        fPEAK = 2,
        ANGLE = 3,
        oSTEP = 4,
        QC = 5,
    }

    /// <summary>
    /// Members after NONE count up from 0: DISCOVERY 0, DISCOVERED 1, DRAINADC 2, DRAINFLOAT 3,
    /// DRAINUPLOAD 4, DRAINCHART 5.
    /// </summary>
    public enum CNNSTATE { NONE = -1, DISCOVERY, DISCOVERED, DRAINADC, DRAINFLOAT, DRAINUPLOAD, DRAINCHART,
        ACCESS = 0x10, FWUPGRADE = 0xFF};

    public enum DSTA
    {
        REMOVED = -1, UNKNOW = 0x00, 
        CLOSED = 0x01, OPENED = 0x04, 
        DISCOVERTXV = 0x05, DISCOVERTOL = 0x06, DISCOVERING = 0x09, DISCOVERED = 0x10,
        LOADINFO = 0x20,
        DRAINADC = 0x21, DRAINFLOAT = 0x22, DRAINUPLOAD = 0x23, DRAINCHART = 0x24,
        ACCESS = 0x030,
        FWUPG = 0xFF
    };

    public class xWrenchRec
    {
        public int type;
        public int tID;        // wrench id
        public int wID;        // worker id
        public DateTime dTime;
        public int tSQ;        // test sequence
        public int seqno;      // record seq
        public int unit;        // unit in [All unit support]
        public int mode;
        public float tTorque;
        public float mTorque;
        public float tAngle;
        public float mAngle;
        public float upTol;
        public float downTol;
        public int fp;
        public byte cksum;
        public byte status;
        public byte okng;
        public int crc; // FOR ALL VERSION
        public string serialNo;

        /// <summary>
        /// No initializer, so this is null until a list is assigned.
        /// </summary>
        public List<DataPoint> dps;
        // for trend chartview display
        public int color;   // trend color
    }

    public class BLDR_FRM
    {
        public int addr;
        public int len;
        public int szFrame;
        /// <summary>
        /// Each frame allocates its own 288-byte buffer; len and szFrame are separate fields from
        /// that capacity.
        /// </summary>
        public byte[] data = new byte[288];
    }

    public class QREC
    {
        public int type;
        /// <summary>
        /// Untyped payload; a reader has to cast it according to type.
        /// </summary>
        public object content;
    };

    // Torque procedding data
    public class TORREC
    {
        public byte f;   //bsta@1bit, uint@4bit,f@3bit
        public uint seqno;       // increase 1 for every packet

        public double[] yvalues; // arrary data
        public float torque;       // torque from MCU
        public int ADC;         // ADC from MCU
        public int ack;
    };

    public class THR_PORT
    {
        public Thread thr;
        public string portName;
    }

    public class RCVREC
    {
        public string dispName;
        public string portName;
        public string verbuild;
        public SerialPort port;
        public int baud;
        public int id;

        public int pType;
        public int pModel;
        public int pMCU;

        public int connected = 0;

        public bool listening = false;
        public bool waitResponse = false;

        public int rotKey;
        /// <summary>
        /// Bit 0 backs nuGage and bit 1 backs angle; the other bits named in the comment have no
        /// accessors here.
        /// </summary>
        private uint f;//nugag@1bit, angle@1bit,debug@3bit,ack@3bit, zero@24bit
        /// <summary>
        /// The setter sets or clears one bit; f is widened to ulong for the mask and cast back to
        /// uint, so every other bit of f is kept.
        /// </summary>
        public bool nuGage { get { return (f & 1) != 0; } set { f = (uint)(value ? f | 1 : f & ~(1ul)); } }
        /// <summary>
        /// Example: f = 3 and angle = false gives 3 &amp; ~2 = 1, leaving nuGage set.
        /// </summary>
        public bool angle { get { return (f & 2) != 0; } set { f = (uint)(value ? f | 2 : f & ~(2ul)); } }

        public byte fixP;
        public float maxTorq;
        public float minTorq;
        public float dispHi;
        public float dispLo;
        public uint calDate;
        public uint overTorqDate;
        public uint TCount;
        public byte[] response;
        /// <summary>
        /// Received bytes of a line or frame that is not complete yet, kept for the next receive
        /// event.
        /// </summary>
        public byte[] partial;
        public byte[] bModel;
        public byte[] bSerial;

        public ushort ver;
        public ushort build;

        public DSTA state;
        public long timeout;
    }
}
