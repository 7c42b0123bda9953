using System;
using System.Collections.Generic;

namespace wanidfuSpcase
{
    /// <summary>
    /// Firmware-update engine shared by the wired device, the dongle and the wireless device. It reads
    /// an Intel HEX file and sends START, DATA and END packets through norsarioDfu_SendData, one at a
    /// time, each waiting for its ack in rx_Process.
    /// </summary>
    class norsarioDFU
    {
        #region "define"
        public enum EVENTCODE
        {
            DFU_START_EVENT = 1000,
            DFU_PROGRESS_EVENT,
            DFU_FILE_ERROR_EVENT,
            DFU_ACK_ERROR_EVENT,
            DFU_TIMEOUT_EVENT,
            DFU_SUCCEED_EVENT,
        }

        enum DFU_OP
        {
            DFU_OP_NONE = 0x00,
            DFU_OP_START = 0x01,
            DFU_OP_DATA = 0x02,
            DFU_OP_END = 0x03,
        }

        const int DFU_RESEND_TICKS = 10;
        const int DFU_RESEND_MAX = 3;
        #endregion

        #region "dfu_Evnet"
        public delegate void cmd_event(int event_code, int type, string objString);
        public event cmd_event delegate_cmd_event;

        public delegate bool dfu_start_event(int type, uint pid);
        public event dfu_start_event delegateDfuStart_Event;

        public delegate bool dfuData_send_t(byte[] txData);
        public event dfuData_send_t norsarioDfu_SendData;
        #endregion

        #region "dfu"
        byte[] dfuImage;
        uint dfuPacketSize;
        uint dfuOffset;
        int dfuType;
        /// <summary>
        /// The op of the packet waiting for its ack; DFU_OP_NONE while idle.
        /// </summary>
        DFU_OP dfuWaitOp = DFU_OP.DFU_OP_NONE;
        byte[] dfuLastPacket;
        int dfuTicks;
        int dfuResends;

        public bool dfu_Start(uint pid, string filename, string filedata, uint packetSize, int type)
        {
            return wirelessdfu_Start(pid, filename, filedata, packetSize, type, new byte[0]);
        }

        /// <summary>
        /// As dfu_Start, with the wireless device's 5 address bytes after the START packet.
        /// </summary>
        public bool wirelessdfu_Start(uint pid, string filename, string filedata, uint packetSize, int type, byte[] dfu_address)
        {
            byte[] image = hex_Read(filedata);
            if (image == null)
            {
                dfu_Event((int)EVENTCODE.DFU_FILE_ERROR_EVENT, type, filename);
                return false;
            }
            if (!delegateDfuStart_Event(type, pid))
            {
                return false;
            }

            dfuImage = image;
            dfuPacketSize = packetSize;
            dfuOffset = 0;
            dfuType = type;
            uint sum = 0;
            foreach (byte b in image)
            {
                sum += b;
            }
            byte[] startPacket = new byte[13 + dfu_address.Length];
            startPacket[0] = (byte)DFU_OP.DFU_OP_START;
            put_u32(startPacket, 1, (uint)image.Length);
            put_u32(startPacket, 5, sum);
            put_u32(startPacket, 9, pid);
            Array.Copy(dfu_address, 0, startPacket, 13, dfu_address.Length);
            dfu_Send(startPacket);
            dfu_Event((int)EVENTCODE.DFU_START_EVENT, type, "0");
            return true;
        }

        /// <summary>
        /// Ends a transfer without an event.
        /// </summary>
        public void dfu_Stop()
        {
            dfuWaitOp = DFU_OP.DFU_OP_NONE;
        }

        /// <summary>
        /// Takes an ack [op, status, ...padding]. Status 0 accepts the packet, anything else refuses it.
        /// An ack for another op than the awaited one is ignored.
        /// </summary>
        public void rx_Process(byte[] ackData)
        {
            if (dfuWaitOp == DFU_OP.DFU_OP_NONE || ackData.Length < 2 || ackData[0] != (byte)dfuWaitOp)
            {
                return;
            }
            if (ackData[1] != 0x00)
            {
                dfuWaitOp = DFU_OP.DFU_OP_NONE;
                dfu_Event((int)EVENTCODE.DFU_ACK_ERROR_EVENT, dfuType, "0");
                return;
            }

            switch (dfuWaitOp)
            {
                case DFU_OP.DFU_OP_START:
                    dfu_SendNext();
                    break;
                case DFU_OP.DFU_OP_DATA:
                    dfu_Event((int)EVENTCODE.DFU_PROGRESS_EVENT, dfuType, (dfuOffset * 100 / (uint)dfuImage.Length).ToString());
                    dfu_SendNext();
                    break;
                case DFU_OP.DFU_OP_END:
                    dfuWaitOp = DFU_OP.DFU_OP_NONE;
                    dfu_Event((int)EVENTCODE.DFU_SUCCEED_EVENT, dfuType, "0");
                    break;
            }
        }

