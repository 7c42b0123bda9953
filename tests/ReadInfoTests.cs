/*
 * Checks how a wired device and a dongle read device information: the request sent on a timer
 * tick, the parsing of a reply into Info, and the event raised. For the dongle it also covers the
 * fallback from the 0xC1 request to the older 0x02 one, and that older form's chunked reply.
 * Replies are built by InfoReply and fed straight through Link, with no fake device.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace norsarioGalvator.Tests
{
    public class ReadInfoTests
    {
        /// <summary>
        /// An info reply [code, 0, pid, version, flags, mac, battery, byte 15, rest...].
        /// </summary>
        internal static byte[] InfoReply(byte code, uint pid, uint version, byte byte15, byte[] rest)
        {
            // Layout by offset: code, 0, pid in bytes 2 to 5, version in 6 to 9, 0x02, mac C1..C5
            // in 11 to 15, battery 85, then byte15 at 17 and rest from 18.
            return new byte[] { code, 0 }.Concat(BitConverter.GetBytes(pid)).Concat(BitConverter.GetBytes(version))
                .Concat(new byte[] { 0x02, 0xC1, 0xC2, 0xC3, 0xC4, 0xC5, 85, byte15 }).Concat(rest).ToArray();
        }

        [Fact]
        public void WiredDevice_ReadsInfo()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            device.start_ReadInfo();
            // The request goes out on a timer tick: 0xC1, 0, then the bytes of ag_usb_rng.
            device.timer_handler();
            Assert.Equal(new byte[] { 0xC1, 0 }.Concat(device.ag_usb_rng), link.Sent[0]);

            // byte15 is 6, the byte count of the name that follows; version 1004000 reads as
            // 1.4.0, taking three decimal digits per part.
            link.Feed(InfoReply(0xC2, 0x1001, 1004000, 6, Encoding.UTF8.GetBytes("Sample")));
            Assert.Equal(new[] { 101 }, link.Codes);
            Assert.Equal((int)wanisharetoall.DEVICE_TYPE.USB_DEVICE, link.Events[0].Item2);
            Assert.Equal(0x1001u, device.Info.pid);
            Assert.Equal("1.4.0", device.Info.version);
            Assert.Equal("C1C2C3C4C5", device.Info.mac);
            Assert.Equal(85, device.Info.batteryValue);
            Assert.Equal("Sample", device.Info.name);
            Assert.True(device.Info.dfumode);

            link.Sent.Clear();
            // Once the reply has come, a tick sends no further 0xC1 request.
            device.timer_handler();
            Assert.Empty(link.SentWith(0xC1));
        }

        [Fact]
        public void Dongle_ReadsInfoWithThePairedDevice()
        {
            Link link = new Link();
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            dongle.start_ReadInfo(false);
            // By the first tick the dongle has sent this 0xC0 frame ahead of its 0xC1 request.
            dongle.timer_handler();
            Assert.Equal(new byte[] { 0xC0, 0x01, 0x02, 0x00 }, link.Sent[0]);
            Assert.Equal(new byte[] { 0xC1, 0 }.Concat(dongle.ag_usb_rng), link.Sent[1]);

            // The trailing value gives device_pid with its low four bits cleared, so 0x12345678
            // becomes 0x12345670.
            link.Feed(InfoReply(0xC2, 0x2001, 1003002, 0, BitConverter.GetBytes(0x12345678u)));
            Assert.Equal(new[] { 201 }, link.Codes);
            Assert.Equal(0x2001u, dongle.Info.pid);
            Assert.Equal("1.3.2", dongle.Info.version);
            Assert.Equal("C1C2C3C4C5", dongle.Info.mac);
            Assert.Equal(0x12345670u, dongle.Info.device_pid);

            // A new read accepts a reply fed without a tick in between, and an all-ones value
            // gives device_pid 0.
            dongle.start_ReadInfo(false);
            link.Feed(InfoReply(0xC2, 0x2001, 1003002, 0, BitConverter.GetBytes(0xFFFFFFFFu)));
            Assert.Equal(0u, dongle.Info.device_pid);
        }

        [Fact]
        public void Dongle_FallsBackToTheOldProtocol()
        {
            Link link = new Link();
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            dongle.start_ReadInfo(false);
            // Two ticks with no reply send no old-form request; the third sends 0x01 0x01 0x02
            // 0x00 and a 0x02 request for chunk 0.
            dongle.timer_handler();
            dongle.timer_handler();
            Assert.Empty(link.SentWith(0x02));
            dongle.timer_handler();
            Assert.Equal(new byte[] { 0x01, 0x01, 0x02, 0x00 }, link.SentWith(0x01).Single());
            Assert.Equal(new byte[] { 0x02, 0 }.Concat(dongle.ag_usb_rng), link.SentWith(0x02).Single());

            // The reply code 0x83 has bit 7 set, marking the last chunk; 0x1007 gives device_pid
            // 0x1000, low bits cleared as before.
            link.Feed(InfoReply(0x83, 0x3001, 1000001, 0, BitConverter.GetBytes(0x1007u)));
            Assert.Equal(new[] { 201 }, link.Codes);
            Assert.Equal(0x3001u, dongle.Info.pid);
            Assert.Equal("1.0.1", dongle.Info.version);
            Assert.Equal(0x1000u, dongle.Info.device_pid);

            // A first chunk without bit 7 is not the last one: the next chunk is asked for.
            dongle.start_ReadInfo(true);
            // Clearing here drops what the new read sent, so only frames sent in answer to the fed
            // chunk are left.
            link.Sent.Clear();
            link.Feed(InfoReply(0x03, 0x3002, 1000001, 0, BitConverter.GetBytes(0x1007u)));
            // The first chunk raises no event; the request for the next chunk carries index 1.
            Assert.Equal(new[] { 201 }, link.Codes);
            Assert.Equal(new byte[] { 0x02, 1 }.Concat(dongle.ag_usb_rng), link.SentWith(0x02).Single());
            // The last chunk raises the second 201, and pid keeps the 0x3002 from the first chunk.
            link.Feed(0x83, 1);
            Assert.Equal(new[] { 201, 201 }, link.Codes);
            Assert.Equal(0x3002u, dongle.Info.pid);
        }
    }
}
