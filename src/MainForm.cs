/*
 * Opens one HID link when the form loads, trying the wired device's ids first and then the
 * dongle's, so at most one of usbDevice and usbDongle is ever set, and every later handler
 * branches on usbDevice != null to reach whichever engine was opened. Reports from the port are
 * marshalled onto the UI thread, where they and the timer ticks drive that engine. The engine
 * answers through cmd_Event, which logs, shows info and moves the progress bar. For the dongle,
 * cmd_Event also starts the wireless update once the device is in DFU, using the file chosen
 * before. Buttons stay disabled until a link opens, so their handlers never run with both engines
 * null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using pelbenix;
using UsbLibrary;

namespace norsarioGalvator
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and the OpenFileDialog used by open_HexFile need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any control is created, and the form's field initializers create its
            // controls.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Opens the wired device or else the dongle, and has buttons to read the info, update the
    /// firmware of the device, the dongle or the wireless device behind it, and stop.
    /// </summary>
    class MainForm : Form
    {
        #region "define"
        /// <summary>
        /// The two ids below are passed to usbPort.Open together with this vendor id, and the
        /// device id is tried before the dongle id.
        /// </summary>
        const int USB_VID = 0x1234;
        const int USB_DEVICE_PID = 0x0001;
        const int USB_DONGLE_PID = 0x0002;
        #endregion

        /// <summary>
        /// One port serves whichever engine is opened, and its SendData is that engine's only way
        /// out.
        /// </summary>
        UsbHidPort usbPort = new UsbHidPort();
        pelbenixDevice usbDevice;
        PelbeNixDongle usbDongle;
        /// <summary>
        /// Kept from the wireless button click until the DFU-entry event, because the update cannot
        /// start until the dongle reports the device ready.
        /// </summary>
        string wirelessFilename, wirelessFiledata;

        Button readInfoButton = new Button { Text = "Read info", Location = new Point(10, 10), Width = 140 };
        Button updateButton = new Button { Text = "Update firmware...", Location = new Point(160, 10), Width = 140 };
        Button wirelessButton = new Button { Text = "Update wireless device...", Location = new Point(310, 10), Width = 170 };
        Button stopButton = new Button { Text = "Stop", Location = new Point(490, 10), Width = 80 };
        ProgressBar dfuProgress = new ProgressBar { Location = new Point(10, 45), Width = 560 };
        TextBox logBox = new TextBox { Location = new Point(10, 80), Size = new Size(560, 270), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, the same thread that handles the
        /// marshalled reports, so engine state is touched from one thread only.
        /// </summary>
        Timer protocolTimer = new Timer { Interval = 100 };

        public MainForm()
        {
            Text = "Firmware update";
            ClientSize = new Size(580, 360);
            Controls.AddRange(new Control[] { readInfoButton, updateButton, wirelessButton, stopButton, dfuProgress, logBox });
            foreach (Control control in Controls)
            {
                // Only the log and the progress bar start enabled; MainForm_Load enables the
                // buttons once a link opens, so with nothing found all four stay disabled.
                control.Enabled = control == logBox || control == dfuProgress;
            }
            readInfoButton.Click += (sender, e) => start_ReadInfo();
            updateButton.Click += updateButton_Click;
            wirelessButton.Click += wirelessButton_Click;
            stopButton.Click += stopButton_Click;
            Load += MainForm_Load;
            // The port is closed when the window closes, whether or not Open succeeded.
            FormClosed += (sender, e) => usbPort.Close();
        }

        #region "usb"
        private void MainForm_Load(object sender, EventArgs e)
        {
            if (usbPort.Open(USB_VID, USB_DEVICE_PID))
            {
                usbDevice = new pelbenixDevice();
                usbDevice.pelbenixCMD_init();
                usbDevice.delegate_usbData_send += usbPort.SendData;
                usbDevice.delegate_cmd_event += cmd_Event;
                // Before an update, the engine calls dfu_startEvent, and the transfer goes ahead
                // only on Yes.
                usbDevice.delegate_Dfu_startEvent += dfu_startEvent;
                log("Wired device found.");
            }
            else if (usbPort.Open(USB_VID, USB_DONGLE_PID))
            {
                usbDongle = new PelbeNixDongle();
                usbDongle.pelbenixCMD_init();
                usbDongle.delegate_usbData_send += usbPort.SendData;
                usbDongle.delegate_cmd_event += cmd_Event;
                usbDongle.delegate_Dfu_startEvent += dfu_startEvent;
                // Only enabled here, because wirelessButton_Click and its follow-up event use
                // usbDongle.
                wirelessButton.Enabled = true;
                log("Dongle found.");
            }
            else
            {
                log("No device found.");
                // Returning here leaves the timer stopped and no data handler subscribed, so the
                // engine callbacks below never run.
                return;
            }

            // All protocol calls run on the UI thread.
            usbPort.OnDataReceived += report => BeginInvoke((MethodInvoker)(() => on_usb_data_receive(report)));
            // Stop, read and update need an open link, so they are enabled only after one of the
            // two opens succeeds.
            readInfoButton.Enabled = updateButton.Enabled = stopButton.Enabled = true;
            protocolTimer.Tick += (s, ev) => timer_handler();
            protocolTimer.Start();
            // The first info read starts at once without a click.
            start_ReadInfo();
        }

        private void on_usb_data_receive(byte[] report)
        {
            if (usbDevice != null)
            {
                usbDevice.on_usb_data_receive(report, report.Length);
            }
            else
            {
                usbDongle.on_usb_data_receive(report, report.Length);
            }
        }

        private void timer_handler()
        {
            if (usbDevice != null)
            {
                usbDevice.timer_handler();
            }
            else
            {
                usbDongle.timer_handler();
            }
        }
        #endregion

        #region "buttons"
        private void start_ReadInfo()
        {
            if (usbDevice != null)
            {
                usbDevice.start_ReadInfo();
            }
            else
            {
                // Passes the dongle's own stored dfumode flag back in, then sends a second request
                // for device notification.
                usbDongle.start_ReadInfo(usbDongle.Info.dfumode);
                usbDongle.get_device_notify_request();
            }
        }

        /// <summary>
        /// Asks for a .hex file; null when the dialog is cancelled.
        /// </summary>
        private string open_HexFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Intel HEX (*.hex)|*.hex" })
            {
                // The using block disposes the dialog after its result is read; a cancelled dialog
                // gives null.
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void updateButton_Click(object sender, EventArgs e)
        {
            string filename = open_HexFile();
            if (filename == null)
            {
                return;
            }
            if (usbDevice != null)
            {
                // The whole file is passed as text together with its name, and the engine parses
                // it.
                usbDevice.start_usbDeviceUpdate(filename, File.ReadAllText(filename));
            }
            else
            {
                usbDongle.start_usbDongleUpdate(filename, File.ReadAllText(filename));
            }
        }

        /// <summary>
        /// Asks the dongle to put the wireless device into DFU; SET_USB_INTO_DFU_EVNET starts the update.
        /// </summary>
        private void wirelessButton_Click(object sender, EventArgs e)
        {
            wirelessFilename = open_HexFile();
            if (wirelessFilename == null)
            {
                return;
            }
            wirelessFiledata = File.ReadAllText(wirelessFilename);
            // Only the request goes out here; cmd_Event starts the transfer when
            // SET_USB_INTO_DFU_EVNET arrives.
            usbDongle.start_to_requestDFU((byte)PelbeNixDongle.ag_usb_mode_t.AG_USB_MODE_DEVICE_DFU_START);
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            if (usbDevice != null)
            {
                usbDevice.stop();
            }
            else
            {
                usbDongle.stop();
            }
            // Logged whether or not a transfer was running.
            log("Stopped.");
        }
        #endregion

        #region "usb_Evnet"
        /// <summary>
        /// The return value decides whether the engine starts the transfer. For example, type 0 and
        /// pid 2 ask about "USB_DEVICE (pid 0x2)".
        /// </summary>
        private bool dfu_startEvent(int type, uint pid)
        {
            string message = String.Format("Update the firmware of the {0} (pid 0x{1:X})?", (wanisharetoall.DEVICE_TYPE)type, pid);
            return MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        private void cmd_Event(int event_code, int type, string objString)
        {
            switch (event_code)
            {
                case (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT:
                    show_Info(usbDevice.Info, "");
                    break;
                case (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT:
                    show_Info(usbDongle.Info, String.Format(", paired device pid 0x{0:X}", usbDongle.Info.device_pid));
                    break;
                case (int)PelbeNixDongle.EVENTCODE.SET_USB_INTO_DFU_EVNET:
                    // Uses the file kept by wirelessButton_Click and the address that the dongle
                    // stored in wireless_dfu_mac.
                    usbDongle.start_wirelessDeviceUpdate(usbDongle.Info.device_pid, wirelessFilename, wirelessFiledata, usbDongle.wireless_dfu_mac);
                    break;
                case (int)norsarioDevice.EVENTCODE.FIND_DEVICE_EVENT:
                    log(String.Format("{0}: device found behind the link.", (wanisharetoall.DEVICE_TYPE)type));
                    break;
                case (int)wanidfuSpcase.norsarioDFU.EVENTCODE.DFU_START_EVENT:
                    // Resets the bar, which may still show the end of an earlier transfer.
                    dfuProgress.Value = 0;
                    log(String.Format("{0}: update started.", (wanisharetoall.DEVICE_TYPE)type));
                    break;
                case (int)wanidfuSpcase.norsarioDFU.EVENTCODE.DFU_PROGRESS_EVENT:
                    // objString holds a whole percentage from 0 to 100, which fits the bar's
                    // default range.
                    dfuProgress.Value = int.Parse(objString);
                    break;
                case (int)wanidfuSpcase.norsarioDFU.EVENTCODE.DFU_SUCCEED_EVENT:
                    log(String.Format("{0}: update finished.", (wanisharetoall.DEVICE_TYPE)type));
                    break;
                default:
                    // Any other code is shown by its DFU event name. For example, 1004 logs
                    // "DFU_TIMEOUT_EVENT".
                    log(String.Format("{0}: error {1} ({2}).", (wanisharetoall.DEVICE_TYPE)type, (wanidfuSpcase.norsarioDFU.EVENTCODE)event_code, objString));
                    break;
            }
        }

        private void show_Info(wanisharetoall.this_info_t info, string paired)
        {
            // The paired text is empty for the wired device and adds the dongle's paired pid,
            // which is shown in hex, for example ", paired device pid 0x2".
            log(String.Format("pid 0x{0:X}, version {1}, mac {2}, battery {3}, name {4}{5}",
                info.pid, info.version, info.mac, info.batteryValue, info.name, paired));
        }

        private void log(string text)
        {
            logBox.AppendText(text + Environment.NewLine);
        }
        #endregion
    }
}
