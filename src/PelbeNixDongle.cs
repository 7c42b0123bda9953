/*
 * Connects a host USB channel to a dongle and, through the dongle, to a wireless device. Outgoing
 * packets get a one-byte command code, plus a length byte for device traffic, and go to the
 * delegate_usbData_send subscriber. on_usb_data_receive sends each incoming report, by its first
 * byte, to info parsing, to one of two DFU engines or to the device handler. Two command
 * numberings exist and dongle_is_new picks one; adding 0xBF turns an old code into its new one.
 * pelbenixCMD_init must run before the receive, timer and stop paths, because it creates the
 * objects they call. timer_handler repeats unanswered info requests and ticks every sub-object.
 */
using System;
using norsarioGalvator;
using UsbLibrary;
using System.Windows.Forms;
using System.Threading;

namespace pelbenix
{
    class PelbeNixDongle
    {
        /// <summary>
        /// Reset by pelbenixCMD_init and filled by get_Info once an info reply is accepted as
        /// complete.
        /// </summary>
        public wanisharetoall.this_info_t Info;
        /// <summary>
        /// The dongle's own firmware update engine; it sends through usbDongleDfu_Tx.
        /// </summary>
        public wanidfuSpcase.norsarioDFU usbDongleDfu;
        /// <summary>
        /// A second engine for the wireless device; it sends through wirelessDeviceDfu_Tx, which
        /// uses a different command code.
        /// </summary>
        public wanidfuSpcase.norsarioDFU wirelessDeviceDfu;

        public norsarioDevice wirelessDevice;

        /// <summary>
        /// Filled with five new random bytes for every info request.
        /// </summary>
        public byte[] ag_usb_rng = new byte[5];

        #region "define"
        /// <summary>
        /// Starts at 200, so GET_USB_INFO_EVENT is 201 and SET_USB_INTO_DFU_EVNET is 202. These
        /// share the event_code argument with the codes raised by the sub-objects.
        /// </summary>
        public enum EVENTCODE
        {
            ERROR_EVENT = 200,
            GET_USB_INFO_EVENT,
            SET_USB_INTO_DFU_EVNET,
        }
        #endregion

        #region "usbdevice_readinfo"
        /// <summary>
        /// Set when a read starts and cleared as soon as any info reply arrives. While it is set,
        /// each timer_handler call sends the request again.
        /// </summary>
        bool readInfoTimer_flag;
        /// <summary>
        /// Stays true until a reply counts as complete. Until then, each reply asks for the next
        /// chunk.
        /// </summary>
        bool readInfoFlag;
        /// <summary>
        /// Chunk index put in the next request. get_Info sets it to the received index plus one.
        /// </summary>
        byte getInfoIndex;
        /// <summary>
        /// Set to 0 by an old-protocol info reply and to 1 by a 0xF3 report. start_to_requestDFU
        /// uses it to choose between a direct device request and a dongle event.
        /// </summary>
        byte wireless_dfu_type;
        /// <summary>
        /// Counts timer ticks without a reply. timer_handler uses it to fall back to the old
        /// numbering.
        /// </summary>
        int try_new_cnt;

        
        /// <summary>
        /// Only raises the flag; requests then go out each time timer_handler is called.
        /// </summary>
        private void usbDevice_readTimer_start(int timems)
        {
            readInfoTimer_flag = true;
        }

        /// <summary>
        /// Resets the chunk index and retry count and arms the retries. No request is sent here;
        /// the first one goes out on the next timer tick. dfuflag true starts with the old
        /// numbering. false starts with the new numbering and lets timer_handler fall back later.
        /// </summary>
        public void start_ReadInfo(bool dfuflag)
        {
            getInfoIndex = 0;
            try_new_cnt = 0;
            usbDevice_readTimer_start(2000);
            readInfoFlag = true;
            if (dfuflag)
            {
                dongle_is_new = false;
            }
            else
            {
                dongle_is_new = true;
            }

        }

        private void stop_ReadInfo()
        {
            readInfoTimer_flag = false;
        }

