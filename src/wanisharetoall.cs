using System;
using System.Text;

namespace norsarioGalvator
{
    /// <summary>
    /// Types and helpers shared by the wired device, the dongle and their engines.
    /// </summary>
    class wanisharetoall
    {
        #region "define"
        public enum DEVICE_TYPE
        {
            USB_DEVICE,
            USB_DONGLE,
            WIRELESS_DEVICE,
        }

        /// <summary>
        /// The info read from the device or dongle.
        /// </summary>
        public struct this_info_t
        {
            public int deviceType;
            public string mac, name, sn, version;
            public bool md5actvie, dfumode;
            public uint pid, usbVersion, device_pid;
            public byte batteryValue, hostIndex;
        }
        #endregion

        #region "string"
        /// <summary>
        /// Two upper-case hex digits a byte, no separator: { 0x01, 0xAB } gives "01AB".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// The version is major*1000000 + minor*1000 + build, so 1004000 gives "1.4.0".
        /// </summary>
        public static string get_versionString(uint version)
        {
            return String.Format("{0}.{1}.{2}", version / 1000000, version / 1000 % 1000, version % 1000);
        }
        #endregion
    }
}
