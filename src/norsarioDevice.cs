using System;
using System.Collections.Generic;

namespace norsarioGalvator
{
    /// <summary>
    /// Device command engine: queues commands [command, data...] for the device behind the link and
    /// takes its replies [status, command, data...]. After Device_Init it probes for the device until
    /// the device answers.
    /// </summary>
    class norsarioDevice
    {
        #region "define"
        public enum EVENTCODE
        {
            FIND_DEVICE_EVENT = 300,
        }

        const byte DEVICE_CMD_FIND = 0x01;
        #endregion

        #region "device_Evnet"
        public delegate void cmd_event(int event_code, int type, string objString);
        public event cmd_event delegate_cmd_event;

        public delegate bool deviceData_send_t(byte[] txData);
        public event deviceData_send_t delegateDevice_SendData;
        public event deviceData_send_t delegateDevice_DriverSendData;
        #endregion

        #region "device"
        int deviceType;
        bool findDevice_flag;
        Queue<byte[]> txQueue = new Queue<byte[]>();

        /// <summary>
        /// Keeps the type, empties the send queue and starts finding the device behind the link.
        /// </summary>
        public void Device_Init(int type)
        {
            deviceType = type;
            txQueue.Clear();
            findDevice_flag = true;
        }

        public void stop_FindDevices()
        {
            findDevice_flag = false;
            txQueue.Clear();
        }

        /// <summary>
        /// A reply to the probe raises FIND_DEVICE_EVENT and ends finding; other replies are left alone.
        /// </summary>
        public void rx_Process(byte[] rxData)
        {
            if (rxData.Length > 1 && rxData[1] == DEVICE_CMD_FIND)
            {
                findDevice_flag = false;
                delegate_cmd_event((int)EVENTCODE.FIND_DEVICE_EVENT, deviceType, "0");
            }
        }

        /// <summary>
        /// Sends the next queued command.
        /// </summary>
        public void tx_Process()
        {
            if (txQueue.Count > 0)
            {
                delegateDevice_SendData(txQueue.Dequeue());
            }
        }

        /// <summary>
        /// Meant to be called periodically. While finding, queues the probe when nothing is queued.
        /// </summary>
        public void timer_handler()
        {
            if (findDevice_flag && txQueue.Count == 0)
            {
                txQueue.Enqueue(new byte[] { DEVICE_CMD_FIND });
            }
            tx_Process();
        }
        #endregion
    }
}
