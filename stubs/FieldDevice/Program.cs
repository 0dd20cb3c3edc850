// Stand-in for the field devices that answer UdpScan's broadcast, which are hardware these machines
// lack. Each argument is one device: ten id bytes in hex,IPv4,name,type,serial,model
// (e.g. 0102070a0aff002a0000,10.1.2.3,PLC-A,4660,5,6). Run it only inside stubs/testnet.sh.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

List<byte[]> replies = new List<byte[]>();
foreach (String arg in args)
{
    String[] f = arg.Split(',');
    byte[] reply = new byte[112];
    Convert.FromHexString(f[0]).CopyTo(reply, 30);
    // DeviceInfo reads the address as Ip[1].Ip[0].Ip[3].Ip[2].
    byte[] ip = IPAddress.Parse(f[1]).GetAddressBytes();
    reply[40] = ip[1];
    reply[41] = ip[0];
    reply[42] = ip[3];
    reply[43] = ip[2];
    Encoding.UTF8.GetBytes(f[2]).CopyTo(reply, 44);
    // Type is little-endian.
    int type = int.Parse(f[3]);
    reply[108] = (byte)type;
    reply[109] = (byte)(type >> 8);
    reply[110] = byte.Parse(f[4]);
    reply[111] = byte.Parse(f[5]);
    replies.Add(reply);
}

Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
s.Bind(new IPEndPoint(IPAddress.Any, 541));
Console.WriteLine("FieldDevice listening on UDP port 541");

// Bytes 14 to 21 of the request that BroadCastMsg sends.
byte[] request = { 0x58, 0x49, 0x4e, 0x4a, 0x45, 0x58, 0x53, 0x50 };
byte[] buffer = new byte[500];
while (true)
{
    int n = s.Receive(buffer);
    if (n != 30 || !buffer.AsSpan(14, 8).SequenceEqual(request))
    {
        continue;
    }
    foreach (byte[] reply in replies)
    {
        // The reply starts with the MAC that the request carries in bytes 6 to 11.
        Array.Copy(buffer, 6, reply, 0, 6);
        s.SendTo(reply, new IPEndPoint(IPAddress.Broadcast, 541));
    }
}
