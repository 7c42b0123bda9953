/*
 * Performs the same host-side bridging for a device attached directly by USB. It uses a single
 * numbering with bit 7 set, one DFU engine, a device handler and no protocol fallback. Outgoing
 * traffic is framed by a command byte and handed to delegate_usbData_send. on_usb_data_receive
 * routes replies to info parsing, the DFU engine or the device handler. A completed info read
 * fills Info and picks the DFU packet size from the firmware version. pelbenixCMD_init must run
 * before the receive, timer and stop paths.
 */
using System;
using System.Text;
using norsarioGalvator;
using UsbLibrary;
using System.Windows.Forms;

namespace pelbenix
{
    class pelbenixDevice
    {
        public wanisharetoall.this_info_t Info;
        public wanidfuSpcase.norsarioDFU usbDeviceDfu;

        /// <summary>
        /// Five new random bytes are put into every info request.
        /// </summary>
        public byte[] ag_usb_rng = new byte[5];
        public norsarioDevice usbDevice;

        #region "define"
        /// <summary>
        /// Starts at 100, so GET_USB_INFO_EVENT is 101, apart from the dongle's 201.
        /// </summary>
        public enum EVENTCODE
        {
            ERROR_EVENT = 100,
            GET_USB_INFO_EVENT,
        }
        #endregion

        #region "usbdevice_readinfo"
        /// <summary>
        /// While set, timer_handler sends the info request again; any info reply clears it.
        /// </summary>
        bool readInfoTimer_flag;
        bool readInfoFlag;
        byte getInfoIndex;

        private void usbDevice_readTimer_start(int timems)
        {
            readInfoTimer_flag = true;
        }

        /// <summary>
        /// No request is sent here; the first one goes out on the next timer tick. Unlike the
        /// dongle, no clear command precedes the requests.
        /// </summary>
        public void start_ReadInfo()
        {
            getInfoIndex = 0;
            usbDevice_readTimer_start(2000);
            readInfoFlag = true;
        }

        private void stop_ReadInfo()
        {
            readInfoTimer_flag = false;
        }

        private void get_Info_request()
        {
            Random rngcreate = new Random();
            for (int i = 0; i < 5; i++)
            {
                // Next(0, 255) yields 0 to 254.
                ag_usb_rng[i] = (byte)rngcreate.Next(0, 255);
            }
            // 7 bytes: 0xC1, chunk index, then the five random bytes.
            byte[] usbdata = new byte[7] { (byte)PELBENIXCMD.AG_USB_INFO_READ,
                                        getInfoIndex,
                                        ag_usb_rng[0],
                                        ag_usb_rng[1],
                                        ag_usb_rng[2],
                                        ag_usb_rng[3],
                                        ag_usb_rng[4]
            };
            usb_send(usbdata);
        }

        #endregion "usbdevice_readinfo"

        #region "usb_Evnet"
        public delegate void cmd_event(int event_code, int type, string objString);
        public event pelbenixDevice.cmd_event delegate_cmd_event;

        /// <summary>
        /// Unlike the dongle version, a DFU success is forwarded without sending a clear command.
        /// Throws when no handler is subscribed.
        /// </summary>
        private void usb_Event(int event_code, int type, string objString)
        {
            delegate_cmd_event(event_code, type, objString);
        }
        #endregion "usb_Evnet"

        #region "usbData_send_t"
        /// <summary>
        /// USB发送数据事件类型
        /// </summary>
        /// <param name="txData"></param>
        /// <return></return>
        public delegate bool usbData_send_t(byte[] txData);
        /// <summary>
        /// USB发送数据事件
        /// </summary>
        public event usbData_send_t delegate_usbData_send;

        #endregion "usbData_send_t"

        #region "dfu_start_event"
        public delegate bool dfu_start_event(int type, uint pid);
        public event dfu_start_event delegate_Dfu_startEvent;

        private bool dfu_startEvent(int type, uint pid)
        {
            return delegate_Dfu_startEvent(type, pid);
        }
        #endregion

        #region "usbDevice_Tx"

        /// <summary>
        /// Frame layout: 0xC7, the payload length as one byte, then the payload.
        /// </summary>
        private bool usbDevice_Tx( byte[] txData )
        {
            byte[] txBuffer = new byte[txData.Length + 2];
            
            txBuffer[0] = (byte)PELBENIXCMD.AG_DEVICE_COMMADS;
            txBuffer[1] = (byte)txData.Length;
            Array.Copy(txData, 0, txBuffer, 2, txData.Length);
            return usb_send(txBuffer);
        }

        /// <summary>
        /// Sends the bytes as a new array with no header, for the device handler's driver-level
        /// traffic.
        /// </summary>
        private bool usbDevice_Driver_Tx(byte[] txData)
        {
            byte[] txBuffer = new byte[txData.Length];
            Array.Copy(txData, 0, txBuffer, 0, txData.Length);
            return usb_send(txBuffer);
        }
        #endregion

