/*
 * Declares the native USB hub interface used with DeviceIoControl: control codes, descriptor type
 * codes and the structures marshalled into and out of the request buffers, plus enums whose
 * numeric values must match the driver's. Fields marked INPUT are set by the caller before the
 * call; OUTPUT fields are filled by the driver in the same buffer. Structures that carry names
 * reserve a fixed 1000-character inline string, so Marshal.SizeOf already gives the driver room to
 * write the name in one call.
 */
using System;
using System.Runtime.InteropServices;
namespace NativeApi
{
    public static class UsbIoCtl
    {
        #region IOCTL

        /// <summary>
        /// Passed as the control code to DeviceIoControl; each one selects which request the hub or
        /// controller driver performs on the buffer.
        /// </summary>
        public const int IOCTL_USB_GET_ROOT_HUB_NAME = 0x220408;
        public const int IOCTL_USB_GET_NODE_INFORMATION = 0x220408; 
        public const int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 0x220410;
        public const int IOCTL_USB_GET_NODE_CONNECTION_NAME = 0x220414;
        public const int IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 0x220420;
        public const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x220448; 

        #endregion
        #region Descriptor Type
        /// <summary>
        /// USB descriptor type codes; the USB_..._TYPE constants below give the same codes under
        /// spec-style names.
        /// </summary>
        public const int DeviceDescriptorType = 1;
        public const int ConfigurationDescriptorType = 2;
        public const int StringDescriptorType = 3;
        public const int InterfaceDescriptorType = 4;
        public const int EndpointDescriptorType = 5; 
        public const int HubDescriptor = 0x29; // 41
        public const int USB_DEVICE_DESCRIPTOR_TYPE = 0x01;
        public const int USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02;
        public const int USB_STRING_DESCRIPTOR_TYPE = 0x03;
        public const int USB_INTERFACE_DESCRIPTOR_TYPE = 0x04;
        public const int USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05; 
        
        #endregion

        /// <summary>
        /// Values are implicit and run from 0 to 10 in declaration order, so inserting or
        /// reordering members changes how a returned ConnectionStatus is read.
        /// </summary>
        public enum USB_CONNECTION_STATUS
        {
            NoDeviceConnected,
            DeviceConnected,
            DeviceFailedEnumeration,
            DeviceGeneralFailure,
            DeviceCausedOvercurrent,
            DeviceNotEnoughPower,
            DeviceNotEnoughBandwidth,
            DeviceHubNestedTooDeeply,
            DeviceInLegacyHub,
            DeviceEnumerating,
            DeviceReset
        }

        /// <summary>
        /// Port-scoped descriptor request: ConnectionIndex picks the hub port and SetupPacket
        /// carries the control request.
        /// </summary>
        public struct USB_DESCRIPTOR_REQUEST
        {
            public int ConnectionIndex;
            public USB_SETUP_PACKET SetupPacket;
        }
        /// <summary>
        /// Byte-backed so that Speed takes one byte inside the packed connection structure.
        /// </summary>
        public enum USB_DEVICE_SPEED : byte
        {
            UsbLowSpeed = 0,
            UsbFullSpeed,
            UsbHighSpeed,
            UsbSuperSpeed
        }
        /// <summary>
        /// Pack = 1 keeps fields back to back with no alignment padding, matching the packed
        /// descriptor layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_HUB_DESCRIPTOR
        {
            public byte bDescriptorLength;
            public UsbSpec.USB_DESCRIPTOR_TYPE bDescriptorType;
            public byte bNumberOfPorts;
            public short wHubCharacteristics;
            public byte bPowerOnToPowerGood;
            public byte bHubControlCurrent;

            /// <summary>
            /// Fixed 64-byte inline array; SizeConst tells the marshaller the embedded length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] bRemoveAndPowerMask;
        }

        public struct USB_HUB_INFORMATION
        {
            public USB_HUB_DESCRIPTOR HubDescriptor;
            public bool HubIsBusPowered;
        }