        /// <summary>
        /// Each request is preceded by a clear command, which also sleeps 10 ms. The request has 7
        /// bytes: code, chunk index, then the five random bytes.
        /// </summary>
        private void get_Info_request()
        {
            clear_usbCMD_Request();
            Console.WriteLine("get_Info_request");
            Random rngcreate = new Random();
            for (int i = 0; i < 5; i++)
            {
                // Next(0, 255) yields 0 to 254.
                ag_usb_rng[i] = (byte)rngcreate.Next(0, 255);
            }
            byte[] usbdata = new byte[7] { (byte)PELBENIXCMD.AG_USB_INFO_READ,
                                        getInfoIndex,
                                        ag_usb_rng[0],
                                        ag_usb_rng[1],
                                        ag_usb_rng[2],
                                        ag_usb_rng[3],
                                        ag_usb_rng[4],
                                       

            };
            if(dongle_is_new)
            {
                // Adding 0xBF (191) maps an old code to its new code: 2 becomes 193
                // (AG_USB_INFO_READ in PELBENIXCMD_NEW).
                usbdata[0] += 0xbf;
            }
            usb_send(usbdata);
        }

        #endregion "usbdevice_readinfo"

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
        /// <summary>
        /// Raised by both DFU engines through dfu_startEvent; the subscriber's bool is passed back
        /// to the engine.
        /// </summary>
        public delegate bool dfu_start_event(int type, uint pid);
        public event dfu_start_event delegate_Dfu_startEvent;
        #endregion

        #region "usb_Evnet"
        public delegate void cmd_event(int event_code, int type, string objString);
        public event PelbeNixDongle.cmd_event delegate_cmd_event;
        #endregion "usb_Evnet"





        #region "ctoc"

        /// <summary>
        /// Five address bytes taken from a DFU-request device reply. start_to_requestDFU adds them
        /// into its checksum byte.
        /// </summary>
        public byte[] wireless_dfu_mac = new byte[5];

        /// <summary>
        /// Old numbering. Each ACK is its command plus one, for example AG_DEVICE_COMMADS 8 and its
        /// ACK 9.
        /// </summary>
        public enum PELBENIXCMD
        {
            AG_USB_CLEAR = 1,
            AG_USB_INFO_READ = 2,
            AG_USB_INFO_READ_ACK,
            AG_USB_MODE = 4,
            AG_USB_MODE_ACK,
            AG_USB_DFUCOMMADS = 6,
            AG_USB_DFUCOMMADS_ACK,
            AG_DEVICE_COMMADS,
            AG_DEVICE_COMMADS_ACK,
            AG_DEVICEDFU_COMMADS,
            AG_DEVICEDFU_COMMADS_ACK,
        }

        /// <summary>
        /// Each member is the old value plus 0xBF: 192 to 202, with AG_DEVICEDFU_COMMADS at 201
        /// (0xC9).
        /// </summary>
        public enum PELBENIXCMD_NEW
        {
            AG_USB_CLEAR = 192,
            AG_USB_INFO_READ = 193,
            AG_USB_INFO_READ_ACK,
            AG_USB_MODE = 195,
            AG_USB_MODE_ACK,
            AG_USB_DFUCOMMADS = 197,
            AG_USB_DFUCOMMADS_ACK,
            AG_DEVICE_COMMADS,
            AG_DEVICE_COMMADS_ACK,
            AG_DEVICEDFU_COMMADS,
            AG_DEVICEDFU_COMMADS_ACK,

        }

        /// <summary>
        /// Chooses the numbering both for framing outgoing packets and for decoding incoming ones.
        /// </summary>
        public bool dongle_is_new = true;

        /// <summary>
        /// start_to_requestDFU passes these values as its type byte. The receive path uses
        /// DEVICE_DFU_START.
        /// </summary>
        public enum ag_usb_mode_t          // 新版本的AG_USB_MODE
        {
            AG_USB_MODE_NONE = 0x00,               //未定义,just to trig get ack
            AG_USB_MODE_PAIR_START = 0x01,          //pair start
            AG_USB_MODE_DEVICE_DFU_START = 0x02,          //dfu start
		    AG_USB_MODE_DEVICE_DFU_STOP = 0x03,          //dfu stop

