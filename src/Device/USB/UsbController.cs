/*
 * Finds one present USB host controller through SetupAPI by its index among the hub-controller
 * device interfaces, and records its device path, description and driver key. It then opens that
 * path to ask the driver for the root hub name. The root hub becomes a UsbHub in the inherited
 * mDevices list, and building it walks every port below it. An index past the last controller
 * raises NoDeviceException, so callers can count up from 0 until it appears. Enumeration failures
 * are thrown only after the device info list is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using NativeApi;
namespace Device.USB
{
    /// <summary>
    /// USB Controller 
    /// </summary>
    public class UsbController : UsbDevice
    {
        /// <summary>
        /// Held as a field because the SetupAPI calls take the interface class GUID by ref.
        /// </summary>
        private Guid mGuid = new Guid(GUID_DEVINTERFACE_HUBCONTROLLER);

        public UsbController(int interfaceIndex):base(interfaceIndex, null, null)
        {
            IntPtr hDevInfo = NativeApi.SetupApi.SetupDiGetClassDevs(ref mGuid, null, IntPtr.Zero, 0x02 | 0x10); // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            if (!NativeApi.WinApi.isValidHandle(hDevInfo))
            {
                throw new Exception("Invalid Handle");
            }

            // Enumeration failures are stored here and thrown only after
            // SetupDiDestroyDeviceInfoList, so the handle from SetupDiGetClassDevs is released
            // first.
            Exception exception = null;
            SetupApi.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SetupApi.SP_DEVICE_INTERFACE_DATA();
            // SetupAPI requires cbSize to be set to the structure's size before the call fills it.
            deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
            bool success = SetupApi.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref mGuid, interfaceIndex, ref deviceInterfaceData);
            if (success)
            {
                SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
                SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData = new SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA();
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                deviceInterfaceDetailData.cbSize = getInterfaceDetailDataCbSize();

                int detailDataSize = 0;
                // This first call passes no buffer only to learn the required size in
                // detailDataSize; its false return is expected and ignored.
                SetupApi.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, IntPtr.Zero, 0, ref detailDataSize, IntPtr.Zero);
                // The second call fills the detail structure and deviceInfoData; if it fails, the
                // path, description and key are not assigned here.
                if (SetupApi.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, ref deviceInterfaceDetailData, detailDataSize, ref detailDataSize, ref deviceInfoData))
                {
                    mDevicePath = deviceInterfaceDetailData.DevicePath;
                    mDeviceDescription = getDeviceProperty(hDevInfo, ref deviceInfoData, 0); // SPDRP_DEVICEDESC
                    mDeviceKey = getDeviceProperty(hDevInfo, ref deviceInfoData, 9); // SPDRP_DRIVER
                }

                if (mDevicePath != string.Empty)
                {
                    enumerateHub();
                }
            }
            else
            {
                // ERROR_NO_MORE_ITEMS means interfaceIndex is past the last controller, so a caller
                // stepping the index up from 0 can stop on NoDeviceException.
                if (WinApi.GetLastError() == WinError.ERROR_NO_MORE_ITEMS)
                {
                    exception = new NoDeviceException("No More UsbController");
                }
                else
                {
                    exception = new Exception("Unknown Error");
                }
            }

            SetupApi.SetupDiDestroyDeviceInfoList(hDevInfo);
            if (exception != null)
            {
                throw exception;
            }
        }
        /// <summary>
        /// Get Usb Hub
        /// </summary>
        public ReadOnlyCollection<UsbHub> Hubs
        {
            get {
                // Returns a copy, so callers cannot change mDevices; for a controller,
                // enumerateHub adds at most the one root hub.
                UsbHub[] devices = new UsbHub[mDevices.Count];
                mDevices.CopyTo(devices);
                return new ReadOnlyCollection<UsbHub>(devices); 
                }
        }
        /// <summary>
        /// Gives the cbSize SetupAPI expects for SP_DEVICE_INTERFACE_DETAIL_DATA: a DWORD followed
        /// by one character, padded to 8 on 64-bit. A 64-bit process gets 8; a 32-bit process gets
        /// 4 + 2 = 6 with two-byte characters, or 5 with one-byte characters.
        /// </summary>
        private int getInterfaceDetailDataCbSize()
        {
            if (UIntPtr.Size == 8)
            {
                return 8;
            }
            return 4 + Marshal.SystemDefaultCharSize;
        }

        /// <summary>
        /// Reads one registry property into a fixed 1000-byte buffer and returns it as a string up
        /// to its first null. Any failure, including a value larger than the buffer, yields
        /// string.Empty, and the buffer is freed on both paths.
        /// </summary>
        private string getDeviceProperty(IntPtr hDevInfo, ref SetupApi.SP_DEVINFO_DATA deviceInfoData, int propId)
        {
            string res = string.Empty;
            int propReturnLength = 0;
            int regDataType = 0;
            IntPtr propBuffer = Marshal.AllocHGlobal(1000);
            if (SetupApi.SetupDiGetDeviceRegistryProperty(hDevInfo, ref deviceInfoData, propId, ref regDataType, propBuffer, 1000, ref propReturnLength))
            {
                res = Marshal.PtrToStringAuto(propBuffer);
            }
            Marshal.FreeHGlobal(propBuffer);
            return res;
        }


        /// <summary>
        /// Builds the root hub with port number -1 and no descriptor, since it sits on the
        /// controller rather than on a hub port; its UsbHub constructor enumerates everything
        /// below. An empty name adds nothing.
        /// </summary>
        private void enumerateHub()
        {
            string hubName = getRootHubName();
            if (hubName != string.Empty)
            {
                mDevices.Add(new UsbHub(-1, null, DEVICE_PATH_PREFIX + hubName));
            }
        }

        private string getRootHubName()
        {
            string result = string.Empty;
            // The handle is opened only to send the root-hub-name IOCTL and is closed before
            // returning.
            IntPtr hHub = WinApi.CreateFile(mDevicePath,
                WinApi.GENERIC_WRITE,
                WinApi.FILE_SHARE_WRITE,
                IntPtr.Zero, 
                WinApi.OPEN_EXISTING,
                0,
                IntPtr.Zero);
            if (WinApi.isValidHandle(hHub))
            {
                UsbIoCtl.USB_ROOT_HUB_NAME usbRootHubName= new UsbIoCtl.USB_ROOT_HUB_NAME();
                int usbRootHubNameSize = Marshal.SizeOf(usbRootHubName);
                int returnLength = 0;
                IntPtr usbRootHubNamePtr = Marshal.AllocHGlobal(usbRootHubNameSize);
                // One unmanaged buffer is both request and reply; on failure result stays
                // string.Empty and enumerateHub adds no hub.
                if (WinApi.DeviceIoControl(hHub, UsbIoCtl.IOCTL_USB_GET_ROOT_HUB_NAME, usbRootHubNamePtr, usbRootHubNameSize, usbRootHubNamePtr, usbRootHubNameSize, out returnLength, IntPtr.Zero))
                {
                    usbRootHubName = (UsbIoCtl.USB_ROOT_HUB_NAME)Marshal.PtrToStructure(usbRootHubNamePtr, typeof(UsbIoCtl.USB_ROOT_HUB_NAME));
                    result = usbRootHubName.RootHubName;
                }
                Marshal.FreeHGlobal(usbRootHubNamePtr);
                WinApi.CloseHandle(hHub);
            }
            return result;

        }
        
    }
}
