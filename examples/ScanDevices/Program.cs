// Lists the devices that a scan finds: ScanDevices [milliseconds]
using System;
using System.Collections.Generic;
using Bus_UdpScan;

Dictionary<string, DeviceInfo> devices = args.Length > 0 ? UdpScan.ScanDevice(int.Parse(args[0])) : UdpScan.ScanDevice();
foreach (DeviceInfo di in devices.Values)
{
    Console.WriteLine(di.DeviceId + " " + di.DeviceIp + " " + di.DeviceName + " " + di.DeviceType + " " + di.DeviceSerial + " " + di.DeviceModel + " " + di.AdapterName + " " + di.AdapterIp);
}