        public enum USB_HUB_NODE
        {
            UsbHub,
            UsbMIParent
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct USB_NODE_CONNECTION_DRIVERKEY_NAME
        {
            public int ConnectionIndex;  // INPUT 
            public int ActualLength; // OUTPUT
            /// <summary>
            /// With CharSet.Auto this is 1000 characters inline, or 2000 bytes when characters are
            /// two bytes wide; the marshalled string stops at the first null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string DriverKeyName; // OUTPUT
        }

        /// <summary>
        /// Pack = 1 places DeviceAddress right after the single-byte DeviceIsHub with no padding.
        /// UsbHub sets ConnectionIndex and reads the rest after the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_NODE_CONNECTION_INFORMATION_EX
        {
            public int ConnectionIndex; // INPUT
            public USB_DEVICE_DESCRIPTOR DeviceDescriptor; // OUTPUT
            public byte CurrentConfigurationValue;// OUTPUT
            public USB_DEVICE_SPEED Speed; // OUTPUT
            public byte DeviceIsHub; // OUTPUT
            public short DeviceAddress;// OUTPUT
            public int NumberOfOpenPipes;// OUTPUT
            public USB_CONNECTION_STATUS ConnectionStatus;// OUTPUT
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct USB_NODE_CONNECTION_NAME
        {
            public int ConnectionIndex; // INPUT 
            public int ActualLength; // OUTPUT
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string NodeName; // OUTPUT
        }
        /// <summary>
        /// UsbHub fills NodeType before the request and reads
        /// HubInformation.HubDescriptor.bNumberOfPorts from the reply.
        /// </summary>
        public struct USB_NODE_INFORMATION
        {
            public USB_HUB_NODE NodeType;
            public USB_HUB_INFORMATION HubInformation;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct USB_ROOT_HUB_NAME
        {
            public int ActualLength; //OUTPUT
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string RootHubName; // OUTPUT
        }
        /// <summary>
        /// Two bytes followed by three shorts need no padding under default layout, giving the
        /// 8-byte control setup packet.
        /// </summary>
        public struct USB_SETUP_PACKET
        {
            public byte bmRequest; // BmRequest, 
            public byte bRequest; // BRequest,
            public short wValue; // wValue,
            public short wIndex; // wIndex,
            public short wLength; // wLength
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct USB_STRING_DESCRIPTOR
        {
            public byte bLength;
            public UsbSpec.USB_DESCRIPTOR_TYPE bDescriptorType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string bString;
        }  
    
    /// <summary>
    /// Declared as a class, so a descriptor can be null, which is how UsbController builds itself
    /// and its root hub.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class USB_DEVICE_DESCRIPTOR
    {
        public byte bLength;
        public UsbSpec.USB_DESCRIPTOR_TYPE bDescriptorType;
        public short bcdUSB;
        public UsbDeviceClass bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public UInt16 idVendor;
        public UInt16 idProduct;
        public short bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    /// <summary>
    /// Byte-backed so that bDeviceClass is one byte in the packed descriptor; the values are USB
    /// class codes, and only HubDevice changes how UsbHub treats a port. Codes not listed still
    /// pass through as their numeric value.
    /// </summary>
    public enum UsbDeviceClass : byte
    {
        UnspecifiedDevice = 0x00,
        AudioInterface = 0x01,
        CommunicationsAndCDCControlBoth = 0x02,
        HIDInterface = 0x03,
        PhysicalInterfaceDevice = 0x05,
        ImageInterface = 0x06,
        PrinterInterface = 0x07,
        MassStorageInterface = 0x08,
        HubDevice = 0x09,
        CDCDataInterface = 0x0A,
        SmartCardInterface = 0x0B,
        ContentSecurityInterface = 0x0D,
        VideoInterface = 0x0E,
        PersonalHealthcareInterface = 0x0F,
        DiagnosticDeviceBoth = 0xDC,
        WirelessControllerInterface = 0xE0,
        MiscellaneousBoth = 0xEF,
        ApplicationSpecificInterface = 0xFE,
        VendorSpecificBoth = 0xFF
    }
    }
}
