/*
 * Enumerates USB devices and reads their descriptors through Windows USB IOCTLs. A UsbDevice is
 * built from a port number, a device descriptor and a path. Its constructor opens the path and
 * sends descriptor requests whose ConnectionIndex is that port number. It then walks the returned
 * configuration data into interface, HID and endpoint lists and reads the manufacturer, serial and
 * product strings. UsbBus forms the root: it fills mDevices with UsbController objects by index
 * until construction throws. findDevices then walks controllers, their hubs and nested hubs to
 * collect non-hub devices whose VID and PID match a condition. Each native buffer is freed by the
 * method that requested it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

using NativeApi;

namespace Device.USB {
    public class UsbDevice {
        /// <summary>
        /// Total size of every descriptor request buffer, which holds the request header followed
        /// by the descriptor the driver returns.
        /// </summary>
        private static readonly int    DESCRIPTOR_REQUEST_BUFFER_SIZE = 1000;
        private static readonly short  DESCRIPTOR_REQUEST_LANGUAGE    = 0x409; // English

        protected static readonly int MAX_BUFFER_SIZE = 2048;
        protected static readonly string DEVICE_PATH_PREFIX = @"\\?\";
        protected static readonly string  GUID_DEVINTERFACE_HUBCONTROLLER = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";

        /// <summary>
        /// Child nodes; in UsbBus this holds only UsbController objects, which the Controllers
        /// property relies on when copying.
        /// </summary>
        protected List<UsbDevice> mDevices        = new List<UsbDevice>();
        protected string          mDevicePath     = string.Empty;
        protected string          mDeviceDescription = string.Empty;
        protected string          mDeviceKey      = string.Empty;
        /// <summary>
        /// Connection index used in every request; UsbBus passes -1 for the root, which never sends
        /// one.
        /// </summary>
        protected int             mPortNumber     = -1;

        // Device Information
        private UsbIoCtl.USB_DEVICE_DESCRIPTOR mDeviceDescriptor;
        /// <summary>
        /// Only the first configuration is requested, so this list holds at most one entry.
        /// </summary>
        private List<UsbSpec.USB_CONFIGURATION_DESCRIPTOR> mConfigurationDescriptor;
        private List<UsbSpec.USB_INTERFACE_DESCRIPTOR> mInterfaceDescriptor;
        /// <summary>
        /// Rebuilt for each interface, so once parsing ends it holds only the last interface's
        /// endpoints.
        /// </summary>
        private List<UsbSpec.USB_ENDPOINT_DESCRIPTOR> mEndpointDescriptor;
        /// <summary>
        /// Created by any HID-class interface and left alone by later non-HID ones, so isHid is
        /// true when any interface is HID class.
        /// </summary>
        private List<HidApi.HID_DESCRIPTOR> mHidDescriptor;
        private UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX mNodeConnectionInformation;

        private string    mManufacturer   = string.Empty;
        private string    mSerialNumber   = string.Empty;
        private string    mProduct        = string.Empty;

        private bool      mIsHub = false;
        private ushort    mVid;
        private ushort    mPid;

        public UsbDevice(int portNumber, UsbIoCtl.USB_DEVICE_DESCRIPTOR deviceDescriptor, string devicePath) {
            // With a null path every field keeps its default and nothing is opened; UsbBus uses
            // this to build the root node.
            if (devicePath == null) { return; }
            // Assigning through the property also caches Vid and Pid.
            if (deviceDescriptor != null) { DeviceDescriptor = deviceDescriptor; }
            mPortNumber   = portNumber;
            mDevicePath   = devicePath;

            IntPtr hUsbDevice = NativeApi.WinApi.CreateFile(mDevicePath,
                                                            NativeApi.WinApi.GENERIC_WRITE,
                                                            NativeApi.WinApi.FILE_SHARE_WRITE,
                                                            IntPtr.Zero,
                                                            NativeApi.WinApi.OPEN_EXISTING,
                                                            0,
                                                            IntPtr.Zero);

            if (NativeApi.WinApi.isValidHandle(hUsbDevice)) {
                // Without a device descriptor there are no string indexes to read, so only the
                // open check is performed.
                if (mDeviceDescriptor != null) {
                    enumerateAllDescriptors(hUsbDevice);
                    enumerateDeviceInformation(hUsbDevice);
                }
                NativeApi.WinApi.CloseHandle(hUsbDevice);
            } else {
                // Construction fails as a whole when the path cannot be opened, so a UsbDevice
                // never exists for an unreachable path.
                throw (new NoDeviceException("No UsbDevice"));
            }
        }

        /// <summary>
        /// Opens its own handle for this single request so it works after construction; it returns
        /// an empty string when either the open or the request fails.
        /// </summary>
        public string getStringFromStringDescriptor(int index) {
            string value = string.Empty;
            IntPtr hUsbDevice = NativeApi.WinApi.CreateFile(mDevicePath,
                                                NativeApi.WinApi.GENERIC_WRITE,
                                                NativeApi.WinApi.FILE_SHARE_WRITE,
                                                IntPtr.Zero,
                                                NativeApi.WinApi.OPEN_EXISTING,
                                                0,
                                                IntPtr.Zero);

            if (NativeApi.WinApi.isValidHandle(hUsbDevice)) {
                value = getStringFromStringDescriptor(hUsbDevice, index);
                NativeApi.WinApi.CloseHandle(hUsbDevice);
            }
            return (value);
        }

        /// <summary>
        /// Also false when descriptor parsing never ran, for example when there was no device
        /// descriptor.
        /// </summary>
        public bool isHid() { // HID-TYPE
            if ((mHidDescriptor != null) && (mHidDescriptor.Count > 0)) { return true; }
            return false;
        }

        public UsbIoCtl.USB_DEVICE_DESCRIPTOR DeviceDescriptor {
            get { return mDeviceDescriptor; }
            set { 
                mDeviceDescriptor = value; 
                // Vid and Pid change only through this setter.
                mVid = mDeviceDescriptor.idVendor; 
                mPid = mDeviceDescriptor.idProduct;
            }
        }

        public UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX NodeConnectionInformation {
            get { return mNodeConnectionInformation; }
            set {
                mNodeConnectionInformation = value; 
                mIsHub = Convert.ToBoolean(mNodeConnectionInformation.DeviceIsHub);
            }
        }

        public string Manufacturer {
            get { return mManufacturer; }
        }

        public string SerialNumber {
            get { return mSerialNumber; }
        }

        public string Product {
            get { return mProduct; }
        }

        public ushort Vid {
            get { return mVid; }
        }

        public ushort Pid {
            get { return mPid; }
        }

        public bool IsHub {
            get { return mIsHub; }
        }

        protected bool isUsbNodeConnected(UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX usbNodeConnection) {
            // Only DeviceConnected counts; every other status, including error states, is reported
            // as not connected.
            return (usbNodeConnection.ConnectionStatus == UsbIoCtl.USB_CONNECTION_STATUS.DeviceConnected);
        }

        private void enumerateAllDescriptors(IntPtr hUsbDevice) {
            // Index 0 selects the first configuration. A request with the full remaining length
            // returns it together with the interface, class and endpoint descriptors that follow
            // it, as USB defines.
            UsbIoCtl.USB_DESCRIPTOR_REQUEST descriptorRequest = getDescriptorRequest(UsbIoCtl.USB_CONFIGURATION_DESCRIPTOR_TYPE, 0);
            IntPtr ptrDescriptorRequest = allocDescriptorRequestBuffer(ref descriptorRequest);

            int bytesReturned = 0;
            // The same buffer serves as input and output, so the reply lands after the request
            // header.
            if (NativeApi.WinApi.DeviceIoControl(hUsbDevice, 
                    UsbIoCtl.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                    ptrDescriptorRequest, DESCRIPTOR_REQUEST_BUFFER_SIZE,
                    ptrDescriptorRequest, DESCRIPTOR_REQUEST_BUFFER_SIZE, out bytesReturned, IntPtr.Zero)) {
                // The returned descriptor begins right after the header; for example, a 12-byte
                // marshaled header means the configuration descriptor is read from buffer+12.
                IntPtr ptrConfigurationDescriptor = new IntPtr(ptrDescriptorRequest.ToInt64() + Marshal.SizeOf(descriptorRequest));
                enumerateConfigurationDescriptor(ptrConfigurationDescriptor);
            }
            // Freed whether the IOCTL succeeded or not.
            freeDescriptorRequestBuffer(ptrDescriptorRequest);
        }

        private void enumerateConfigurationDescriptor(IntPtr ptrConfigurationDescriptor) {
            // Descriptors are read back to back from unmanaged memory, so each step depends on the
            // marshaled struct sizes lining up with the descriptors' byte lengths.
            UsbSpec.USB_CONFIGURATION_DESCRIPTOR configurationDescriptor =  (UsbSpec.USB_CONFIGURATION_DESCRIPTOR) Marshal.PtrToStructure(ptrConfigurationDescriptor, typeof(UsbSpec.USB_CONFIGURATION_DESCRIPTOR));
            mConfigurationDescriptor = new List<UsbSpec.USB_CONFIGURATION_DESCRIPTOR>();
            mConfigurationDescriptor.Add(configurationDescriptor);
            ptrConfigurationDescriptor = (IntPtr)((long)ptrConfigurationDescriptor + Marshal.SizeOf(configurationDescriptor) - 1);

            // The pointer is passed by ref so each helper leaves it at the next unread descriptor
            // for the step that follows.
            enumerateInterfaceDescriptors(ref ptrConfigurationDescriptor, configurationDescriptor.bNumInterfaces);
        }

        private void enumerateInterfaceDescriptors(ref IntPtr ptrInterfaceDescriptor, int numberOfInterfaces) {
            mInterfaceDescriptor = new List<UsbSpec.USB_INTERFACE_DESCRIPTOR>();
            // When the device reports zero interfaces, nothing further is read and the list stays
            // empty.
            for (int i=0; i<numberOfInterfaces; i++) {
                UsbSpec.USB_INTERFACE_DESCRIPTOR interfaceDescriptor = (UsbSpec.USB_INTERFACE_DESCRIPTOR) Marshal.PtrToStructure(ptrInterfaceDescriptor, typeof(UsbSpec.USB_INTERFACE_DESCRIPTOR));
                mInterfaceDescriptor.Add(interfaceDescriptor);
                ptrInterfaceDescriptor = (IntPtr)((long)ptrInterfaceDescriptor + Marshal.SizeOf(interfaceDescriptor));

                // A HID interface's HID descriptor sits between the interface and its endpoints, so
                // it must be consumed first.
                if (interfaceDescriptor.bInterfaceClass == (byte)UsbSpec.USB_DEVICE_CLASS.USB_DEVICE_CLASS_HUMAN_INTERFACE) {
                    enumerateHidDescriptors(ref ptrInterfaceDescriptor, 1);
                }
                // For example, bNumEndpoints 2 reads two endpoint descriptors and leaves the
                // pointer after the second, where the next interface descriptor is expected.
                enumerateEndPointDescriptors(ref ptrInterfaceDescriptor, interfaceDescriptor.bNumEndpoints);
            }
        }

        private void enumerateEndPointDescriptors(ref IntPtr ptrEndPointDescriptor, int numberOfEndPoints) {
            mEndpointDescriptor = new List<UsbSpec.USB_ENDPOINT_DESCRIPTOR>();
            for (int i=0; i<numberOfEndPoints; i++) {
                UsbSpec.USB_ENDPOINT_DESCRIPTOR endPointDescriptor = (UsbSpec.USB_ENDPOINT_DESCRIPTOR) Marshal.PtrToStructure(ptrEndPointDescriptor, typeof(UsbSpec.USB_ENDPOINT_DESCRIPTOR));
                mEndpointDescriptor.Add(endPointDescriptor);
                ptrEndPointDescriptor = (IntPtr)((long)ptrEndPointDescriptor + Marshal.SizeOf(endPointDescriptor) - 1);
            }
        }

        private void enumerateHidDescriptors(ref IntPtr ptrHidDescriptor, int numberOfHidDescriptors) {
            // Called with a count of 1 for each HID interface, so each call replaces the list with
            // that interface's single HID descriptor.
            mHidDescriptor = new List<HidApi.HID_DESCRIPTOR>();
            for (int i=0; i<numberOfHidDescriptors; i++) {
                HidApi.HID_DESCRIPTOR hidDescriptor = (HidApi.HID_DESCRIPTOR) Marshal.PtrToStructure(ptrHidDescriptor, typeof(HidApi.HID_DESCRIPTOR));
                mHidDescriptor.Add(hidDescriptor);
                ptrHidDescriptor = (IntPtr)((long)ptrHidDescriptor + Marshal.SizeOf(hidDescriptor));
            }
        }

        private void enumerateDeviceInformation(IntPtr hUsbDevice) {
            // String index 0 means the device supplies no such string, so the matching property
            // stays empty.
            if (mDeviceDescriptor.iManufacturer > 0) { mManufacturer = getStringFromStringDescriptor(hUsbDevice, mDeviceDescriptor.iManufacturer); }
            if (mDeviceDescriptor.iSerialNumber > 0) { mSerialNumber = getStringFromStringDescriptor(hUsbDevice, mDeviceDescriptor.iSerialNumber); }
            if (mDeviceDescriptor.iProduct > 0)      { mProduct      = getStringFromStringDescriptor(hUsbDevice, mDeviceDescriptor.iProduct);      }
            // Stays empty when the driver-key IOCTL fails.
            mDeviceKey = getDriverKeyName(hUsbDevice);
        }

        private string getDriverKeyName(IntPtr hUsbDevice) {
            string driverKeyName = string.Empty;
            UsbIoCtl.USB_NODE_CONNECTION_DRIVERKEY_NAME nodeName = new UsbIoCtl.USB_NODE_CONNECTION_DRIVERKEY_NAME();
            // Selects which port on the opened node the driver key name is requested for.
            nodeName.ConnectionIndex = mPortNumber;

            int nBytesReturned      = 0;
            int nBytes              = Marshal.SizeOf(typeof(UsbIoCtl.USB_NODE_CONNECTION_DRIVERKEY_NAME));
            IntPtr ptrUsbDriverName = Marshal.AllocHGlobal(nBytes);
            // Copied into the buffer before the call because the IOCTL reads ConnectionIndex from
            // its input; the reply is read back from the same buffer.
            Marshal.StructureToPtr(nodeName, ptrUsbDriverName, true);

            bool success = NativeApi.WinApi.DeviceIoControl(hUsbDevice,
                UsbIoCtl.IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME,
                ptrUsbDriverName, nBytes,
                ptrUsbDriverName, nBytes,
                out nBytesReturned,
                IntPtr.Zero);

            if (success) {
                nodeName = (UsbIoCtl.USB_NODE_CONNECTION_DRIVERKEY_NAME)Marshal.PtrToStructure(ptrUsbDriverName, typeof(UsbIoCtl.USB_NODE_CONNECTION_DRIVERKEY_NAME));
                driverKeyName = nodeName.DriverKeyName;
            }

            Marshal.FreeHGlobal(ptrUsbDriverName);
            return (driverKeyName);
        }

        private string getStringFromStringDescriptor(IntPtr hUsbDevice, int index) {
            string value = string.Empty;
            // Here the low byte of wValue is the string index, and wIndex carries the language ID
            // set in getDescriptorRequest.
            UsbIoCtl.USB_DESCRIPTOR_REQUEST stringDescRequest = getDescriptorRequest(UsbIoCtl.USB_STRING_DESCRIPTOR_TYPE, index);
            IntPtr ptrDescriptorRequest = allocDescriptorRequestBuffer(ref stringDescRequest);
            
            int bytesReturned = 0;

            if (NativeApi.WinApi.DeviceIoControl(hUsbDevice, 
                    UsbIoCtl.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                    ptrDescriptorRequest, DESCRIPTOR_REQUEST_BUFFER_SIZE,
                    ptrDescriptorRequest, DESCRIPTOR_REQUEST_BUFFER_SIZE, out bytesReturned, IntPtr.Zero)) {
                IntPtr ptrStringDescriptor = new IntPtr(ptrDescriptorRequest.ToInt64() + Marshal.SizeOf(stringDescRequest));
                // The string descriptor follows the request header, and bString is taken from the
                // marshaled structure as it stands.
                UsbIoCtl.USB_STRING_DESCRIPTOR stringDescriptor = (UsbIoCtl.USB_STRING_DESCRIPTOR)Marshal.PtrToStructure(ptrStringDescriptor, typeof(UsbIoCtl.USB_STRING_DESCRIPTOR));
                value = stringDescriptor.bString;
            }

            // Freed on both outcomes, so every call releases its buffer.
            freeDescriptorRequestBuffer(ptrDescriptorRequest);
            return (value);
        }

        private UsbIoCtl.USB_DESCRIPTOR_REQUEST getDescriptorRequest(int type, int param) {
            UsbIoCtl.USB_DESCRIPTOR_REQUEST descriptorRequest = new UsbIoCtl.USB_DESCRIPTOR_REQUEST();
            descriptorRequest.ConnectionIndex         = mPortNumber;
            // The descriptor type goes in the high byte and the index in the low byte; for
            // example, type 2 with index 4 gives (2 << 8) + 4 = 0x0204.
            descriptorRequest.SetupPacket.wValue      = (short)((type << 8) + param);
            // Asks for the room left after the header; for example, a 12-byte header leaves 1000 -
            // 12 = 988 bytes.
            descriptorRequest.SetupPacket.wLength     = (short)(DESCRIPTOR_REQUEST_BUFFER_SIZE - Marshal.SizeOf(descriptorRequest));
            // Every request carries this language ID, and string descriptor requests are the ones
            // that use it.
            descriptorRequest.SetupPacket.wIndex      = DESCRIPTOR_REQUEST_LANGUAGE;
            return (descriptorRequest);
        }

        private IntPtr allocDescriptorRequestBuffer(ref UsbIoCtl.USB_DESCRIPTOR_REQUEST descriptorRequest) {
            // A run of '\0' characters spanning 1000 bytes yields zeroed unmanaged memory; with
            // 2-byte characters that is 500 characters, and StringToHGlobalAuto adds a terminator
            // for 1002 bytes.
            string doubleNullTerminatedString = new string('\0', DESCRIPTOR_REQUEST_BUFFER_SIZE / Marshal.SystemDefaultCharSize);
            IntPtr ptrDescriptorRequest = Marshal.StringToHGlobalAuto(doubleNullTerminatedString);
            // The header is written over the start of the zeroed block, and the rest stays zero
            // for the reply.
            Marshal.StructureToPtr(descriptorRequest, ptrDescriptorRequest, true);
            return (ptrDescriptorRequest);
        }

        private void freeDescriptorRequestBuffer(IntPtr ptrDescriptorRequest) {
            // Matches the HGlobal allocation made by StringToHGlobalAuto.
            Marshal.FreeHGlobal(ptrDescriptorRequest);
        }
    }

    public class UsbBus : UsbDevice { 
        /// <summary>
        /// The null path makes the base constructor return at once, so the root opens no device.
        /// </summary>
        public UsbBus() : base(-1, null, null) {
            scanDevice();
        }

        // ==== Basic operation ====
        public bool scanDevice() {
            try {
                int deviceIndex = 0; 
                // Controllers are created at index 0, 1, 2 and so on until a constructor throws;
                // that exception ends the loop, and its message is printed.
                while(true) {
                    mDevices.Add(new UsbController(deviceIndex));
                    deviceIndex++;
                }
            } catch(System.Exception e) {
                Console.WriteLine(e.Message);
            }
            // For example, if indexes 0 and 1 succeed and 2 throws, mDevices holds two controllers
            // and the result is true.
            return isDeviceExists();
        }

        public bool refresh() {
            // Cleared first because scanDevice only appends to mDevices.
            mDevices.Clear();
            return scanDevice();
        }

        public bool isDeviceExists() {
            if (mDevices.Count > 0) { return (true); }
            return (false);
        }

        // ==== Find Devices Section ====
        public List<UsbDevice> findDevices(List<MatchCondition> matchConditions) {
            List<UsbDevice> matchedDevices = new List<UsbDevice>();
            // Searches every controller's hubs, and through findDevicesInHub their nested hubs, in
            // enumeration order.
            foreach (UsbController controller in Controllers) {
                foreach (UsbHub hub in controller.Hubs) {
                    findDevicesInHub(hub, ref matchedDevices, ref matchConditions);
                }
            }
            return (matchedDevices);
        }

        public ReadOnlyCollection<UsbController> Controllers {
            get {
                // Returns a snapshot that a later refresh does not change; copying into a
                // UsbController[] relies on array covariance and on mDevices holding only
                // controllers.
                UsbController[] controllers = new UsbController[mDevices.Count];
                mDevices.CopyTo(controllers);
                return (new ReadOnlyCollection<UsbController>(controllers));
            }
        }

        private void findDevicesInHub(UsbHub usbHub, ref List<UsbDevice> matchedDevices, ref List<MatchCondition> matchConditions) {
            foreach (UsbDevice device in usbHub.Devices) {
                if (device.IsHub) {
                    // A hub is searched recursively and is never matched itself.
                    findDevicesInHub(device as UsbHub, ref matchedDevices, ref matchConditions);
                } else {
                    if (device.DeviceDescriptor == null) { return; }
                    // Conditions are tried in order, and the break stops at the first match, so a
                    // device that meets several conditions is added once.
                    foreach (MatchCondition condition in matchConditions) {
                        if (condition.isMatched(device.Vid, device.Pid)) { 
                            matchedDevices.Add(device); 
                            break;
                        }
                    }
                }
            }
        }

        public class MatchCondition {
            private ushort mVid;
            private ushort mPid;

            public MatchCondition(ushort vid, ushort pid) { mVid = vid; mPid = pid; }

            /// <summary>
            /// Both values must be equal, and zero is not a wildcard: a condition with PID 0
            /// matches only devices whose PID is 0.
            /// </summary>
            public bool isMatched(ushort vid, ushort pid) {
                if (mVid != vid) { return false; }
                if (mPid != pid) { return false; }
                return true;
            }

            public ushort Vid {
                get { return mVid; }
            }

            public ushort Pid {
                get { return mPid; }
            }
        }
    }
}
