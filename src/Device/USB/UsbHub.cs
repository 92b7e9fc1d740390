/*
 * Opens a USB hub by device path and builds the device tree below it. The constructor reads the
 * hub's node information to learn its port count, then queries each port from 1 to that count. A
 * connected port becomes a nested UsbHub when its device class is hub, which recurses the same
 * way, or a plain UsbDevice otherwise. Each built child receives its port's connection information
 * and is added to the inherited mDevices list exposed through Devices. The hub handle stays open
 * for the whole walk, so child hubs open their own handles while the parent's is still held.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using NativeApi;
namespace Device.USB
{
    /// <summary>
    /// Usb Hub 
    /// </summary>
    public class UsbHub : UsbDevice
    {
        /// <summary>
        /// Stays 0 if node information cannot be read, so the port loop then runs no iterations.
        /// </summary>
        private int mNumberOfPorts;
        
        /// <summary>
        /// UsbHub Constructor
        /// </summary>
        /// <param name="portNumber"></param>
        /// <param name="deviceDescriptor"></param>
        /// <param name="devicePath"></param>
        public UsbHub(int portNumber, UsbIoCtl.USB_DEVICE_DESCRIPTOR deviceDescriptor, string devicePath) :
            base(portNumber, deviceDescriptor, devicePath)
        {

            // Write access with write sharing is enough for the DeviceIoControl queries below; if
            // the open fails, NoDeviceException is thrown, which a parent hub's enumerateHubPorts
            // catches and prints.
            IntPtr hHub = WinApi.CreateFile(mDevicePath,
                WinApi.GENERIC_WRITE,
                WinApi.FILE_SHARE_WRITE,
                IntPtr.Zero, 
                WinApi.OPEN_EXISTING,
                0,
                IntPtr.Zero);
            if (WinApi.isValidHandle(hHub))
            {
                // Ports are walked only when the port count was read; otherwise the hub is kept
                // with no devices and no exception.
                if (getUsbHubInformation(hHub))
                {
                    enumerateHubPorts(hHub);
                }

                WinApi.CloseHandle(hHub);
            }
            else
            {
                throw new NoDeviceException("No UsbHub");
            }
        }


        /// <summary>
        /// Holds the last node information returned by the driver; it keeps its default value if
        /// getUsbHubInformation fails.
        /// </summary>
        private UsbIoCtl.USB_NODE_INFORMATION mUsbNodeInformation = new UsbIoCtl.USB_NODE_INFORMATION();

        /// <summary>
        /// Get Usb Device
        /// </summary>
        public ReadOnlyCollection<UsbDevice> Devices
        {
            get {
                UsbDevice[] devices = new UsbDevice[mDevices.Count];
                mDevices.CopyTo(devices);
                return new ReadOnlyCollection<UsbDevice>(devices); 
                }
        }

        /// <summary>
        /// Get number of ports
        /// </summary>
        public int NumberOfPorts
        {
            get {
                return mNumberOfPorts; 
                }
        }

        

        /// <summary>
        /// Sends the node-information request with NodeType set to UsbHub, using one unmanaged
        /// buffer as both request and reply. On success it stores the reply, takes bNumberOfPorts
        /// as the port count and returns true; the buffer is freed either way.
        /// </summary>
        private bool getUsbHubInformation(IntPtr hHub)
        {
            bool result = false;
            UsbIoCtl.USB_NODE_INFORMATION usbNodeInformation = new UsbIoCtl.USB_NODE_INFORMATION();
            usbNodeInformation.NodeType = UsbIoCtl.USB_HUB_NODE.UsbHub;
            int returnLength = 0;
            int usbNodeInformationSize = Marshal.SizeOf(usbNodeInformation);
            IntPtr usbNodeInformationPtr = Marshal.AllocHGlobal(usbNodeInformationSize);
            Marshal.StructureToPtr(usbNodeInformation, usbNodeInformationPtr, true);
            if (WinApi.DeviceIoControl(hHub, UsbIoCtl.IOCTL_USB_GET_NODE_INFORMATION, usbNodeInformationPtr, usbNodeInformationSize, usbNodeInformationPtr, usbNodeInformationSize, out returnLength, IntPtr.Zero))
            {
                mUsbNodeInformation = (UsbIoCtl.USB_NODE_INFORMATION)Marshal.PtrToStructure(usbNodeInformationPtr, typeof(UsbIoCtl.USB_NODE_INFORMATION));
                mNumberOfPorts = mUsbNodeInformation.HubInformation.HubDescriptor.bNumberOfPorts;
                result = true;
            }

            Marshal.FreeHGlobal(usbNodeInformationPtr);

            return result;

        }

        private void enumerateHubPorts(IntPtr hHub)
        {
            // Connection indices are 1-based: a hub reporting 4 ports is queried at 1, 2, 3 and 4.
            for (int index = 1; index <= mNumberOfPorts; index++)
            {
                UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX usbNodeConnectionInformationEx = new UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX();
                // ConnectionIndex is the only input; the driver overwrites the rest of the buffer
                // in place.
                usbNodeConnectionInformationEx.ConnectionIndex = index;
                int returnLength = 0;
                int usbNodeConnectionInformationExSize = Marshal.SizeOf(typeof(UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX));
                IntPtr usbNodeConnectionInformationExPtr = Marshal.AllocHGlobal(usbNodeConnectionInformationExSize);
                Marshal.StructureToPtr(usbNodeConnectionInformationEx, usbNodeConnectionInformationExPtr, true);
                if (WinApi.DeviceIoControl(hHub, UsbIoCtl.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, usbNodeConnectionInformationExPtr, usbNodeConnectionInformationExSize, usbNodeConnectionInformationExPtr, usbNodeConnectionInformationExSize, out returnLength, IntPtr.Zero))
                {
                    usbNodeConnectionInformationEx = (UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX)Marshal.PtrToStructure(usbNodeConnectionInformationExPtr, typeof(UsbIoCtl.USB_NODE_CONNECTION_INFORMATION_EX));
                    if (isUsbNodeConnected(usbNodeConnectionInformationEx))
                    {
                        // A failure while building one port's device, such as a child hub that
                        // cannot be opened, is printed and skipped, so the remaining ports are
                        // still enumerated.
                        try
                        {
                            UsbDevice usbDevice = buildDeviceByPortNumber(hHub, usbNodeConnectionInformationEx.DeviceDescriptor, index);
                            if (usbDevice != null)
                            {
                                // Each child keeps the full connection record for its port,
                                // including status, speed and address.
                                usbDevice.NodeConnectionInformation = usbNodeConnectionInformationEx;
                                mDevices.Add(usbDevice);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                    }
                }
                Marshal.FreeHGlobal(usbNodeConnectionInformationExPtr);

            }
        }

        /// <summary>
        /// Asks the hub for the name of the node on the given port, from which a child hub's device
        /// path is built; returns string.Empty if the IOCTL fails.
        /// </summary>
        private string getHubPortConnectionName(IntPtr hHub, int portIndex)
        {
            string result = string.Empty;
            UsbIoCtl.USB_NODE_CONNECTION_NAME usbNodeConnectionName = new UsbIoCtl.USB_NODE_CONNECTION_NAME();
            usbNodeConnectionName.ConnectionIndex = portIndex;
            int returnLength = 0;
            int usbNodeConnectionNameSize = Marshal.SizeOf(typeof(UsbIoCtl.USB_NODE_CONNECTION_NAME));
            IntPtr usbNodeConnectionNamePtr = Marshal.AllocHGlobal(usbNodeConnectionNameSize);
            Marshal.StructureToPtr(usbNodeConnectionName, usbNodeConnectionNamePtr, true);
            if (WinApi.DeviceIoControl(hHub, UsbIoCtl.IOCTL_USB_GET_NODE_CONNECTION_NAME, usbNodeConnectionNamePtr, usbNodeConnectionNameSize, usbNodeConnectionNamePtr, usbNodeConnectionNameSize, out returnLength, IntPtr.Zero))
            {
                usbNodeConnectionName = (UsbIoCtl.USB_NODE_CONNECTION_NAME)Marshal.PtrToStructure(usbNodeConnectionNamePtr, typeof(UsbIoCtl.USB_NODE_CONNECTION_NAME));
                result = usbNodeConnectionName.NodeName;
            }
            Marshal.FreeHGlobal(usbNodeConnectionNamePtr);
            return result;
        }
        /// <summary>
        /// Picks the object for a connected port by device class. A hub needs its own path from the
        /// port's connection name, and an empty name returns null so the caller skips the port.
        /// Every other device gets this hub's path, since it is reached through this hub.
        /// </summary>
        private UsbDevice buildDeviceByPortNumber(IntPtr hHub, UsbIoCtl.USB_DEVICE_DESCRIPTOR deviceDescriptor, int portNumber)
        {
            UsbDevice usbDevice = null;
            if (deviceDescriptor.bDeviceClass == UsbIoCtl.UsbDeviceClass.HubDevice)
            {
                string hubPortConnectionName = getHubPortConnectionName(hHub, portNumber);
                if (hubPortConnectionName != string.Empty)
                {
                    usbDevice = new UsbHub(portNumber, deviceDescriptor, DEVICE_PATH_PREFIX + hubPortConnectionName);
                }
            }
            else
            {
                usbDevice = new UsbDevice(portNumber, deviceDescriptor, mDevicePath);
            }
            return usbDevice;
        }



        
        
    }
}
