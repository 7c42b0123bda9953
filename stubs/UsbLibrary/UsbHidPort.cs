// Stand-in for the UsbLibrary HID component and the USB device itself; neither is on these machines.
// Open finds a "plugged-in" device in the key=value file that the environment variable
// USBLIBRARY_DEVICE names, and SendData hands each frame to a simulated device whose 64-byte
// answers come back through OnDataReceived from a worker thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UsbLibrary
{
    public class UsbHidPort
    {
        #region "port"
        public delegate void DataReceivedHandler(byte[] report);
        /// <summary>
        /// Raised from a worker thread with each 64-byte report that the device sends.
        /// </summary>
        public event DataReceivedHandler OnDataReceived;

        BlockingCollection<byte[]> reports;
        Dictionary<string, string> device;

        /// <summary>
        /// Succeeds when USBLIBRARY_DEVICE describes a device with these USB ids.
        /// </summary>
        public bool Open(int vendorId, int productId)
        {
            string path = Environment.GetEnvironmentVariable("USBLIBRARY_DEVICE");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (!line.StartsWith("#") && equals > 0)
                {
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            if (Convert.ToInt32(values["vid"], 16) != vendorId || Convert.ToInt32(values["pid"], 16) != productId)
            {
                return false;
            }

            device = values;
            reports = new BlockingCollection<byte[]>();
            BlockingCollection<byte[]> queue = reports;
            Thread reader = new Thread(() =>
            {
                foreach (byte[] report in queue.GetConsumingEnumerable())
                {
                    if (OnDataReceived != null)
                    {
                        OnDataReceived(report);
                    }
                }
            });
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        public void Close()
        {
            if (reports != null)
            {
                reports.CompleteAdding();
                reports = null;
            }
        }

        public bool SendData(byte[] data)
        {
            if (reports == null)
            {
                return false;
            }
            device_Process(data);
            return true;
        }

        private void device_Reply(params byte[] data)
        {
            byte[] report = new byte[64];
            Array.Copy(data, report, data.Length);
            reports.Add(report);
        }
        #endregion

        #region "device"
        byte[] dfuImage = new byte[0];
        uint dfuSize, dfuSum;

        private byte[] device_Bytes(string key)
        {
            string hex = device[key];
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Answers one frame. The old dongle protocol uses the new codes less 0xBF, so the frame's
        /// code is turned into the new one here and the answer's back into the old one.
        /// </summary>
        private void device_Process(byte[] data)
        {
            bool dongle = device["kind"] == "dongle";
            bool old = dongle && device.ContainsKey("protocol") && device["protocol"] == "old";
            int shift = old ? 0xBF : 0;
            if (dongle && !old && data[0] == 0xF2)
            {
                device_Reply(0xF3);
            }
            if (old ? data[0] > 11 : data[0] < 0xC0)
            {
                return;
            }

            switch (data[0] + shift)
            {
                case 0xC1:
                    {
                        // One info chunk holds all 30 bytes, so it is the last one (bit 7).
                        byte[] reply = new byte[32];
                        reply[0] = (byte)((0xC2 - shift) | 0x80);
                        reply[1] = data[1];
                        byte[] info = device_Bytes("info");
                        Array.Copy(info, 0, reply, 2, info.Length);
                        device_Reply(reply);
                    }
                    break;
                case 0xC5:
                case 0xC9:
                    device_Reply((byte)(data[0] + 1), data[1], dfu_Process(data));
                    break;
                case 0xC7:
                    // Device commands [code, length, command, ...] for the device behind the link.
                    if (data[2] == 0x01)
                    {
                        device_Reply((byte)(data[0] + 1), 2, 0x00, 0x01);
                    }
                    else if (dongle && data[2] == 0xC9)
                    {
                        // The DFU request [0xC9, type, r1, r2, sum]: mode 2 when the sum counts this
                        // device's address, else mode 1 and the address to count.
                        byte[] address = device_Bytes("address");
                        byte sum = (byte)(data[4] + data[5]);
                        foreach (byte b in address)
                        {
                            sum += b;
                        }
                        byte[] reply = new byte[10];
                        reply[0] = (byte)(data[0] + 1);
                        reply[1] = 8;
                        reply[3] = 0xC9;
                        reply[4] = (byte)(sum == data[6] ? 2 : 1);
                        Array.Copy(address, 0, reply, 5, 5);
                        device_Reply(reply);
                    }
                    break;
            }
        }

        /// <summary>
        /// Takes a DFU packet [code, op, ...] and returns the ack's status. START [1, size, sum, pid]
        /// opens an image, DATA [2, offset, bytes...] fills it, END [3] is accepted when the size and
        /// the sum of what was received match.
        /// </summary>
        private byte dfu_Process(byte[] data)
        {
            switch (data[1])
            {
                case 0x01:
                    dfuSize = BitConverter.ToUInt32(data, 2);
                    dfuSum = BitConverter.ToUInt32(data, 6);
                    dfuImage = new byte[0];
                    return 0;
                case 0x02:
                    {
                        uint offset = BitConverter.ToUInt32(data, 2);
                        int end = (int)offset + data.Length - 6;
                        if (end > dfuImage.Length)
                        {
                            Array.Resize(ref dfuImage, end);
                        }
                        Array.Copy(data, 6, dfuImage, offset, data.Length - 6);
                        return 0;
                    }
                case 0x03:
                    {
                        uint sum = 0;
                        foreach (byte b in dfuImage)
                        {
                            sum += b;
                        }
                        Console.WriteLine("UsbLibrary stand-in: image received, size {0}, sum 0x{1:X8}", dfuImage.Length, sum);
                        return (byte)(dfuImage.Length == dfuSize && sum == dfuSum ? 0 : 1);
                    }
            }
            return 1;
        }
        #endregion
    }
}
