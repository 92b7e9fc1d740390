/*
 * Adapter whose connection string is "CrAdLe" followed by the twelve uppercase hex digits of the
 * MAC read during construction.
 */
namespace SetConnection.TalvaVel.BtAdapter {
    public class Cradle256X : BaseAdapter {
        private static readonly string CONNECTION_STRING_PREFIX_FOR_25XX = "CrAdLe";

        public Cradle256X(Device.USB.UsbDevice usbDevice) : base(usbDevice) {
        }

        protected override string getConnectionString() {
            return (CONNECTION_STRING_PREFIX_FOR_25XX + mMac.toString());
        }
    }
}
