/*
 * Byte-typed copies of framing and command values that CMM also defines as int (CMD.START equals
 * CMM.PROTO_START, CMD.DRAIN_FLOAT equals CMM.CMD_GETSETKINFO), so they can be stored into byte
 * buffer elements without a cast.
 */
namespace dalveLix
{
    public class CMD
    {
        public const byte START = 0xA5;
        public const byte ENCRYPTED = 0xA8;
        public const byte EOF = 0xFF;
        public const byte ROTPASS = 0x80;
        public const byte ENGINEER = 0x81;
        public const byte FIXACCESS = 0x82;
        public const byte VARACCESS = 0x83;
        public const byte DISCOVERY = 0xF0;
        public const byte CONTROL = 0xF1;
        public const byte SYSCFG = 0xF2;
        public const byte DRAIN_ADC = 0xE0;
        public const byte DRAIN_VALUE = 0xE1;
        public const byte DRAIN_UPLOAD = 0xE2;
        public const byte DRAIN_FLOAT = 0xE3;

    };

}
