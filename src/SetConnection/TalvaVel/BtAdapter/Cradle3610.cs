/*
 * Adapter built from an already parsed Mac; its connection string is the shared prefix, a comma,
 * and a serial number formed with prefix BS and this class's year table.
 */
namespace SetConnection.TalvaVel.BtAdapter {
    public class Cradle3610 : BaseAdapter {
        public static readonly byte[] MAC_YEAR_TABLE = {0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA0, 0xA1, 0xA0};
        private static readonly string SN_PREFIX = "BS";
        
        private static readonly SnMacConverter mSnMacConverter = new SnMacConverter(SN_PREFIX, MAC_YEAR_TABLE);
     
        public Cradle3610(Device.USB.UsbDevice usbDevice, Mac mac) : base(usbDevice, mac) {
        }

        protected override string getConnectionString() {
            return (getConnectionStringWithPrefix(mSnMacConverter));
        }
    }
}
