/*
 * Binds a UsbDevice to a Mac, either given or read from string descriptor 4, and builds connection
 * strings that subclasses choose by overriding getConnectionString.
 */
using System;

namespace SetConnection.TalvaVel.BtAdapter {
    public class BaseAdapter : Product {
        public static readonly string CONNECTION_STRING_SEPARATOR = ",";
        protected static readonly string CONNECTION_STRING_PREFIX = "88686471166254";
        protected static readonly int    STRING_DESCRIPTOR_MAC_INDEX = 4;

        protected Mac mMac;
        protected Device.USB.UsbDevice mUsbDevice;

        /// <summary>
        /// ProductScanner uses this to choose the adapter class: the result is true when the MAC's
        /// year byte occurs anywhere in yearTbl.
        /// </summary>
        public static bool verifyMacWithYearTable(Mac mac, byte[] yearTbl) {
            byte year = mac.Year;
            if (Array.IndexOf(yearTbl, year) != -1) { return (true); }
            return (false);
        }

        public BaseAdapter(Device.USB.UsbDevice usbDevice) {
            mUsbDevice = usbDevice;
            mMac = new Mac(queryMacStr());
        }

        public BaseAdapter(Device.USB.UsbDevice usbDevice, Mac mac) {
            mUsbDevice = usbDevice;
            mMac = mac;
        }

        public string queryMacStr() {
            string macStr = mUsbDevice.getStringFromStringDescriptor(STRING_DESCRIPTOR_MAC_INDEX);
            // The fallback also returns empty, and an empty string makes the Mac constructor throw
            // InvalidMac.
            if (macStr == string.Empty) {
                macStr = queryMacStrFromSerial();
            }
            return (macStr);
        }

        public Mac Mac {
            get { return (mMac); }
        }

        public string ConnectionString {
            get { return (getConnectionString()); }
        }

        protected virtual string getConnectionString() {
            return (string.Empty);
        }

        protected string getConnectionStringWithPrefix(SnMacConverter converter) {
            // Joins the shared prefix and the serial number with a comma; if toSn returns null,
            // string.Join treats it as empty and the result ends in the separator.
            string[] substrs = {CONNECTION_STRING_PREFIX, converter.toSn(mMac)};
            return (string.Join(CONNECTION_STRING_SEPARATOR, substrs));
        }
        private string queryMacStrFromHid() {
            return (mUsbDevice.getStringFromStringDescriptor(STRING_DESCRIPTOR_MAC_INDEX));
        }
        private string queryMacStrFromSerial() {
            return (string.Empty);
        }
    }
}
