// Stand-in for 32feet.NET (not served). The Bluetooth radio and the phones are devices, so a phone
// is played over TCP: the program's appSetting "BluetoothDevices" lists the known devices as
// "address,port,name" entries separated by ';', and Connect opens a TCP connection to 127.0.0.1 at
// that device's port. Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private BluetoothAddress(ulong value)
        {
            Value = value;
        }

        internal ulong Value { get; }

        /// <summary>Takes 12 hex digits, bare or separated by ':', '-', '.' or spaces.</summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            string digits = new string(bluetoothString.Where(c => ":-. ".IndexOf(c) < 0).ToArray());
            ulong value;
            if (digits.Length != 12 || !ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("Not a Bluetooth address: " + bluetoothString);
            }
            return new BluetoothAddress(value);
        }

        public override string ToString() => Value.ToString("X12");
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>The Bluetooth SIG's Handsfree service class.</summary>
        public static readonly Guid Handsfree = new Guid("0000111E-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, int port, string name)
        {
            DeviceAddress = address;
            Port = port;
            DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }

        internal int Port { get; }
    }

    public class BluetoothClient
    {
        private TcpClient link;

        public void Connect(BluetoothEndPoint remoteEP)
        {
            BluetoothDeviceInfo device = KnownDevices().FirstOrDefault(d => d.DeviceAddress.Value == remoteEP.Address.Value);
            if (device == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            link = new TcpClient("127.0.0.1", device.Port);
        }

        public NetworkStream GetStream() => link.GetStream();

        public void Close() => link?.Close();

        public BluetoothDeviceInfo[] DiscoverDevices() => KnownDevices().ToArray();

        private static IEnumerable<BluetoothDeviceInfo> KnownDevices()
        {
            string devices = ConfigurationManager.AppSettings["BluetoothDevices"] ?? "";
            foreach (string entry in devices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { ',' }, 3);
                yield return new BluetoothDeviceInfo(BluetoothAddress.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), parts.Length > 2 ? parts[2].Trim() : "");
            }
        }
    }
}