		    AG_USB_MODE_TEST_START = 0xA0,            //test start
			AG_USB_MODE_TEST_STOP = 0xA1,             //test stop
        }

        /// <summary>
        /// Largest packet payload given to the dongle DFU engine; the wireless engine gets 26.
        /// </summary>
        private uint USBDONGLEPACKKET_MAXSIZE = 27;
        private uint WIRELESSPACKKET_MAXSIZE = 26;
        /// <summary>
        /// Holds each copied report. Its 64 bytes cap the size-1 bytes that on_usb_data_receive
        /// copies.
        /// </summary>
        byte[] usbDataRevceiveBuffer = new byte[64];
        /// <summary>
        /// Info chunks are stored at index*30. A 30-byte chunk fits up to index 7 (210..239); index
        /// 8 would need 240..269.
        /// </summary>
        byte[] usbDataRxFifo = new byte[256];

        /// <summary>
        /// Resets Info, then creates the two DFU engines and the wireless device handler. All three
        /// report through usb_Event, the engines start through dfu_startEvent, and each sends
        /// through its own framing method.
        /// </summary>
        public void pelbenixCMD_init()
        {
            Info.mac = "";
            Info.md5actvie = false;
            Info.dfumode = false;
            Info.name = "";
            Info.sn = "";
            Info.pid = 0;
            Info.version = "";
            
            

            usbDongleDfu = new wanidfuSpcase.norsarioDFU();
            usbDongleDfu.delegate_cmd_event += this.usb_Event;
            usbDongleDfu.delegateDfuStart_Event += this.dfu_startEvent;
            usbDongleDfu.norsarioDfu_SendData += this.usbDongleDfu_Tx;

            wirelessDeviceDfu = new wanidfuSpcase.norsarioDFU();
            wirelessDeviceDfu.delegate_cmd_event += this.usb_Event;
            wirelessDeviceDfu.delegateDfuStart_Event += this.dfu_startEvent;
            wirelessDeviceDfu.norsarioDfu_SendData += this.wirelessDeviceDfu_Tx;

            wirelessDevice = new norsarioDevice();
            wirelessDevice.Device_Init((int)wanisharetoall.DEVICE_TYPE.WIRELESS_DEVICE);
            wirelessDevice.delegate_cmd_event += this.usb_Event;
            wirelessDevice.delegateDevice_SendData+= this.usbDevice_Tx;
        }

        /// <summary>
        /// Each DFU stop also sends a clear command, so one stop() sends two clears.
        /// </summary>
        public void stop()
        {
            stop_ReadInfo();
            stop_usbDongleDfu();
            stop_wirelessDeviceDfu();
        }

        /// <summary>
        /// With type 1, builds a 5-byte device command: 0xC9, type, two random bytes, then a
        /// checksum. usbDevice_Tx then adds the device header and a length byte of 5. With any
        /// other type, the request becomes a SET_USB_INTO_DFU_EVNET event for the host.
        /// </summary>
        public void start_to_requestDFU(byte type)
        {
            if(wireless_dfu_type == 1)
            {
                byte[] txBuffer = new byte[5] { (byte)PELBENIXCMD_NEW.AG_DEVICEDFU_COMMADS, type, 0x00, 0x00, 0x00 };
                Random rngcreate = new Random();
                
                txBuffer[2] = (byte)rngcreate.Next(0, 255);
                txBuffer[3] = (byte)rngcreate.Next(0, 255);

                // Byte 4 is still 0 here, so the sum starts from byte 2. The checksum is bytes 2
                // and 3 plus the five address bytes, mod 256. Example: 0x10, 0x20 and address 01
                // 02 03 04 05 give 0x3F.
                txBuffer[4] = (byte)((txBuffer[2] + txBuffer[4]));
                txBuffer[4] = (byte)((txBuffer[3] + txBuffer[4]));
                txBuffer[4] = (byte)((wireless_dfu_mac[0]  + txBuffer[4]));
                txBuffer[4] = (byte)((wireless_dfu_mac[1]  + txBuffer[4]));
                txBuffer[4] = (byte)((wireless_dfu_mac[2]  + txBuffer[4]));
                txBuffer[4] = (byte)((wireless_dfu_mac[3]  + txBuffer[4]));
                txBuffer[4] = (byte)((wireless_dfu_mac[4]  + txBuffer[4]));

                usbDevice_Tx(txBuffer); 
            }
            else
            {
                usb_Event((int)PelbeNixDongle.EVENTCODE.SET_USB_INTO_DFU_EVNET, (int)wanisharetoall.DEVICE_TYPE.USB_DONGLE, "0");
            }
        }

