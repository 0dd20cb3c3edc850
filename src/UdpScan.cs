/*
 * Finds devices on the local network over UDP port 541. ScanDevice binds one shared static socket
 * on its first call, then calls BroadCastMsg. BroadCastMsg rebuilds the static AdapterMap of up
 * Ethernet and Wi-Fi adapters, keyed by MAC, and sends one broadcast through each adapter with
 * that adapter's MAC inside. Replies of exactly 112 bytes whose first six bytes match a mapped MAC
 * are split into fields, decoded by the DeviceInfo constructor and tagged with the adapter.
 * Collection runs until a receive times out, and it relies on BroadCastMsg having filled
 * AdapterMap first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;

namespace Bus_UdpScan
{
    /// <summary>
    /// Holds one decoded device reply; the private arrays keep copies of the raw fields that the
    /// constructor reads.
    /// </summary>
    public class DeviceInfo
    {

        public string DeviceId;
        public string DeviceIp;
        public string DeviceName;
        public int DeviceType;
        public int DeviceSerial;
        public int DeviceModel;
        public string AdapterName;
        public string AdapterIp;

        private byte[] Id = new byte[10];
        private byte[] Ip = new byte[4];
        private byte[] Name = new byte[64];
        private byte[] Type = new byte[2];
        private byte[] Serial = new byte[1];
        private byte[] Model = new byte[1];

        /// <summary>
        /// Each argument must hold at least the copied length (10, 4, 64, 2, 1 and 1 bytes),
        /// otherwise Array.Copy throws.
        /// </summary>
        public DeviceInfo(byte[] _id, byte[] _ip, byte[] _name, byte[] _type, byte[] _serial, byte[] _model)
        {
            Array.Copy(_id, Id, 10);
            Array.Copy(_ip, Ip, 4);
            Array.Copy(_name, Name, 64);
            Array.Copy(_type, Type, 2);
            Array.Copy(_serial, Serial, 1);
            Array.Copy(_model, Model, 1);

            // Uses eight of the ten id bytes: 0-1 big-endian, 2 and 3 alone, 4-5 as hex, 6-7
            // big-endian. For example 01 02, 07, 08, AB CD, 00 2A gives "258-007-008-abcd-0042";
            // bytes 8 and 9 are ignored.
            String id1 = ((Id[0] << 8) + Id[1]).ToString("d3");
            String id2 = Id[2].ToString("d3");
            String id3 = Id[3].ToString("d3");
            String id4 = Id[4].ToString("x2") + Id[5].ToString("x2");
            String id5 = ((Id[6] << 8) + Id[7]).ToString("d4");
            DeviceId = id1 + "-" + id2 + "-" + id3 + "-" + id4 + "-" + id5;

            DeviceIp = Ip[1].ToString() + "." + Ip[0].ToString() + "." + Ip[3].ToString() + "." + Ip[2].ToString();
            // The name field is a fixed 64 bytes. Text after the first NUL is dropped; with no
            // NUL, all 64 bytes are kept.
            DeviceName = Encoding.UTF8.GetString(Name, 0, 64);
            int ix = DeviceName.IndexOf('\0');
            if (ix >= 0)
            {
                DeviceName = DeviceName.Substring(0, ix);
            }
            // Type is little-endian, unlike the pairs in the id: bytes 0x34,0x12 give 0x1234 =
            // 4660.
            DeviceType = (Type[1] << 8) + Type[0];
            DeviceSerial = Serial[0];
            DeviceModel = Model[0];
        }
    }

    /// <summary>
    /// Mac holds twelve uppercase hex digits with no separators, and it is the AdapterMap key.
    /// </summary>
    public class NetAdapterInfo
    {
        public String Name = "";
        public String Ip = "";
        public String Mac = "";
        public byte[] MacByte = new byte[6];
    }

    public class UdpScan
    {
        static bool IsRecord = true;
        /// <summary>
        /// Bound once and kept for every later call.
        /// </summary>
        static Socket UdpSocket;
        static Dictionary<string, NetAdapterInfo> AdapterMap = new Dictionary<string, NetAdapterInfo>();

        /// <summary>
        /// Appends a timestamped line to LogInfo.txt in the current directory; any failure is
        /// silently ignored.
        /// </summary>
        static void LogRecord(String linestr)
        {
            try
            {
                String str = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ：" + linestr + "\r\n";
                File.AppendAllText("LogInfo.txt", str);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// rcvtime is the socket ReceiveTimeout in milliseconds. Results are keyed by device id
        /// plus adapter name, so a device seen through two adapters appears twice. A repeated reply
        /// on the same adapter keeps the first entry.
        /// </summary>
        public static Dictionary<string, DeviceInfo> ScanDevice(int rcvtime)
        {
            Dictionary<string, DeviceInfo> devicelist = new Dictionary<string, DeviceInfo>();



            // The first call binds port 541 on all IPv4 interfaces with ReuseAddress; later calls
            // reuse that socket.
            if (UdpSocket == null)
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    s.Bind(new IPEndPoint(IPAddress.Any, 541));

                    UdpSocket = s;
                }
                catch (Exception)
                {
                    // A socket that could not be bound is closed, and the error goes to the caller.
                    s.Close();
                    throw;
                }
            }

            try
            {
                // Socket treats 0 or -1 as no timeout, and then this loop would not end.
                UdpSocket.ReceiveTimeout = rcvtime;
                BroadCastMsg();

                byte[] Buffer = new byte[500];

                // The loop ends when Receive times out, and the catch below then returns what was
                // collected. Any other error goes to the caller.
                while (true)
                {
                    int rcvlen = UdpSocket.Receive(Buffer);
                    // Offsets inside a 112-byte reply: MAC 0-5, id 30-39, ip 40-43, name 44-107,
                    // type 108-109, serial 110, model 111.
                    if (rcvlen != 112)
                    {
                        continue;
                    }
                    String MacStr = Buffer[0].ToString("X2") + Buffer[1].ToString("X2") + Buffer[2].ToString("X2") + Buffer[3].ToString("X2") + Buffer[4].ToString("X2") + Buffer[5].ToString("X2");
                    // The first six bytes must equal the MAC of an adapter from the latest
                    // broadcast; any other packet is skipped.
                    if (!AdapterMap.ContainsKey(MacStr))
                    {
                        continue;
                    }
                    byte[] id = new byte[10];
                    Array.Copy(Buffer, 30, id, 0, 10);
                    byte[] ip = new byte[4];
                    Array.Copy(Buffer, 40, ip, 0, 4);
                    byte[] name = new byte[64];
                    Array.Copy(Buffer, 44, name, 0, 64);
                    byte[] type = new byte[2];
                    Array.Copy(Buffer, 108, type, 0, 2);
                    byte[] serial = new byte[1];
                    serial[0] = Buffer[110];
                    byte[] model = new byte[1];
                    model[0] = Buffer[111];
                    DeviceInfo di = new DeviceInfo(id, ip, name, type, serial, model);
                    di.AdapterName = AdapterMap[MacStr].Name;
                    di.AdapterIp = AdapterMap[MacStr].Ip;
                    if (!devicelist.ContainsKey(di.DeviceId + di.AdapterName))
                    {
                        devicelist.Add(di.DeviceId + di.AdapterName, di);
                        continue;
                    }
                }
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {

            }
            return devicelist;
        }

        /// <summary>
        /// Scans with a 300 ms receive timeout.
        /// </summary>
        public static Dictionary<string, DeviceInfo> ScanDevice()
        {
            return ScanDevice(300);
        }

        private static void BroadCastMsg()
        {
            // A 30-byte request template; bytes 6-11 are overwritten with each adapter's MAC
            // before that adapter sends.
            byte[] SendBytes = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x00, 0x50, 0x56, 0xc0, 0x00, 0x01, 0x00, 0x01, 0x58, 0x49, 0x4e, 0x4a, 0x45, 0x58, 0x53, 0x50, 0, 0, 0, 0, 0, 0, 0, 0 };

            // Cleared on every scan, so adapters that went down or changed address drop out.
            AdapterMap.Clear();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                {
                    continue;
                }

                if (ni.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                UnicastIPAddressInformationCollection uniCast = ni.GetIPProperties().UnicastAddresses;
                String ip = "";
                foreach (UnicastIPAddressInformation uni in uniCast)
                {
                    if (uni.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    String uniaddress = uni.Address.ToString();
                    // Counts the dots and keeps the first IPv4 address whose text has exactly
                    // three; an adapter with none is skipped.
                    int cnt = uniaddress.Length - uniaddress.Replace(".", "").Length;
                    if (cnt != 3)
                    {
                        continue;
                    }

                    ip = uniaddress;
                    break;
                }

                if (String.IsNullOrEmpty(ip))
                {
                    continue;
                }

                String mac = ni.GetPhysicalAddress().ToString().ToUpper().Replace("-", "");
                String name = ni.Name;

                // Adapters whose address is not six bytes are skipped. If two adapters share a
                // MAC, only the first is kept.
                if (mac.Length != 12)
                {
                    continue;
                }

                if (AdapterMap.ContainsKey(mac))
                {
                    continue;
                }

                NetAdapterInfo ai = new NetAdapterInfo();
                ai.Mac = mac;
                ai.MacByte = ni.GetPhysicalAddress().GetAddressBytes();
                ai.Ip = ip;
                ai.Name = name;
                AdapterMap.Add(mac, ai);
            }

            // Sending happens after the map is complete, one broadcast per mapped adapter.
            foreach (NetAdapterInfo ai in AdapterMap.Values)
            {
                Array.Copy(ai.MacByte, 0, SendBytes, 6, 6);
                // Binds a short-lived client to the adapter's IPv4 address on a free port, so the
                // broadcast leaves from that address. Replies are read on the shared socket, not
                // on this client.
                UdpClient UdpSend = new UdpClient(new IPEndPoint(IPAddress.Parse(ai.Ip), 0));
                try
                {
                    UdpSend.Send(SendBytes, SendBytes.Length, "255.255.255.255", 541);
                }
                finally
                {
                    UdpSend.Close();
                }
            }
        }
    }
}
