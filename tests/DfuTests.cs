/*
 * Drives firmware updates end to end through the fake Link. An Intel HEX image is built in memory
 * and handed to a wired device or a dongle, and a fake device answers each frame the code sends
 * until the transfer finishes. The data frames are then put back together by offset and compared
 * with the expected flat image, and the start frame, end frame and event codes are checked.
 * Further tests feed bad files, a refused confirmation, a failing ack, silence and a stop, and
 * check that nothing more is sent afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace norsarioGalvator.Tests
{
    public class DfuTests
    {
        /// <summary>
        /// Builds one Intel HEX record: count, 16-bit address high byte first, type, data, then a
        /// checksum byte that makes all bytes sum to zero modulo 256; an empty type 1 record at 0
        /// gives 00+00+00+01 = 1, so the checksum is FF.
        /// </summary>
        static string HexRecord(int type, int address, params byte[] data)
        {
            List<byte> record = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            record.AddRange(data);
            record.Add((byte)-record.Sum(b => b));
            return ":" + BitConverter.ToString(record.ToArray()).Replace("-", "") + "\r\n";
        }

        /// <summary>
        /// Bytes 0..39 and 40..79, so every data byte of the image has its own value and a chunk
        /// copied to the wrong offset changes the comparison.
        /// </summary>
        static readonly byte[] Low = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        static readonly byte[] High = Enumerable.Range(40, 40).Select(i => (byte)i).ToArray();
        /// <summary>
        /// 40 bytes at 0x08000000 and 40 at 0x08000030: an image of 88 bytes with a gap of 8.
        /// </summary>
        static readonly string Firmware = HexRecord(4, 0, 0x08, 0x00) + HexRecord(0, 0x0000, Low)
            + HexRecord(3, 0, 0, 0, 0, 0) + HexRecord(0, 0x0030, High) + HexRecord(1, 0);
        /// <summary>
        /// The image expected after parsing: the 8 bytes between 0x28, where Low ends, and 0x30,
        /// where High starts, are filled with 0xFF.
        /// </summary>
        static readonly byte[] Image = Low.Concat(Enumerable.Repeat((byte)0xFF, 8)).Concat(High).ToArray();

        /// <summary>
        /// A fake device that accepts every DFU frame of this code with an ack of code + 1.
        /// </summary>
        static Func<byte[], byte[]> Acks(byte code)
        {
            // The ack repeats the frame's second byte with a status of 0; a frame with another
            // first byte gets null, which Link treats as no answer.
            return frame => frame[0] == code ? new byte[] { (byte)(code + 1), frame[1], 0 } : null;
        }

        static byte[] Received(List<byte[]> frames)
        {
            // Sized to the 88-byte image, so the offsets in data frames must count from the image
            // start; a frame addressed past the end makes Array.Copy throw.
            byte[] image = new byte[Image.Length];
            // Only frames whose second byte is 0x02 carry data: an offset read with BitConverter
            // from bytes 2 to 5, and the payload from byte 6 on.
            foreach (byte[] frame in frames.Where(f => f[1] == 0x02))
            {
                Array.Copy(frame, 6, image, BitConverter.ToUInt32(frame, 2), frame.Length - 6);
            }
            return image;
        }

        static pelbenix.pelbenixDevice ReadDevice(Link link, uint version)
        {
            // The info is read first because the data frame size changes with the reported
            // version; that read's events are cleared so that the tests see only update events.
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            device.start_ReadInfo();
            link.Feed(ReadInfoTests.InfoReply(0xC2, 0x1001, version, 0, new byte[0]));
            link.Events.Clear();
            return device;
        }

        /// <summary>
        /// Version 1004000 gives 28-byte data frames and 1004001 gives 60-byte ones, each with the
        /// 6-byte header that Received expects.
        /// </summary>
        [Theory]
        [InlineData(1004000u, 28)]
        [InlineData(1004001u, 60)]
        public void WiredDevice_Update(uint version, int dataFrameSize)
        {
            Link link = new Link { Device = Acks(0xC5) };
            pelbenix.pelbenixDevice device = ReadDevice(link, version);
            Assert.True(device.start_usbDeviceUpdate("a.hex", Firmware));
            // Each ack is queued while the code sends. Pump keeps feeding the acks, and each ack
            // draws the next frame until the transfer ends.
            link.Pump();

            List<byte[]> frames = link.SentWith(0xC5);
            Assert.Equal(frames.Count, link.Sent.Count);
            // The start frame: 0x01, then as 32-bit values the image length 88, the sum of its
            // bytes including the 0xFF fill, and the pid 0x1001 from the info reply.
            Assert.Equal(new byte[] { 0xC5, 0x01 }.Concat(BitConverter.GetBytes(88)).Concat(BitConverter.GetBytes(Image.Sum(b => b)))
                .Concat(BitConverter.GetBytes(0x1001)), frames[0]);
            Assert.Equal(dataFrameSize, frames[1].Length);
            Assert.Equal(Image, Received(frames));
            Assert.Equal(new byte[] { 0xC5, 0x03 }, frames.Last());
            // Event 1000 comes first, the event before the last carries the text 100, and 1005 is
            // last.
            Assert.Equal(1000, link.Codes.First());
            Assert.Equal("100", link.Events[link.Events.Count - 2].Item3);
            Assert.Equal(1005, link.Codes.Last());
        }

        [Fact]
        public void Dongle_Update_ClearsAfterSuccess()
        {
            Link link = new Link { Device = Acks(0xC5) };
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            Assert.True(dongle.start_usbDongleUpdate("a.hex", Firmware));
            link.Pump();

            Assert.Equal(Image, Received(link.SentWith(0xC5)));
            Assert.Equal(1005, link.Codes.Last());
            Assert.Equal((int)wanisharetoall.DEVICE_TYPE.USB_DONGLE, link.Events.Last().Item2);
            // The last frame sent is this 0xC0 frame, the same one the dongle sends first when it
            // reads info.
            Assert.Equal(new byte[] { 0xC0, 0x01, 0x02, 0x00 }, link.Sent.Last());
        }

        [Fact]
        public void WirelessDevice_Update_CarriesTheAddress()
        {
            Link link = new Link { Device = Acks(0xC9) };
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            byte[] address = { 0x0A, 0x0B, 0x0C, 0x0D, 0x0E };
            Assert.True(dongle.start_wirelessDeviceUpdate(0x1000, "a.hex", Firmware, address));
            link.Pump();

            List<byte[]> frames = link.SentWith(0xC9);
            // The start frame has a 14-byte header (code, 0x01, length, sum, pid), followed by the
            // 5-byte address.
            Assert.Equal(address, frames[0].Skip(14));
            // Wireless data frames are 27 bytes, against 28 or 60 for the wired device.
            Assert.Equal(27, frames[1].Length);
            Assert.Equal(Image, Received(frames));
            Assert.Equal(1005, link.Codes.Last());
            Assert.Equal((int)wanisharetoall.DEVICE_TYPE.WIRELESS_DEVICE, link.Events.Last().Item2);
        }

        /// <summary>
        /// Three bad inputs: a line that is not a record; a data record whose bytes sum to 0x0E, so
        /// its checksum should be F2 and not F5; and a file with only the end record and no data.
        /// </summary>
        [Theory]
        [InlineData("not a hex file")]
        [InlineData(":0400000001020304F5\n")]
        [InlineData(":00000001FF\n")]
        public void FileErrors_SendNothing(string filedata)
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            Assert.False(device.start_usbDeviceUpdate("bad.hex", filedata));
            // Each rejection raises only event 1002, with type 0 and the file name, and no frame
            // is sent.
            Assert.Equal(Tuple.Create(1002, 0, "bad.hex"), link.Events.Single());
            Assert.Empty(link.Sent);
        }

        [Fact]
        public void UpdateRefused_SendsNothing()
        {
            // With Confirm false the start callback refuses, so start returns false before any
            // frame is sent or event raised.
            Link link = new Link { Confirm = false };
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            Assert.False(device.start_usbDeviceUpdate("a.hex", Firmware));
            Assert.Empty(link.Sent);
            Assert.Empty(link.Events);
        }

        [Fact]
        public void RefusedAck_EndsTheTransfer()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            device.start_usbDeviceUpdate("a.hex", Firmware);
            // An ack for subcommand 0x02 while the start frame is waiting is ignored and sends
            // nothing.
            link.Feed(0xC6, 0x02, 0x00);
            Assert.Single(link.Sent);
            // A start ack with status 1 ends the transfer with event 1003; a good ack after that
            // sends no data frame.
            link.Feed(0xC6, 0x01, 0x01);
            Assert.Equal(1003, link.Codes.Last());
            link.Feed(0xC6, 0x01, 0x00);
            Assert.Single(link.Sent);
        }

        [Fact]
        public void NoAck_ResendsThenTimesOut()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            // The counts below treat every frame sent on a tick as a resend, so device search is
            // stopped first.
            device.usbDevice.stop_FindDevices();
            device.start_usbDeviceUpdate("a.hex", Firmware);
            // Each run of ten ticks without an ack resends the same start frame, three times in
            // all.
            for (int resend = 1; resend <= 3; resend++)
            {
                for (int tick = 0; tick < 10; tick++)
                {
                    device.timer_handler();
                }
                Assert.Equal(1 + resend, link.Sent.Count);
                Assert.Equal(link.Sent[0], link.Sent.Last());
            }
            // The timeout comes on the tenth tick after the third resend, 40 ticks after start,
            // with event 1004; later ticks send nothing.
            for (int tick = 0; tick < 9; tick++)
            {
                device.timer_handler();
            }
            Assert.DoesNotContain(1004, link.Codes);
            device.timer_handler();
            Assert.Equal(1004, link.Codes.Last());
            for (int tick = 0; tick < 20; tick++)
            {
                device.timer_handler();
            }
            Assert.Equal(4, link.Sent.Count);
        }

        [Fact]
        public void Stop_EndsTheTransfer()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            device.start_usbDeviceUpdate("a.hex", Firmware);
            // After stop, ticks cause no resend and a late good ack draws no data frame; only the
            // starting event 1000 is left.
            device.stop();
            for (int tick = 0; tick < 20; tick++)
            {
                device.timer_handler();
            }
            link.Feed(0xC6, 0x01, 0x00);
            Assert.Single(link.Sent);
            Assert.Equal(new[] { 1000 }, link.Codes);
        }
    }
}