        /// <summary>
        /// 收到USB数据回调
        /// </summary>
        /// <param name="usbData"></param>
        public void on_usb_data_receive(byte[] usbData, int size)
        {
            // Only size-1 bytes are kept. Each DFU payload is the size-2 bytes after the code
            // byte. For example, size 64 gives a 62-byte payload.
            Array.Copy(usbData, usbDataRevceiveBuffer, size - 1);
            if (dongle_is_new == false)
            {
                // Old replies carry bit 7 as get_Info's last-chunk flag, so it is masked off
                // before matching. Example: 0x83 matches AG_USB_INFO_READ_ACK (3).
                switch ((byte)(usbDataRevceiveBuffer[0] & 0x7f))
                {
                    // Echoes of the device command codes are ignored.
                    case (byte)PELBENIXCMD.AG_DEVICE_COMMADS:
                    case (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS:
                        break;
                    case (byte)PELBENIXCMD.AG_USB_INFO_READ_ACK:
                        get_Info();
                        // Makes start_to_requestDFU take the event path for an old dongle.
                        wireless_dfu_type = 0;
                        break;
                    case (byte)PELBENIXCMD.AG_USB_DFUCOMMADS_ACK:
                        {
                            byte[] dfudata = new byte[size - 2];
                            Array.Copy(usbDataRevceiveBuffer, 1, dfudata, 0, size - 2);
                            usbDongleDfu.rx_Process(dfudata);
                        }
                        break;
                    case (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS_ACK:
                        {
                            byte[] wirelessdfudata = new byte[size - 2];
                            Array.Copy(usbDataRevceiveBuffer, 1, wirelessdfudata, 0, size - 2);
                            wirelessDeviceDfu.rx_Process(wirelessdfudata);
                        }
                        break;
                    case (byte)PELBENIXCMD.AG_DEVICE_COMMADS_ACK:
                        {
                            // The payload starts at byte 2 of size-1 copied bytes, so its length
                            // byte must be at most size-3. For example, size 10 allows at most 7.
                            if (usbDataRevceiveBuffer[1] > (size - 3))
                                break;
                            byte[] deviceData = new byte[usbDataRevceiveBuffer[1]];
                            Array.Copy(usbDataRevceiveBuffer, 2, deviceData, 0, usbDataRevceiveBuffer[1]);
                            wirelessDevice.rx_Process(deviceData);
                        }
                        break;
                }
            }
            else
            {
                // New codes are compared as full bytes, with no mask.
                switch (usbDataRevceiveBuffer[0])
                {

                    // New replies carry no chunk flag; get_Info accepts the first one as complete.
                    case (byte)PELBENIXCMD_NEW.AG_USB_INFO_READ_ACK:
                        {
                            get_Info();
                        }
                        break;
                    case (byte)PELBENIXCMD_NEW.AG_USB_DFUCOMMADS_ACK:
                        {
                            byte[] dfudata = new byte[size - 2];
                            Array.Copy(usbDataRevceiveBuffer, 1, dfudata, 0, size - 2);
                            usbDongleDfu.rx_Process(dfudata);
                        }
                        break;

                    case (byte)PELBENIXCMD_NEW.AG_DEVICEDFU_COMMADS_ACK:
                        {
                            byte[] wirelessdfudata = new byte[size - 2];
                            Array.Copy(usbDataRevceiveBuffer, 1, wirelessdfudata, 0, size - 2);
                            wirelessDeviceDfu.rx_Process(wirelessdfudata);
                        }
                        break;
                    case (byte)PELBENIXCMD_NEW.AG_DEVICE_COMMADS_ACK:
                        {
                            // A device reply whose byte 3 is 0xC9 carries a DFU request. Bytes
                            // 5..9 are the target address, and byte 4 selects the direct wireless
                            // request (1) or the dongle DFU event (2).
                            if ((byte)PELBENIXCMD_NEW.AG_DEVICEDFU_COMMADS == usbDataRevceiveBuffer[3])
                            {
                                // The address is stored before branching so that
                                // start_to_requestDFU's checksum can use it.
                                Array.Copy(usbDataRevceiveBuffer, 5, wireless_dfu_mac, 0, 5);
                                if (1 == usbDataRevceiveBuffer[4])
                                {
                                    start_to_requestDFU((byte)ag_usb_mode_t.AG_USB_MODE_DEVICE_DFU_START);
                                }
                                else if (2 == usbDataRevceiveBuffer[4])
                                {
                                    usb_Event((int)PelbeNixDongle.EVENTCODE.SET_USB_INTO_DFU_EVNET, (int)wanisharetoall.DEVICE_TYPE.USB_DONGLE, "0");
                                }
                            }

                            // The DFU check above does not break. The same report still reaches
                            // the device handler when its length fits.
                            if (usbDataRevceiveBuffer[1] > (size - 3))
                                break;

                            byte[] deviceData = new byte[usbDataRevceiveBuffer[1]];
                            Array.Copy(usbDataRevceiveBuffer, 2, deviceData, 0, usbDataRevceiveBuffer[1]);
                            wirelessDevice.rx_Process(deviceData);
                        }
                        break;
                    // Makes later start_to_requestDFU calls send the request to the wireless
                    // device itself.
                    case 0xF3:
                        {

                            wireless_dfu_type = 1;

                        }
                        break;
                    case (byte)PELBENIXCMD_NEW.AG_DEVICEDFU_COMMADS:
                    case (byte)PELBENIXCMD_NEW.AG_DEVICE_COMMADS:
                        break;
                }
            }
            // Runs after every report, including ignored ones, so the device handler can send on
            // each incoming packet.
            wirelessDevice.tx_Process();
        }

        /// <summary>
        /// 发送usb数据
        /// </summary>
        /// <param name="cmd_data"></param>
        public bool usb_send(byte[] cmd_data)
        {
            // Throws NullReferenceException when no handler is subscribed. With several handlers,
            // the last handler's result is returned.
            return delegate_usbData_send(cmd_data);
        }

        /// <summary>
        /// 清空设备之前的指令
        /// </summary>
        public bool clear_usbCMD_Request()
        {
            // A 4-byte clear: code 1 (192 in the new numbering), then 1, 2, 0.
            byte[] txBuffer = { (byte)PELBENIXCMD.AG_USB_CLEAR, 0x01, 0x02, 0x00 };
            if(dongle_is_new)
            {
                txBuffer[0] += 0xBF;
            }
            bool usbtxret = usb_send(txBuffer);
            // Blocks the calling thread for 10 ms after every clear, including the clear before
            // each info request.
            Thread.Sleep(10);
            return (usbtxret);
        }

        public void timer_handler()
        {
            if (readInfoTimer_flag)
            {
                get_Info_request();

                try_new_cnt++;
                // Trace: tick 1 sends a new-numbered request and the count becomes 1. Tick 2 sends
                // another, the count becomes 2 and the numbering switches to old. Tick 3 onward
                // sends old codes.
                if(try_new_cnt > 1)
                {
                    dongle_is_new = false;
                }
            }
            // The sub-objects are ticked on every call, whether or not an info read is running.
            wirelessDevice.timer_handler();
            usbDongleDfu.timer_handler();
            wirelessDeviceDfu.timer_handler();
        }

        public void get_device_notify_request()
        {
            // Unlike the other commands, the new code 0xF2 replaces the first byte outright
            // instead of being offset by 0xBF.
            byte[] txBuffer = { 0x46, 0x81 };
            if (dongle_is_new)
            {
                txBuffer[0] = 0xf2;
            }
            usb_send(txBuffer);
        }

        /// <summary>
        /// Any reply stops the timer retries. Its 30 data bytes go into the info buffer at its
        /// chunk index. Only a reply accepted as complete is parsed into Info; otherwise the next
        /// chunk is requested at once.
        /// </summary>
        private void get_Info()
        {
            bool succeed_flag = false;

            stop_ReadInfo();
            getInfoIndex = (byte)(usbDataRevceiveBuffer[1] + 1);
            // Byte 1 is the chunk index. For example, index 2 writes bytes 60..89 of
            // usbDataRxFifo.
            Array.Copy(usbDataRevceiveBuffer, 2, usbDataRxFifo, usbDataRevceiveBuffer[1] * 30, 30);

            Console.WriteLine("usbdata:{0}", wanisharetoall.ToHexString(usbDataRevceiveBuffer));
            if (dongle_is_new)
            {
                succeed_flag = true;
            }
            else
            {
                // In the old numbering, bit 7 of the code marks the last chunk.
                if ((usbDataRevceiveBuffer[0] & 0x80) == 0x80)
                {
                    succeed_flag = true;
                }
            }

            // Once a read has completed, later replies are stored but neither parsed nor answered.
            if (succeed_flag && readInfoFlag)
            {
                readInfoFlag = false;
                getInfoIndex = 0;
                // Little-endian: bytes 34 12 00 00 give 0x1234. The layout is pid 0..3, version
                // 4..7, flag bits in 8, address 9..13, battery 14 and device pid 16..19. Byte 15
                // is skipped.
                Info.pid = (uint)usbDataRxFifo[0] | ((uint)usbDataRxFifo[1] << 8)
                                                                            | ((uint)usbDataRxFifo[2] << 16)
                                                                            | ((uint)usbDataRxFifo[3] << 24);

                Info.usbVersion = (uint)usbDataRxFifo[4] | ((uint)usbDataRxFifo[5] << 8) |
                    ((uint)usbDataRxFifo[6] << 16) | ((uint)usbDataRxFifo[7] << 24);
                Info.version = wanisharetoall.get_versionString(Info.usbVersion);
                Info.md5actvie = (usbDataRxFifo[8] & 0x01) != 0x00;
                Info.dfumode = (usbDataRxFifo[8] & 0x02) != 0x00;
                byte[] macBuffer = new byte[5];
                Array.Copy(usbDataRxFifo, 9, macBuffer, 0, 5);

                Info.mac = wanisharetoall.ToHexString(macBuffer);
                Info.batteryValue = usbDataRxFifo[14];
                int index = 15 + 1;
                Info.device_pid = (uint)usbDataRxFifo[index+0] | ((uint)usbDataRxFifo[index+1] << 8)
                                                                            | ((uint)usbDataRxFifo[index+2] << 16)
                                                                            | ((uint)usbDataRxFifo[index+3] << 24);
                // An all-ones value is read as no device.
                if (Info.device_pid == 0xFFFFFFFF)
                {
                    Info.device_pid = 0x00;
                }
                // Clears the low four bits, so 0x12345678 becomes 0x12345670.
                Info.device_pid &= 0xFFFFFFF0;

                // Raised only after every Info field has been filled.
                usb_Event((int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT, (int)wanisharetoall.DEVICE_TYPE.USB_DONGLE, "0");

                Console.WriteLine("usb_name:{0}", Info.name);

                
            }

            //假如收到数据不完整，需要发送获取包
            if (readInfoFlag)
            {
                // For new dongles the first reply completes the read, so only old chunks without
                // the last-chunk flag reach this request.
                get_Info_request();
            }
        }

        #endregion "ctoc"
        #region "dfu"
        /// <summary>
        /// The clear is sent (and slept) before the engine starts. Info.pid comes from the last
        /// completed info read and is 0 after init.
        /// </summary>
        public bool start_usbDongleUpdate(string filename, string filedata)
        {
            clear_usbCMD_Request();
            return usbDongleDfu.dfu_Start(Info.pid, filename, filedata, USBDONGLEPACKKET_MAXSIZE, (int)wanisharetoall.DEVICE_TYPE.USB_DONGLE);
        }

        public void stop_usbDongleDfu()
        {
            usbDongleDfu.dfu_Stop();
            clear_usbCMD_Request();
        }

        /// <summary>
        /// Adds code 6 (197 in the new numbering) in front of the engine's bytes. If the send
        /// fails, it raises ERROR_EVENT (200) for the dongle and returns false to the engine.
        /// </summary>
        private bool usbDongleDfu_Tx(byte[] txData)
        {
            byte[] txBuffer = new byte[txData.Length + 1];
            txBuffer[0] = (byte)PELBENIXCMD.AG_USB_DFUCOMMADS;
            if(dongle_is_new)
            {
                txBuffer[0] += 0xBF;
            }
            Array.Copy(txData, 0,
                           txBuffer, 1, txData.Length);

            if (!usb_send(txBuffer))
            {
                usb_Event((int)EVENTCODE.ERROR_EVENT, (int)wanisharetoall.DEVICE_TYPE.USB_DONGLE, "0");
                return false;
            }

            return true;
        }
        #endregion
        #region "Device"
        /// <summary>
        /// The caller supplies the pid and target address; Info is not used here.
        /// </summary>
        public bool start_wirelessDeviceUpdate(uint pid, string filename, string filedata, byte[] dfu_address)
        {
            clear_usbCMD_Request();
            return wirelessDeviceDfu.wirelessdfu_Start(pid, filename, filedata, WIRELESSPACKKET_MAXSIZE, (int)wanisharetoall.DEVICE_TYPE.WIRELESS_DEVICE, dfu_address);
        }

        public void stop_wirelessDeviceDfu()
        {
            wirelessDeviceDfu.dfu_Stop();
            clear_usbCMD_Request();
        }

        /// <summary>
        /// Uses code 10, or 201 in the new numbering, so the dongle can tell wireless DFU traffic
        /// from its own.
        /// </summary>
        private bool wirelessDeviceDfu_Tx(byte[] txData )
        {
            byte[] txBuffer = new byte[txData.Length + 1];
            txBuffer[0] = (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS;
            if (dongle_is_new)
            {
                txBuffer[0] += 0xBF;
            }
            Array.Copy(txData, 0, txBuffer, 1, txData.Length);
            if (!usb_send(txBuffer))
            {
                usb_Event((int)EVENTCODE.ERROR_EVENT, (int)wanisharetoall.DEVICE_TYPE.WIRELESS_DEVICE, "0");

                return false;
            }
            return true;
        }

        #endregion

        #region "usbDevice_Tx"
        /// <summary>
        /// Frame layout: code 8 (or 199), a length byte, then the payload. The length is cast to a
        /// byte, so payloads must stay under 256 bytes.
        /// </summary>
        private bool usbDevice_Tx(byte[] txData)
        {
            byte[] txBuffer = new byte[txData.Length + 2];
            txBuffer[0] = (byte)PELBENIXCMD.AG_DEVICE_COMMADS;
            if (dongle_is_new)
            {
                txBuffer[0] += 0xBF;
            }
            txBuffer[1] = (byte)txData.Length;
            Array.Copy(txData, 0, txBuffer, 2, txData.Length);
            return usb_send(txBuffer);
        }
        #endregion

        #region "usb_event"
        /// <summary>
        /// Forwards every event, then re-sends the clear command for DFU_SUCCEED_EVENT. Throws if no
        /// handler is subscribed.
        /// </summary>
        private void usb_Event(int event_code, int type, string objString)
        {            
            delegate_cmd_event(event_code, type, objString);
            if (event_code == (int)wanidfuSpcase.norsarioDFU.EVENTCODE.DFU_SUCCEED_EVENT)
            {
                clear_usbCMD_Request();
            }
        }
        #endregion
        #region "dfu_start_event"
        /// <summary>
        /// The subscriber's result is returned to whichever DFU engine asked. Like usb_Event, it
        /// needs a subscriber.
        /// </summary>
        private bool dfu_startEvent(int type, uint pid)
        {
            return delegate_Dfu_startEvent(type, pid);
        }
        #endregion
    }
}
