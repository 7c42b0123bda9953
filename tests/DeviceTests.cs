/*
 * Drives the wired-device and dongle engines through a Link helper, which records the frames they
 * send and the events they raise, and which feeds replies back to them. Finding is checked first:
 * a timer tick sends the probe, and a matching reply raises event 300 with the expected device
 * type and stops further probing. The dongle's DFU request is also checked, both with notification
 * support and without it.
 */
using System.Linq;
using Xunit;

namespace norsarioGalvator.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// A device-command frame: code 0xC7, length 1, and command 0x01 as the find probe.
        /// </summary>
        static readonly byte[] Probe = { 0xC7, 1, 0x01 };

        [Fact]
        public void WiredDevice_FindsTheDevice()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            device.timer_handler();
            Assert.Equal(Probe, link.Sent.Single());

            // The reply carries status 0 and echoes command 0x01.
            link.Feed(0xC8, 2, 0x00, 0x01);
            Assert.Equal(new[] { 300 }, link.Codes);
            Assert.Equal((int)wanisharetoall.DEVICE_TYPE.USB_DEVICE, link.Events[0].Item2);
            // With finding over, this second tick sends nothing more.
            device.timer_handler();
            Assert.Single(link.Sent);
        }

        [Fact]
        public void WiredDevice_Stop_EndsFinding()
        {
            Link link = new Link();
            pelbenix.pelbenixDevice device = Link.WiredDevice(link);
            // Stopping before the first tick means no probe is ever queued.
            device.stop();
            device.timer_handler();
            Assert.Empty(link.Sent);
        }

        [Fact]
        public void Dongle_FindsTheWirelessDevice()
        {
            Link link = new Link();
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            dongle.timer_handler();
            Assert.Equal(Probe, link.Sent.Single());

            link.Feed(0xC8, 2, 0x00, 0x01);
            Assert.Equal(300, link.Events.Single().Item1);
            Assert.Equal((int)wanisharetoall.DEVICE_TYPE.WIRELESS_DEVICE, link.Events[0].Item2);
        }

        [Fact]
        public void Dongle_RequestsDfuWithTheDeviceAddress()
        {
            Link link = new Link();
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            // Feeding 0xF3 first makes the request go out; without it, the last test shows event
            // 202 raised at once and nothing sent.
            link.Feed(0xF3);
            dongle.start_to_requestDFU(2);
            byte[] first = link.Sent.Single();
            Assert.Equal(new byte[] { 0xC7, 5, 0xC9, 2 }, first.Take(4));
            // The first request's check byte is just the sum of its two bytes after the type.
            Assert.Equal((byte)(first[4] + first[5]), first[6]);

            // Mode 1 returns an address, so the request is sent again with that address counted in
            // its sum (0x0A+0x0B+0x0C+0x0D+0x0E = 0x3C).
            link.Feed(0xC8, 8, 0x00, 0xC9, 1, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E);
            byte[] second = link.Sent.Last();
            Assert.Equal(2, link.Sent.Count);
            Assert.Equal((byte)(second[4] + second[5] + 0x0A + 0x0B + 0x0C + 0x0D + 0x0E), second[6]);
            Assert.Empty(link.Events);

            // Mode 2 ends the handshake, raises event 202 and keeps the five address bytes.
            link.Feed(0xC8, 8, 0x00, 0xC9, 2, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E);
            Assert.Equal(202, link.Events.Single().Item1);
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D, 0x0E }, dongle.wireless_dfu_mac);
        }

        [Fact]
        public void Dongle_WithoutNotify_EntersDfuAtOnce()
        {
            Link link = new Link();
            pelbenix.PelbeNixDongle dongle = Link.Dongle(link);
            dongle.start_to_requestDFU(2);
            Assert.Equal(202, link.Events.Single().Item1);
            Assert.Empty(link.Sent);
        }
    }
}
