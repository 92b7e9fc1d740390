/*
 * Finds supported adapters on the USB bus and turns them into Product objects. Each scanDevice
 * clears the list, rescans the bus and keeps the devices whose VID and PID match one of four
 * conditions. It then picks an adapter class from the product string, and for 36XX devices, from
 * the year table that contains the MAC's year byte. A failure on one device is printed, and that
 * device is skipped.
 */
using System.Collections.Generic;

using Device.USB;

namespace SetConnection.TalvaVel {
    public class ProductScanner {
        private static readonly string DESCRIPTION_PREFIX_36XX_BTADAPTER = "36XX";
        private static readonly string DESCRIPTION_PREFIX_256X_BTADAPTER = "256X CRADLE";
        private List<UsbBus.MatchCondition> mMatchConditions;

        /// <summary>
        /// Building UsbBus already scans the bus once; findProducts then rescans on every
        /// scanDevice.
        /// </summary>
        private UsbBus mUsbBus = new UsbBus();
        private List<Product> mProduct = new List<Product>();

        public ProductScanner() {
            buildMatchConditions();
        }

        public void scanDevice() {
            clearProducts();
            List<UsbDevice> devices = findProducts();
            if (devices.Count > 0) {
                foreach (UsbDevice device in devices) {
                    try {
                        addProducts(device);
                    } catch(System.Exception e) {
                        System.Console.WriteLine(e.Message);
                    }
                }
            }
        }

        public List<Product> Products {
            // Returns the live list, which the next scanDevice clears and refills.
            get { return mProduct; }
        }

        private void clearProducts() {
            mProduct.Clear();
        }

        private List<UsbDevice> findProducts() {
            mUsbBus.refresh();
            return (mUsbBus.findDevices(mMatchConditions));
        }

        private void addProducts(UsbDevice usbDevice) {
            string productDesc = usbDevice.Product;
            // Prefix matching is case-sensitive, and devices with neither prefix add nothing.
            if (productDesc.StartsWith(DESCRIPTION_PREFIX_36XX_BTADAPTER)) {
                add36XXBtAdapter(usbDevice);
            } else if (productDesc.StartsWith(DESCRIPTION_PREFIX_256X_BTADAPTER)) {
                add256XBtAdapter(usbDevice);
            }
        }

        private void add36XXBtAdapter(UsbDevice usbDevice) {
            // Constructing the BaseAdapter already reads and parses the MAC, so an unreadable MAC
            // throws here; queryMacStr then reads the descriptor a second time.
            BtAdapter.BaseAdapter adapter = new BtAdapter.BaseAdapter(usbDevice);
            string macStr   = adapter.queryMacStr();
            BtAdapter.Mac mac    = new BtAdapter.Mac(macStr); // mac string to byte array, 0xFF... to [255, ...]
            // Cradle3656's table is checked first, so a year byte found in both tables yields
            // Cradle3656, and a byte in neither adds nothing.
            if (BtAdapter.BaseAdapter.verifyMacWithYearTable(mac, BtAdapter.Cradle3656.MAC_YEAR_TABLE)) {
                mProduct.Add(new BtAdapter.Cradle3656(usbDevice, mac));
            } else if (BtAdapter.BaseAdapter.verifyMacWithYearTable(mac, BtAdapter.Cradle3610.MAC_YEAR_TABLE)) {
                mProduct.Add(new BtAdapter.Cradle3610(usbDevice, mac));
            }
        }

        private void add256XBtAdapter(UsbDevice usbDevice) {
            mProduct.Add(new BtAdapter.Cradle256X(usbDevice));
        }

        private void buildMatchConditions() {
            mMatchConditions = new List<UsbBus.MatchCondition>();
            mMatchConditions.Add(new UsbBus.MatchCondition(0x745, 0x326));
            mMatchConditions.Add(new UsbBus.MatchCondition(0x745, 0x0));
            mMatchConditions.Add(new UsbBus.MatchCondition(0x10C4, 0xEA60));
            mMatchConditions.Add(new UsbBus.MatchCondition(0x745, 0x1));
        }
    }
}
