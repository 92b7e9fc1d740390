/*
 * Gives managed shapes to the standard configuration, interface and endpoint descriptors, plus
 * enums for their type, class, attribute and transfer-type bytes. The structs carry no
 * StructLayout attribute, so they take the default sequential layout. Their Int16 fields already
 * fall at even offsets, so no padding is inserted between fields. The descriptor type fields use
 * USB_DESCRIPTOR_TYPE, which HidApi.HID_DESCRIPTOR also reuses.
 */
using System;

namespace NativeApi
{
    // This file defines the data types and constants that conform to the
    // Universal Serial Bus (USB) v2.0 Specification.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1707:IdentifiersShouldNotContainUnderscores")]
    public static class UsbSpec
    {
        // For convenient mapping to specific details of USB spec.
        // - Our definitions are limited to those required by our usages.
        public enum USB_CONFIGURATION : byte
        {
            /// <summary>
            /// These are bit flags of a configuration's bmAttributes byte (bits 5, 6 and 7). The
            /// enum lacks [Flags], so a combined value such as 0x80 | 0x20 = 0xA0 prints as 160
            /// rather than as member names.
            /// </summary>
            RemoteWakeUp = 0x20,
            SelfPowered = 0x40,
            BusPowered = 0x80,
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct USB_CONFIGURATION_DESCRIPTOR
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bLength;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public USB_DESCRIPTOR_TYPE bDescriptorType;

            /// <summary>
            /// Byte count of this descriptor plus every interface, endpoint and class-specific
            /// descriptor returned with the configuration.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public Int16 wTotalLength;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bNumInterfaces;

            /// <summary>
            /// Value a host passes to SET_CONFIGURATION to select this configuration.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bConfigurationsValue;

            /// <summary>
            /// Index of a string descriptor naming the configuration; zero means none.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte iConfiguration;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public USB_CONFIGURATION bmAttributes;

            /// <summary>
            /// Maximum bus current in 2 mA units, so 50 means 100 mA.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte MaxPower;
        }

        /// <summary>
        /// Names only the standard types listed; any other type byte, such as a class-specific one,
        /// still fits as an unnamed value because an enum accepts every value of its underlying
        /// byte.
        /// </summary>
        public enum USB_DESCRIPTOR_TYPE : byte
        {
            USB_DEVICE_DESCRIPTOR_TYPE = 0x01,
            USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02,
            USB_STRING_DESCRIPTOR_TYPE = 0x03,
            USB_INTERFACE_DESCRIPTOR_TYPE = 0x04,
            USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05,
            USB_POWER_DESCRIPTOR_TYPE = 0x08,
        }

        /// <summary>
        /// Interface descriptors keep bInterfaceClass as a plain byte, so compare it against these
        /// members through a cast.
        /// </summary>
        public enum USB_DEVICE_CLASS : byte
        {
            USB_DEVICE_CLASS_RESERVED = 0x00,
            USB_DEVICE_CLASS_AUDIO = 0x01,
            USB_DEVICE_CLASS_COMMUNICATIONS = 0x02,
            USB_DEVICE_CLASS_HUMAN_INTERFACE = 0x03,
            USB_DEVICE_CLASS_MONITOR = 0x04,
            USB_DEVICE_CLASS_PHYSICAL_INTERFACE = 0x05,
            USB_DEVICE_CLASS_POWER = 0x06,
            USB_DEVICE_CLASS_PRINTER = 0x07,
            USB_DEVICE_CLASS_STORAGE = 0x08,
            USB_DEVICE_CLASS_HUB = 0x09,
            USB_DEVICE_CLASS_VENDOR_SPECIFIC = 0xFF
        }

        // Describes the attributes of an endpoint within a USB interface
        // These define the USB bandwidth/transport requirements for the endpoint,
        // and when it might communicate with the USB host.

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct USB_ENDPOINT_DESCRIPTOR
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bLength;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public USB_DESCRIPTOR_TYPE bDescriptorType;

            /// <summary>
            /// Bit 7 gives the direction (1 = IN) and bits 0-3 give the endpoint number, so 0x81 is
            /// IN endpoint 1.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bEndpointAddress;

            /// <summary>
            /// Only bits 0-1 carry the transfer type; isochronous endpoints also set sync and usage
            /// bits 2-5, so mask with 0x03 before comparing with USB_ENDPOINT_TYPE members.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public USB_ENDPOINT_TYPE bmAttributes;

            /// <summary>
            /// Bits 0-10 give the packet size, and for high-speed periodic endpoints bits 11-12 add
            /// extra transactions per microframe; 0x0040 is 64 bytes.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public Int16 wMaxPacketSize;

            /// <summary>
            /// Polling interval whose unit and encoding depend on bus speed and transfer type.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bInterval;
        }

        public enum USB_ENDPOINT_TYPE : byte
        {
            USB_ENDPOINT_TYPE_CONTROL = 0x00,
            USB_ENDPOINT_TYPE_ISOCHRONOUS = 0x01,
            USB_ENDPOINT_TYPE_BULK = 0x02,
            USB_ENDPOINT_TYPE_INTERRUPT = 0x03
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct USB_INTERFACE_DESCRIPTOR
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bLength;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public USB_DESCRIPTOR_TYPE bDescriptorType;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bInterfaceNumber;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bAlternateSetting;

            /// <summary>
            /// Counts endpoints besides endpoint zero, which is not listed.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bNumEndpoints;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bInterfaceClass;


            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bInterfaceSubClass;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bInterfaceProtocol;

            /// <summary>
            /// Last byte of the descriptor, the index of a string naming the interface; zero means
            /// none.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte Interface;
        }
    }
}
