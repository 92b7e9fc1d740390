/*
 * Exception that UsbDevice's constructor throws when the device path cannot be opened.
 */
using System;

using NativeApi;

namespace Device {
    class NoDeviceException : Exception {
        public NoDeviceException() {}
        public NoDeviceException(string message) : base(message) {}
        public NoDeviceException(string message, Exception inner) : base(message, inner) {}
    }
}