        #region "ctoc"
        /// <summary>
        /// Each ACK is its command plus one, and all codes have bit 7 set: 0xC0..0xC8, plus debug
        /// 0xF0/0xF1.
        /// </summary>
        public enum PELBENIXCMD
        {
            AG_USB_CLEAR = 0xC0,
            AG_USB_INFO_READ = 0xC1,
            AG_USB_INFO_READ_ACK,
            AG_USB_MODE = 0xC3,
            AG_USB_MODE_ACK,
            AG_USB_DFUCOMMADS = 0xC5,
            AG_USB_DFUCOMMADS_ACK,
            AG_DEVICE_COMMADS,
            AG_DEVICE_COMMADS_ACK,
            AG_USB_DEBUG = 0xF0,
            AG_USB_DEBUG_ACK,
        }

        public enum ag_usb_mode_t          // 新版本的AG_USB_MODE
        {
            AG_USB_MODE_NONE = 0x00,               //未定义,just to trig get ack
            AG_USB_MODE_DFU_START = 0x01,          //dfu start
        }

        /// <summary>
        /// Stays 27 until an info read finds a version above 1004000, which raises it to 59.
        /// </summary>
        private uint PACKKET_MAXSIZE = 27;
        byte[] usbDataRevceiveBuffer = new byte[64];
        /// <summary>
        /// Chunk n is stored at n*30.
        /// </summary>
        byte[] usbDataRxFifo = new byte[256];

        /// <summary>
        /// Marks Info as a USB device, then wires the DFU engine and the device handler to
        /// usb_Event. The device handler gets both a framed send path and a raw one.
        /// </summary>
        public void pelbenixCMD_init()
        {
            Info.deviceType = (int)wanisharetoall.DEVICE_TYPE.USB_DEVICE;
            Info.mac = "";
            Info.md5actvie = false;
            Info.dfumode = false;
            Info.name = "";
            Info.sn = "";
            Info.pid = 0;
            Info.version = "";

            usbDeviceDfu = new wanidfuSpcase.norsarioDFU();
            usbDeviceDfu.delegate_cmd_event += this.usb_Event;
            usbDeviceDfu.norsarioDfu_SendData += this.usbDeviceDFU_Tx;
            usbDeviceDfu.delegateDfuStart_Event += this.dfu_startEvent;

            usbDevice = new norsarioDevice();
            usbDevice.Device_Init((int)wanisharetoall.DEVICE_TYPE.USB_DEVICE);
            usbDevice.delegate_cmd_event += this.usb_Event;
            usbDevice.delegateDevice_SendData += this.usbDevice_Tx;
            usbDevice.delegateDevice_DriverSendData += this.usbDevice_Driver_Tx;
        }

        /// <summary>
        /// Also ends the device handler's device search.
        /// </summary>
        public void stop()
        {
            stop_ReadInfo();
            stop_usbDeviceDfu();
            usbDevice.stop_FindDevices();
        }

        /// <summary>
        /// 收到USB数据回调
        /// </summary>
        /// <param name="usbData"></param>
        public void on_usb_data_receive(byte[] usbData, int size)
        {
            // Keeps size-1 bytes of the report; DFU payloads are the size-2 bytes after the code.
            Array.Copy(usbData, usbDataRevceiveBuffer, size-1);
            // The full byte is compared, because the wired device's codes have bit 7 set. In info
            // replies get_Info reads that bit as the "last chunk" flag.
            switch (usbDataRevceiveBuffer[0])
            {
                case (byte)PELBENIXCMD.AG_USB_INFO_READ_ACK:
                    get_Info();
                    break;
                case (byte)PELBENIXCMD.AG_USB_DFUCOMMADS_ACK:
                    {
                        byte[] dfudata = new byte[size -2];
                        Array.Copy(usbDataRevceiveBuffer, 1, dfudata, 0, size - 2);
                        usbDeviceDfu.rx_Process(dfudata);
                    }
                    break;
                case (byte)PELBENIXCMD.AG_DEVICE_COMMADS_ACK:
                    {
                        // Replies with a zero length byte are not forwarded.
                        if(usbDataRevceiveBuffer[1]>0)
                        {
                            byte[] deviceData = new byte[usbDataRevceiveBuffer[1]];
                            Array.Copy(usbDataRevceiveBuffer, 2, deviceData, 0, deviceData.Length);
                            usbDevice.rx_Process(deviceData);
                        }                        
                    }
                    break;
            }
            // Runs after every report so the device handler can send.
            usbDevice.tx_Process();
        }

        /// <summary>
        /// 发送usb数据
        /// </summary>
        /// <param name="cmd_data"></param>
        public bool usb_send(byte[] cmd_data)
        {
            return delegate_usbData_send(cmd_data);
        }

