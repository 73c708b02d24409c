using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using WindowsFormsApplication1;

namespace dalveLix
{   
    public class APP
    {
        public static string appName = "TReader";
        public static int appVer = 102;
        public static int buildNo = 68;
        /// <summary>
        /// This is compared with the dbVer stored in each file and is part of the registry value
        /// name, so raising it makes older files invalid and resets the remembered path.
        /// </summary>
        public static int dbVer = 100;
    }
    /// <summary>
    /// Bit flags, combinable with |.
    /// </summary>
    public class SFF
    {
        public const byte HOLD = 0x01;
        public const byte AUTOSAVE = 0x02;
        public const byte NGGO = 0x04;
    }

    // Drain Settings
    public class DRAIN
    {
        public const byte ALWAYS = 0x01;
        public const byte ADC = 0x02;
        public const byte VALUE = 0x04;
        public const byte UPLOAD = 0x08;

        public const byte TORQUE = 0x10;
        public const byte ANGLE = 0x20;

        /// <summary>
        /// CHAN0 and CHAN1 share 0x10 and 0x20 with TORQUE and ANGLE, so the same byte value stands
        /// for either meaning depending on context.
        /// </summary>
        public const byte CHAN0 = 0x10;
        public const byte CHAN1 = 0x20;
        public const byte CHAN2 = 0x40;
        public const byte CHANA = 0x80;

    }
    // Drain Settings
    public class xDRAIN
    {
        public byte chanCTRL;
        public byte AVG;
        public int maxCnt;
    }
    public class FORMPOS
    {
        public static int Width { get; set; }
        public static int Height { get; set; }
        public static int TopHeight { get; set; }
    }

    // units
    public class SUNIT
    {
        /// <summary>
        /// Stored as the unit column in the history table, so existing values must not be
        /// renumbered.
        /// </summary>
        public const byte NM   = 0x00; 
        public const byte INLB = 0x01;
        public const byte FTLB =0x02;
        public const byte KGCM = 0x03;
        public const byte KGM = 0x04;
    }

    /// <summary>
    /// The serial ports the window monitors, one RCVREC a supported USB serial port.
    /// </summary>
    public class COMMS
    {
        public static RCVREC xDev;
        static Dictionary<string, RCVREC> monitored = new Dictionary<string, RCVREC>();

        /// <summary>
        /// Lists the supported ports found by CMM.getSerialPorts, each UNKNOW and not yet opened,
        /// at the 115200 baud that discovery uses.
        /// </summary>
        public static void loadMonitoredPorts(uint devTypes, out Dictionary<string, RCVREC> ports)
        {
            ports = new Dictionary<string, RCVREC>();
            foreach (string portName in CMM.getSerialPorts())
            {
                ports[portName] = new RCVREC() { portName = portName, port = null, state = DSTA.UNKNOW, baud = 115200 };
            }
            monitored = ports;
        }

        /// <summary>
        /// Closes the monitored ports that are open, so no more data arrives.
        /// </summary>
        public static void stopLoop()
        {
            lock (monitored) foreach (RCVREC dev in monitored.Values)
            {
                if (dev.port != null && dev.port.IsOpen) dev.port.Close();
            }
        }
    }
}
