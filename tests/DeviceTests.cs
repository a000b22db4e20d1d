/*
 * Builds Devices over a Line and checks what they read back: identification, capability tables,
 * error flags, port settings and reopening. Most tests take an initialised device from line.Open;
 * those that test initialisation itself construct a Device on COM1: directly.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Hardware;
using Microsoft.Win32;
using SerialPorts;
using Xunit;

namespace Tests
{
	public class DeviceTests
	{
		[Theory]
		[InlineData(null)]
		[InlineData("12345")]
		[InlineData("1048576")]
		public void TheOptionsKeyGatesEveryDevice(string options)
		{
			using(Line line = new Line(DeviceType.device_epoch4))
			{
				using(RegistryKey key = Registry.CurrentUser.CreateSubKey(Line.ConfigKey))
				{
					// Each case leaves Options absent or holding a value under which the
					// constructor reports ERROR_UNSPORTED, sets TimeOut to -1 and sends nothing on
					// the line.
					if(options == null)
						key.DeleteValue("Options");
					else
						key.SetValue("Options", options);
				}
				Device device = new Device(DeviceType.device_epoch4, "COM1:");

				Assert.Equal(Device.ERROR_FLAG.ERROR_UNSPORTED, device.LastError);
				Assert.Equal(-1, device.TimeOut);
				Assert.Equal("", line.Received);
			}
		}

		/// <summary>
		/// name is a prefix of DeviceName, ftpClass is the first entry of FTPInfo (null where the
		/// device has none), tool is one the family supports and missing one it lacks.
		/// </summary>
		[Theory]
		[InlineData(DeviceType.device_epoch4, "EPOCH 4\r\n", null, DeviceTools.DevTools_DatabaseBackup, DeviceTools.DevTools_UpdateTransducerTable)]
		[InlineData(DeviceType.device_36dlp, "GAGEINFO?\r\n36DL PLUS", "A", DeviceTools.DevTools_UpdateTransducerTable, DeviceTools.DevTools_ScreenCapture)]
		[InlineData(DeviceType.device_37dlp, "GAGEINFO?\r\n37DL PLUS", "B", DeviceTools.DevTools_UpdateTransducerTable, DeviceTools.DevTools_ScreenCapture)]
		[InlineData(DeviceType.device_mg2, "MG2", "", DeviceTools.DevTools_MG2UpgradeDeviceSoftware, DeviceTools.DevTools_UpdateTransducerTable)]
		[InlineData(DeviceType.device_35dl, "35DL", "", DeviceTools.DevTools_CustomLanguage, DeviceTools.DevTools_DGSProbeLibrary)]
		public void IdentifiesEachFamily(DeviceType type, string name, string ftpClass, DeviceTools tool, DeviceTools missing)
		{
			using(Line line = new Line(type))
			{
				Device device = line.Open();

				Assert.StartsWith(name, device.DeviceName);
				Assert.Equal(ftpClass, device.FTPInfo == null ? null : device.FTPInfo[0]);
				Assert.True(device.DeviceToolCapable(tool));
				Assert.False(device.DeviceToolCapable(missing));
			}
		}

		[Theory]
		[InlineData("LE ENGLISH\r\n", "OK = on")]
		[InlineData("LE GERMAN\r\n", "OK = EIN")]
		[InlineData("LE RUSSIAN\r\n", "OK = ÂÊË")]
		public void IdentifiesAnEpoch4PlusInItsLanguage(string language, string acknowledge)
		{
			// The strings after the type pair each request with its reply; the assert checks that
			// VN?, ML? and LE? go out in that order, followed by the acknowledgement that matches
			// the language, sent back as a line.
			using(Line line = new Line(DeviceType.device_epoch4plus, "LE?", language, acknowledge, "OK\r\n"))
			{
				Device device = line.Open();

				Assert.Equal("1.20.05\r\n", device.DeviceVersion);
				Assert.Equal("EPOCH 4PLUS\r\n", device.DeviceName);
				Assert.Contains(Line.Escaped("VN?\r\nML?\r\nLE?\r\n" + acknowledge + "\r\n"), line.Received);
			}
		}

		[Fact]
		public void RejectsAWrongModel()
		{
			// The ML? reply names another model, so InitDevice must fail with ERROR_INIT_DEVICE
			// instead of accepting the device.
			using(Line line = new Line(DeviceType.device_epoch4, "ML?", "MODEL X\r\nOK\r\n"))
			{
				Device device = new Device(DeviceType.device_epoch4, "COM1:");

				Assert.False(device.InitDevice());
				Assert.Equal(Device.ERROR_FLAG.ERROR_INIT_DEVICE, device.LastError);
			}
		}

		[Fact]
		public void ConfiguresTheSerialPort()
		{
			using(Line line = new Line(DeviceType.device_epoch4))
			{
				Device device = line.Open();
				// ConfigComm blocks while the port dialog is open, so a second thread waits for
				// the form, picks 19200 in the second combo box (baud rate, after Port) and clicks
				// OK on the form's own thread through Invoke.
				Thread user = new Thread(() =>
				{
					Form dialog = null;
					while(dialog == null)
					{
						Thread.Sleep(50);
						dialog = Application.OpenForms.Cast<Form>().FirstOrDefault();
					}
					dialog.Invoke((MethodInvoker)delegate
					{
						dialog.Controls.OfType<ComboBox>().ElementAt(1).SelectedItem = LineSpeed.Baud_19200;
						((Button)dialog.AcceptButton).PerformClick();
					});
				});
				user.Start();

				Assert.True(device.ConfigComm());
				user.Join();
				// Only the baud rate changed from the 9600, no parity, 8 data bits, 1 stop bit
				// defaults of PortConfig.
				Assert.Equal("19200:N:8:1", device.PortSettings);

				// The list is port, baud, data bits, parity, stop bits: 38400,7,2,2 reads back as
				// 38400:E:7:2 because parity 2 is Even.
				device.PortSettings = "COM1:,38400,7,2,2";
				Assert.Equal("38400:E:7:2", device.PortSettings);

				SerialComm port = new SerialComm("COM1:");
				// HsType starts at NONE, stores a known name in upper case and ignores an unknown
				// one, keeping the previous value.
				Assert.Equal("NONE", port.HsType);
				port.HsType = "xon/xoff";
				Assert.Equal("XON/XOFF", port.HsType);
				port.HsType = "RING";
				Assert.Equal("XON/XOFF", port.HsType);
			}
		}

		[Fact]
		public void ClosesAndOpensAgain()
		{
			using(Line line = new Line(DeviceType.device_epoch4))
			{
				Device device = line.Open();

				// Closing must free the port, so a fresh Device can open COM1: again and
				// InitDevice returns true.
				Assert.True(device.CloseDevice());
				Assert.True(new Device(DeviceType.device_epoch4, "COM1:").InitDevice());
			}
		}
	}
}
