using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Device.USB;
using NativeApi;
using SetConnection.TalvaVel;
using SetConnection.TalvaVel.BtAdapter;
using Xunit;

namespace SetConnection.Tests
{
    public class ProductScannerTests
    {
        /// <summary>
        /// Points the USB stand-in at a device list written from the given lines.
        /// </summary>
        internal static void useDevices(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "SetConnection.Tests.devices.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("USB_DEVICES", path);
        }

        [Fact]
        public void FindsTheCradlesOfTheListAndRescans()
        {
            useDevices(
                "1;0745;0326;00;36XX BT Adapter;00D0175A0001",
                "2;0424;2514;09;USB Hub;",
                "2.3;0745;0000;00;36XX BT Adapter;00D017A3002A",
                "3;10C4;EA60;00;256X CRADLE;00D0170101FF",
                "4;046D;C52B;00;36XX BT Adapter;00D0175A0002",
                "5;0745;0001;00;36XX BT Adapter;00D0185A0003",
                "6;0745;0001;00;USB Keyboard;00D0175A0004");
            ProductScanner scanner = new ProductScanner();
            scanner.scanDevice();

            Assert.Equal(new[] { "Cradle3656", "Cradle3610", "Cradle256X" }, scanner.Products.Select(p => p.GetType().Name));
            Assert.Equal(new[] { "88686471166254,BN0000001", "88686471166254,BS2000042", "CrAdLe00D0170101FF" },
                scanner.Products.Select(p => ((BaseAdapter)p).ConnectionString));

            useDevices("2;0745;0326;00;36XX BT Adapter;00D017590100");
            scanner.scanDevice();
            Assert.Equal("88686471166254,BN7000256", ((BaseAdapter)scanner.Products.Single()).ConnectionString);
        }

        [Fact]
        public void ReadsTheHidDescriptorOfAHidInterface()
        {
            useDevices("1;046D;C52B;03;USB Receiver;", "2;0745;0326;00;36XX BT Adapter;00D0175A0001");
            UsbBus bus = new UsbBus();
            Assert.Equal(new[] { true, false }, bus.Controllers[0].Hubs[0].Devices.Select(d => d.isHid()));

            // The HID descriptor is 9 bytes on the wire, its report length at offset 7.
            byte[] wire = { 9, 0x21, 0x11, 0x01, 0, 1, 0x22, 0x3F, 0x01 };
            GCHandle pinned = GCHandle.Alloc(wire, GCHandleType.Pinned);
            HidApi.HID_DESCRIPTOR hid = (HidApi.HID_DESCRIPTOR)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(HidApi.HID_DESCRIPTOR));
            pinned.Free();
            Assert.Equal(9, Marshal.SizeOf(hid));
            Assert.Equal(0x13F, hid.hid_desclist.wReportLength);
        }
    }
}
