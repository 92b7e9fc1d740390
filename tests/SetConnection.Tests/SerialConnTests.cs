using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Communication.Serial;
using Xunit;

namespace SetConnection.Tests
{
    public class SerialConnTests
    {
        [Fact]
        public void CarriesBytesToThePeerPort()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("COM_PORT_DIR", dir);
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/COM7 pty,raw,echo=0,link=" + dir + "/COM8");
            try
            {
                for (int i = 0; i < 100 && !(File.Exists(dir + "/COM7") && File.Exists(dir + "/COM8")); i++) { Thread.Sleep(50); }
                SerialConn port = new SerialConn("COM7");
                SerialConn peer = new SerialConn("COM8");
                port.open();
                peer.open();

                Assert.Equal(5, port.write(Encoding.ASCII.GetBytes("hello")));
                byte[] buffer = new byte[8];
                int count = 0;
                while (count < 5) { count += peer.read(ref buffer, 1 + count, 5 - count); }
                Assert.Equal("hello", Encoding.ASCII.GetString(buffer, 1, 5));

                port.close();
                peer.close();
                Assert.Throws<ApplicationException>(() => port.write(new byte[1]));
            }
            finally
            {
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OpeningAMissingPortThrows()
        {
            Environment.SetEnvironmentVariable("COM_PORT_DIR", Path.GetTempPath());
            ApplicationException e = Assert.Throws<ApplicationException>(() => new SerialConn("COM99").open());
            Assert.NotEmpty(e.Message);
        }
    }
}
