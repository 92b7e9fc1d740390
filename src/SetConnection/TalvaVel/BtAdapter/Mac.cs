/*
 * Holds a six-byte MAC whose first three bytes must equal FIELD_PREFIX_DATA; byte 3 is a year code
 * and bytes 4 and 5 a big-endian sequence. A Mac is built either by parsing a twelve-character hex
 * string or empty and then filled through Year and Sequence.
 */
using System;

namespace SetConnection.TalvaVel.BtAdapter {
    class InvalidMac : Exception {
        public InvalidMac() {}
        public InvalidMac(string message) : base(message) {}
        public InvalidMac(string message, Exception inner) : base(message, inner) {}
    }

    public class Mac {
        private static readonly int    MAX_BYTES_LENGTH     = 6;
        private static readonly int    MAX_STRING_LENGTH    = MAX_BYTES_LENGTH * 2;
        private static readonly int    FIELD_PREFIX_INDEX   = 0;
        private static readonly int    FIELD_YEAR_INDEX     = 3;
        private static readonly int    FIELD_SEQUENCE_INDEX = 4;
        private static readonly byte[] FIELD_PREFIX_DATA    = {0x00, 0xD0, 0x17};

        protected byte[] mBytes = new byte[MAX_BYTES_LENGTH];

        public Mac(string macStr) {
            // Byte i comes from characters 2i and 2i+1, so byte 3 comes from characters 6 and 7;
            // text that is not hex makes Convert.ToByte throw.
            if (macStr.Length != MAX_STRING_LENGTH) {
                throw (new InvalidMac());
            }

            for(int idx=0; idx<MAX_BYTES_LENGTH; idx++) {
                mBytes[idx] = getByteFromHexString(ref macStr, idx);
            }

            if ((mBytes[0] != FIELD_PREFIX_DATA[0]) || (mBytes[1] != FIELD_PREFIX_DATA[1]) || (mBytes[2] != FIELD_PREFIX_DATA[2])) {
                throw (new InvalidMac());
            }
        }

        public Mac() {
            FIELD_PREFIX_DATA.CopyTo(mBytes, FIELD_PREFIX_INDEX);
            Year     = 0;
            Sequence = 0;
        }

        public string toString() {
            // BitConverter writes uppercase pairs with dashes, such as 0A-1B; dropping the dashes
            // gives the twelve-character form the string constructor accepts.
            return BitConverter.ToString(mBytes).Replace("-", string.Empty);
        }

        public byte Year {
            get {
                return (mBytes[FIELD_YEAR_INDEX]);
            }
            set {
                mBytes[FIELD_YEAR_INDEX] = value;
            }
        }

        public uint Sequence         {
            get {
                // Read big-endian, so 0x01 followed by 0x02 gives 258; the pair is reversed on
                // little-endian hosts before ToUInt16.
                byte[] bytes = new byte[2] {mBytes[FIELD_SEQUENCE_INDEX], mBytes[FIELD_SEQUENCE_INDEX+1]};
                if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
                return BitConverter.ToUInt16(bytes, 0);
            }
            set {
                // Only the low 16 bits are kept; for example, 0x12345 stores 0x23 and 0x45.
                mBytes[FIELD_SEQUENCE_INDEX+0] = Convert.ToByte((value >>  8) & 0xFF);
                mBytes[FIELD_SEQUENCE_INDEX+1] = Convert.ToByte((value >>  0) & 0xFF);
            }
        }

        private byte getByteFromHexString(ref string str, int index) {
            return (Convert.ToByte(str.Substring(index*2, 2), 16));
        }
    }
}
