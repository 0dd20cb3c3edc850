using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Bus_UdpScan.Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void DecodesOneDeviceReply()
        {
            // In the expected text, bytes 1,2 read big-endian give 258, bytes 7 and 10 print as
            // three digits, 0x0a,0xff as hex "0aff" and 0,42 as "0042".
            byte[] id = { 1, 2, 7, 10, 0x0a, 0xff, 0, 42, 0, 0 };
            byte[] name = new byte[64];
            // The NUL ends the name, so "B" is dropped.
            Encoding.UTF8.GetBytes("PLC-A\0B").CopyTo(name, 0);
            DeviceInfo di = new DeviceInfo(id, new byte[] { 1, 10, 4, 3 }, name, new byte[] { 0x34, 0x12 }, new byte[] { 5 }, new byte[] { 6 });
            Assert.Equal("258-007-010-0aff-0042 10.1.3.4 PLC-A 4660 5 6", Describe(di));

            // A name that fills all 64 bytes has no NUL and is kept whole.
            Array.Fill(name, (byte)'x');
            Assert.Equal(new string('x', 64), new DeviceInfo(id, id, name, id, id, id).DeviceName);
        }

        public static string Describe(DeviceInfo di)
        {
            return di.DeviceId + " " + di.DeviceIp + " " + di.DeviceName + " " + di.DeviceType + " " + di.DeviceSerial + " " + di.DeviceModel;
        }
    }

    // The scans share UdpScan's static socket on port 541, so they stay in this one class.
    public class ScanTests : IDisposable
    {
        const string A = "0102070a0aff002a0000,10.1.2.3,PLC-A,4660,5,6";
        const string B = "0003000100000001ffff,10.1.2.4,Pump,258,1,2";
        static readonly string If = Environment.GetEnvironmentVariable("UDPSCAN_IF");
        static readonly string Ip = Environment.GetEnvironmentVariable("UDPSCAN_IP");
        /// <summary>
        /// Each key is the device id followed by the adapter name, and the lines are sorted, so B's
        /// "003" comes before A's "258".
        /// </summary>
        static readonly string[] Expected =
        {
            "003-000-001-0000-0001" + If + " 003-000-001-0000-0001 10.1.2.4 Pump 258 1 2 " + If + " " + Ip,
            "258-007-010-0aff-0042" + If + " 258-007-010-0aff-0042 10.1.2.3 PLC-A 4660 5 6 " + If + " " + Ip
        };
        Process Devices;

        // Starts the stand-in devices in the device namespace and waits until they listen.
        void StartDevices(params string[] devices)
        {
            string ns = Environment.GetEnvironmentVariable("UDPSCAN_DEVNS");
            Assert.False(ns == null, "Scan tests run only through stubs/testnet.sh (as root), never in the machine's own network.");
            string[] args = { "netns", "exec", ns, "dotnet", Path.Combine(AppContext.BaseDirectory, "FieldDevice.dll") };
            ProcessStartInfo psi = new ProcessStartInfo("ip", args.Concat(devices));
            psi.RedirectStandardOutput = true;
            Devices = Process.Start(psi);
            // FieldDevice prints only after it binds port 541, so this read keeps the scan from
            // starting before the devices can answer.
            Assert.NotNull(Devices.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Devices stays null if StartDevices fails before starting the process.
            Devices?.Kill();
        }

        static string[] Found(int rcvtime)
        {
            var found = rcvtime < 0 ? UdpScan.ScanDevice() : UdpScan.ScanDevice(rcvtime);
            // Sorting makes the comparison independent of dictionary order.
            return found.Select(kv => kv.Key + " " + DeviceInfoTests.Describe(kv.Value) + " " + kv.Value.AdapterName + " " + kv.Value.AdapterIp).Order().ToArray();
        }

        [Fact]
        public void ScanListsEveryDevice()
        {
            StartDevices(A, B);
            Assert.Equal(Expected, Found(1000));
            Assert.Equal(Expected, Found(-1));
        }

        [Fact]
        public void ScanDropsStrayPacketsAndRepeatedReplies()
        {
            // A answers twice but has one key, so Expected still lists it once.
            StartDevices(A, A, B);
            // The first scan also binds the static socket, so the next one reads the stray packets first.
            Assert.Equal(Expected, Found(1000));
            // The test expects the scan to ignore both packets. longer carries the adapter's MAC
            // but has 113 bytes, and stranger has 112 bytes but the MAC's last byte flipped.
            byte[] longer = new byte[113];
            byte[] stranger = new byte[112];
            NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == If).GetPhysicalAddress().GetAddressBytes().CopyTo(longer, 0);
            Array.Copy(longer, stranger, 6);
            stranger[5] ^= 0xff;
            using (UdpClient c = new UdpClient())
            {
                c.Send(longer, longer.Length, Ip, 541);
                c.Send(stranger, stranger.Length, Ip, 541);
            }
            Assert.Equal(Expected, Found(300));
        }
    }
}
