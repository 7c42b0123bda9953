/*
 * Stands in for the form around a protocol object. The factories hook the object's send, event and
 * DFU-confirm delegates to this Link and route fed reports to on_usb_data_receive. Each sent frame
 * is recorded and passed to the Device function, and any answer is queued, not fed at once, so the
 * protocol code returns from its send before it sees the reply. Tests then use Feed for hand-made
 * reports or Pump for queued answers, and check Sent, Events and Codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pelbenix;

namespace norsarioGalvator.Tests
{
    /// <summary>
    /// Joins a protocol class as the form does: records the frames it sends and the events it raises,
    /// and feeds it 64-byte reports. Device, when set, answers each frame as a fake device would.
    /// </summary>
    class Link
    {
        public List<byte[]> Sent = new List<byte[]>();
        public List<Tuple<int, int, string>> Events = new List<Tuple<int, int, string>>();
        /// <summary>
        /// Returned by the DFU start callback; false refuses every update.
        /// </summary>
        public bool Confirm = true;
        public Func<byte[], byte[]> Device = frame => null;
        /// <summary>
        /// Set by WiredDevice or Dongle; calling Feed before either one throws, because the
        /// delegate is null.
        /// </summary>
        public Action<byte[]> Receive;
        Queue<byte[]> replies = new Queue<byte[]>();

        public static pelbenixDevice WiredDevice(Link link)
        {
            pelbenixDevice device = new pelbenixDevice();
            device.pelbenixCMD_init();
            device.delegate_usbData_send += link.Send;
            device.delegate_cmd_event += link.Event;
            // Ignores the type and pid and returns Confirm, read again on each call.
            device.delegate_Dfu_startEvent += (type, pid) => link.Confirm;
            link.Receive = report => device.on_usb_data_receive(report, report.Length);
            return device;
        }

        public static PelbeNixDongle Dongle(Link link)
        {
            PelbeNixDongle dongle = new PelbeNixDongle();
            dongle.pelbenixCMD_init();
            dongle.delegate_usbData_send += link.Send;
            dongle.delegate_cmd_event += link.Event;
            dongle.delegate_Dfu_startEvent += (type, pid) => link.Confirm;
            link.Receive = report => dongle.on_usb_data_receive(report, report.Length);
            return dongle;
        }

        bool Send(byte[] frame)
        {
            Sent.Add(frame);
            byte[] reply = Device(frame);
            if (reply != null)
            {
                replies.Enqueue(reply);
            }
            // Every send reports success to the protocol code.
            return true;
        }

        void Event(int event_code, int type, string objString)
        {
            Events.Add(Tuple.Create(event_code, type, objString));
        }

        /// <summary>
        /// Builds a new list on each read, so it includes every event raised up to that moment.
        /// </summary>
        public List<int> Codes { get { return Events.Select(e => e.Item1).ToList(); } }

        public void Feed(params byte[] bytes)
        {
            // Bytes after the given ones stay zero; more than 64 given bytes make CopyTo throw.
            byte[] report = new byte[64];
            bytes.CopyTo(report, 0);
            Receive(report);
        }

        /// <summary>
        /// Feeds the fake device's answers until it has none left.
        /// </summary>
        public void Pump()
        {
            // Each fed answer can make the code send again, and the fake's answer to that is
            // queued, so the loop runs until the fake stays silent; a fake that always answers
            // would keep it going.
            while (replies.Count > 0)
            {
                Feed(replies.Dequeue());
            }
        }

        public List<byte[]> SentWith(byte command)
        {
            return Sent.Where(frame => frame[0] == command).ToList();
        }
    }
}
