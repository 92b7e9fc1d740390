/*
 * Abstract base for scanned products, exposing a read-only SerialNumber property.
 */
namespace SetConnection.TalvaVel {
    public abstract class Product {
        private string mSerialNumber;

        public string SerialNumber {
            get { return mSerialNumber; }
        }
    }
}