        /// <summary>
        /// 清空设备之前的指令
        /// </summary>
        public bool clear_usbCMD_Request()
        {
            // The clear is 0xC0, 1, 2, 0. Unlike the dongle, it does not sleep.
            byte[] txBuffer = { (byte)PELBENIXCMD.AG_USB_CLEAR, 0x01, 0x02, 0x00 };
            return (usb_send(txBuffer));
        }

        private void get_Info()
        {
            // Any info reply stops the timer retries before the chunk is stored.
            stop_ReadInfo();
            getInfoIndex = (byte)(usbDataRevceiveBuffer[1] + 1);
            Array.Copy(usbDataRevceiveBuffer, 2, usbDataRxFifo, usbDataRevceiveBuffer[1] * 30, 30);
            Console.WriteLine("usbdata:{0}", wanisharetoall.ToHexString(usbDataRevceiveBuffer));

            // Only 0xC2 reaches here, and 0xC2 has bit 7 set, so the first reply completes the
            // read.
            if ((usbDataRevceiveBuffer[0] & 0x80) == 0x80)
            {
                readInfoFlag = false;
                getInfoIndex = 0;

                Info.pid = (uint)usbDataRxFifo[0] | ((uint)usbDataRxFifo[1] << 8)
                                                                            | ((uint)usbDataRxFifo[2] << 16)
                                                                            | ((uint)usbDataRxFifo[3] << 24);

                uint version = (uint)usbDataRxFifo[4] | ((uint)usbDataRxFifo[5] << 8) |
                    ((uint)usbDataRxFifo[6] << 16) | ((uint)usbDataRxFifo[7] << 24);

                // Example: version 1004000 keeps 27 and 1004001 gives 59. The value applies to the
                // next start_usbDeviceUpdate.
                if (version <= 1004000)
                {
                    PACKKET_MAXSIZE = 27;
                }
                else
                {
                    PACKKET_MAXSIZE = 59;
                }
                Info.version = wanisharetoall.get_versionString(version);
                Info.md5actvie = (usbDataRxFifo[8] & 0x01) != 0x00;
                Info.dfumode = (usbDataRxFifo[8] & 0x02) != 0x00;
                byte[] macBuffer = new byte[5];
                Array.Copy(usbDataRxFifo, 9, macBuffer, 0, 5);

                Info.mac = wanisharetoall.ToHexString(macBuffer);
                Info.batteryValue = usbDataRxFifo[14];
                int index = 15;
                // Byte 15 is a name length and the UTF-8 name follows from byte 16. For example,
                // length 5 takes bytes 16..20.
                byte[] nameBuffer = new byte[usbDataRxFifo[index]];
                Array.Copy(usbDataRxFifo, index + 1, nameBuffer, 0, usbDataRxFifo[index]);
                Info.name = UTF8Encoding.UTF8.GetString(nameBuffer);
                Console.WriteLine("usb_name:{0}", Info.name);

                // Raised before hostIndex is set below, so handlers see the previous hostIndex.
                usb_Event((int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT, (int)wanisharetoall.DEVICE_TYPE.USB_DEVICE, "0");

                // Reads fifo byte 52 (15+20+17), which lies in the second 30-byte chunk.
                Info.hostIndex = usbDataRxFifo[index + 20 + 17];

            }

            //假如收到数据不完整，需要发送获取包
            if (readInfoFlag)
            {
                get_Info_request();
            }
        }

        /// <summary>
        /// Repeats the info request until a reply comes, then ticks the device handler and the DFU
        /// engine on every call.
        /// </summary>
        public void timer_handler()
        {
            if (readInfoTimer_flag)
            {
                get_Info_request();                
            }
            usbDevice.timer_handler();
            usbDeviceDfu.timer_handler();
        }

        #endregion "ctoc"

        #region "dfu"
        /// <summary>
        /// Uses Info.pid and the packet size set by the last info read. No clear is sent first.
        /// </summary>
        public bool start_usbDeviceUpdate(string filename, string filedata)
        {
            return usbDeviceDfu.dfu_Start(Info.pid, filename, filedata, PACKKET_MAXSIZE,(int)wanisharetoall.DEVICE_TYPE.USB_DEVICE );
        }

        /// <summary>
        /// Unlike the dongle version, no clear command follows the stop.
        /// </summary>
        public void stop_usbDeviceDfu()
        {
            usbDeviceDfu.dfu_Stop();
        }

        /// <summary>
        /// Adds 0xC5 in front of the engine's bytes and returns the send result without raising an
        /// error event.
        /// </summary>
        private bool usbDeviceDFU_Tx(byte[] txData)
        {
            byte[] txBuffer = new byte[txData.Length + 1];
            txBuffer[0] = (byte)PELBENIXCMD.AG_USB_DFUCOMMADS;
            Array.Copy(txData, 0,
                           txBuffer, 1, txData.Length);
            return (usb_send(txBuffer));
        }

        #endregion
    }
}