        /// <summary>
        /// Meant to be called periodically. After 10 ticks with no ack the last packet is sent again,
        /// and after 3 resends the transfer times out.
        /// </summary>
        public void timer_handler()
        {
            if (dfuWaitOp == DFU_OP.DFU_OP_NONE || ++dfuTicks < DFU_RESEND_TICKS)
            {
                return;
            }
            if (dfuResends >= DFU_RESEND_MAX)
            {
                dfuWaitOp = DFU_OP.DFU_OP_NONE;
                dfu_Event((int)EVENTCODE.DFU_TIMEOUT_EVENT, dfuType, "0");
                return;
            }
            dfuResends++;
            dfuTicks = 0;
            norsarioDfu_SendData(dfuLastPacket);
        }

        /// <summary>
        /// DATA [0x02, offset u32, image bytes...] of at most dfuPacketSize bytes, or END [0x03]
        /// once the whole image is sent.
        /// </summary>
        private void dfu_SendNext()
        {
            if (dfuOffset >= dfuImage.Length)
            {
                dfu_Send(new byte[] { (byte)DFU_OP.DFU_OP_END });
                return;
            }
            uint length = Math.Min(dfuPacketSize - 5, (uint)dfuImage.Length - dfuOffset);
            byte[] dataPacket = new byte[5 + length];
            dataPacket[0] = (byte)DFU_OP.DFU_OP_DATA;
            put_u32(dataPacket, 1, dfuOffset);
            Array.Copy(dfuImage, dfuOffset, dataPacket, 5, length);
            dfuOffset += length;
            dfu_Send(dataPacket);
        }

        /// <summary>
        /// The state is set before the packet goes out, so an ack may come back from inside the send.
        /// </summary>
        private void dfu_Send(byte[] packet)
        {
            dfuWaitOp = (DFU_OP)packet[0];
            dfuLastPacket = packet;
            dfuTicks = 0;
            dfuResends = 0;
            norsarioDfu_SendData(packet);
        }

        private void dfu_Event(int event_code, int type, string objString)
        {
            delegate_cmd_event(event_code, type, objString);
        }

        private static void put_u32(byte[] buffer, int index, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                buffer[index + i] = (byte)(value >> (8 * i));
            }
        }
        #endregion

        #region "hex"
        /// <summary>
        /// Reads Intel HEX records :LLAAAATT...CC (00 data, 01 end, 04 extended linear address, others
        /// skipped) into one image from the lowest to the highest address, gaps 0xFF. Returns null for a
        /// line not starting with ':', a bad record or no data at all.
        /// </summary>
        private static byte[] hex_Read(string filedata)
        {
            Dictionary<uint, byte> bytes = new Dictionary<uint, byte>();
            uint upperAddress = 0, lowest = uint.MaxValue, highest = 0;
            foreach (string text in filedata.Split('\n'))
            {
                string line = text.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':' || line.Length % 2 == 0)
                {
                    return null;
                }
                byte[] record = new byte[(line.Length - 1) / 2];
                byte sum = 0;
                try
                {
                    for (int i = 0; i < record.Length; i++)
                    {
                        record[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                        sum += record[i];
                    }
                }
                catch (FormatException)
                {
                    return null;
                }
                if (record.Length < 5 || record.Length != record[0] + 5 || sum != 0)
                {
                    return null;
                }

                if (record[3] == 0x01)
                {
                    break;
                }
                if (record[3] == 0x04 && record[0] == 2)
                {
                    upperAddress = (uint)(record[4] << 24 | record[5] << 16);
                }
                else if (record[3] == 0x00)
                {
                    uint address = upperAddress + (uint)(record[1] << 8 | record[2]);
                    for (int i = 0; i < record[0]; i++)
                    {
                        bytes[address + (uint)i] = record[4 + i];
                    }
                    lowest = Math.Min(lowest, address);
                    highest = Math.Max(highest, address + record[0] - 1);
                }
            }
            if (bytes.Count == 0)
            {
                return null;
            }

            byte[] image = new byte[highest - lowest + 1];
            for (int i = 0; i < image.Length; i++)
            {
                image[i] = 0xFF;
            }
            foreach (KeyValuePair<uint, byte> imageByte in bytes)
            {
                image[imageByte.Key - lowest] = imageByte.Value;
            }
            return image;
        }
        #endregion
    }
}
