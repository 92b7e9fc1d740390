/*
 * Like Cradle3610 but with serial prefix BN and its own year table, which ProductScanner checks
 * first.
 */
namespace SetConnection.TalvaVel.BtAdapter {
    public class Cradle3656 : BaseAdapter {
        /// <summary>
        /// The position of a year byte in this table becomes the year digit of the serial number.
        /// </summary>
        public static readonly byte[] MAC_YEAR_TABLE = {0x5A, 0x5B, 0x5C, 0x5D, 0x5E, 0x5F, 0x58, 0x59, 0x58, 0x59};
        private static readonly string SN_PREFIX = "BN";

        private static readonly SnMacConverter mSnMacConverter = new SnMacConverter(SN_PREFIX, MAC_YEAR_TABLE);
     
        public Cradle3656(Device.USB.UsbDevice usbDevice, Mac mac) : base(usbDevice, mac) {
        }

        protected override string getConnectionString() {
            return (getConnectionStringWithPrefix(mSnMacConverter));
        }
    }
}
