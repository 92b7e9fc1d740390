/*
 * Wraps a Windows serial port handle that is opened with CreateFile and driven through the Win32
 * comm functions. open must run first: it creates the handle and configures it through setup. read
 * and write throw whenever the handle is not valid. close purges pending I/O and resets the
 * handle, which returns the object to its unopened state so open can be called again. Every
 * failure surfaces as an ApplicationException that carries the system message for the last Win32
 * error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Communication.Serial {
    public class SerialConn : IConn {
        /// <summary>
        /// Prefixed to the port name to form the Win32 device path, which also reaches ports
        /// numbered above nine, such as \\.\COM10.
        /// </summary>
        private static readonly string DEVICE_PATH_PREFIX = @"\\.\";
        private string portName;
        /// <summary>
        /// Starts at the reset value, so isValidHandle stays false until open succeeds.
        /// </summary>
        private IntPtr hComm;

        public SerialConn(string portName) {
            this.portName = portName;
            hComm = NativeApi.WinApi.resetHandle();
        }

        public void open() {
            // Share mode 0 requests exclusive access, and OPEN_EXISTING fails rather than creating
            // anything when the port is absent.
            hComm = NativeApi.WinApi.CreateFile(DEVICE_PATH_PREFIX + portName, 
                                                (uint)(NativeApi.WinApi.DesiredAccess.GENERIC_READ | NativeApi.WinApi.DesiredAccess.GENERIC_WRITE), 
                                                0,
                                                IntPtr.Zero,
                                                (int)NativeApi.WinApi.CreationDisposition.OPEN_EXISTING,
                                                0,
                                                IntPtr.Zero);

            if (NativeApi.WinApi.isValidHandle(hComm)) {
                setup();
            } else {
                // The error text is taken before any other call, so nothing can overwrite the last
                // Win32 error first.
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                throw (new System.ApplicationException(message));
            }
        }

        public void close() {
            if (NativeApi.WinApi.isValidHandle(hComm)) {
                // Aborts pending transfers and discards both queues while the handle is still
                // valid, before CloseHandle.
                clearBuffer();
                NativeApi.WinApi.CloseHandle(hComm);
                // After this reset a second close does nothing, and read and write throw until
                // open succeeds again.
                hComm = NativeApi.WinApi.resetHandle();
            }
        }

        /// <summary>
        /// Data lands in buffer at offset, which must have room for numberOfBytes; throws when the
        /// port is not open or the read fails.
        /// </summary>
        public int read(ref byte[] buffer, int offset, int numberOfBytes) {
            int numberOfBytesRead = -1;
            // ReadFile fills a temporary array first, and only the bytes actually read are copied;
            // for example, asking for 8 and receiving 3 copies 3 bytes to buffer[offset..offset+2]
            // and returns 3.
            byte[] reader = new byte[numberOfBytes];
            if (!NativeApi.WinApi.isValidHandle(hComm) || !NativeApi.WinApi.ReadFile(hComm, reader, numberOfBytes, ref numberOfBytesRead, IntPtr.Zero)) {
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                throw (new System.ApplicationException(message));
            }
            Array.Copy(reader, 0, buffer, offset, numberOfBytesRead);
            return (numberOfBytesRead);
        }

        /// <summary>
        /// Writes the whole buffer in one call and returns the count the system reports; throws
        /// when the port is not open or the write fails.
        /// </summary>
        public int write(byte[] buffer) {
            int numberOfBytesWritten = 0;
            if (!NativeApi.WinApi.isValidHandle(hComm) || !NativeApi.WinApi.WriteFile(hComm, buffer, buffer.Length, ref numberOfBytesWritten, IntPtr.Zero)) {
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                throw (new System.ApplicationException(message));
            }
            return (numberOfBytesWritten);
        }

        /// <summary>
        /// State is set from the port's current DCB, read with GetCommState; on failure the port is
        /// closed before throwing.
        /// </summary>
        private void setup() {
            NativeApi.WinApi.EscapeCommFunction(hComm, 3);
            NativeApi.WinApi.EscapeCommFunction(hComm, 5);
            NativeApi.WinApi.SetupComm(hComm, 512, 1024);

            NativeApi.WinApi.DCB dcb = new NativeApi.WinApi.DCB();
            // GetCommState requires DCBLength to hold the marshaled structure size before the
            // call.
            dcb.DCBLength = (uint) Marshal.SizeOf(dcb);
            NativeApi.WinApi.GetCommState(hComm, ref dcb);

            if (NativeApi.WinApi.SetCommState(hComm, ref dcb) == 0) {
                // The message is captured before close because close makes further API calls that
                // can change the last error.
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                close();
                throw (new System.ApplicationException(message));
            }

            NativeApi.WinApi.EscapeCommFunction(hComm, 3);
            NativeApi.WinApi.EscapeCommFunction(hComm, 5);
        }

        private void clearBuffer() {
            NativeApi.WinApi.COMSTAT comStat = new NativeApi.WinApi.COMSTAT();
            uint dwErrorFlags = 0x0;
            NativeApi.WinApi.ClearCommError(hComm, out dwErrorFlags, out comStat);
            // ClearCommError's flags and status go unused; the call clears the port's error state
            // before PurgeComm runs.
            NativeApi.WinApi.PurgeComm(hComm, NativeApi.WinApi.PURGE_TXABORT | NativeApi.WinApi.PURGE_TXCLEAR | NativeApi.WinApi.PURGE_RXABORT | NativeApi.WinApi.PURGE_RXCLEAR);
        }
    }
}
