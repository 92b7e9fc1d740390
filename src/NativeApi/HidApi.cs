/*
 * Lets a byte buffer read from a device be marshaled field by field into the HID class descriptor.
 * HID_DESCRIPTOR holds the fixed header and embeds one HID_DESCRIPTOR_DESC_LIST inline, so the
 * list's bytes follow bNumDescriptors directly. Pack = 1 removes padding, giving offsets 0, 1, 2,
 * 4, 5, then 6 and 7 for the list entry, with wReportLength at odd offset 7 and 9 bytes in total.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeApi
{
    public static class HidApi
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public struct HID_DESCRIPTOR
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bLength;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public UsbSpec.USB_DESCRIPTOR_TYPE bDescriptorType;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public Int16 bcdHID;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bCountry;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bNumDescriptors;

            /// <summary>
            /// Only one list entry is held, so when bNumDescriptors is above 1 the entries after
            /// the first stay outside this struct.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public HID_DESCRIPTOR_DESC_LIST hid_desclist;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public struct HID_DESCRIPTOR_DESC_LIST
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public byte bReportType;

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
            public Int16 wReportLength;
        }
    }
}
