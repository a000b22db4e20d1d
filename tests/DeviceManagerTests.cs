/*
 * Drives a DeviceManager through its initialisation, from a device list or from one named device,
 * and checks the progress texts and which devices the manager keeps or drops. Initialize wires
 * both manager events before starting and blocks on the done event, so each test reads the
 * progress only after initialisation has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Hardware;
using Xunit;

namespace Tests
{
	public class DeviceManagerTests
	{
		/// <summary>
		/// Starts the manager's initialisation and waits for its done event; the progress texts.
		/// </summary>
		private static string Initialize(DeviceManager manager, Func<DeviceManager, bool> start)
		{
			List<string> progress = new List<string>();
			ManualResetEvent done = new ManualResetEvent(false);
			manager.OnDeviceInitHandler += delegate(object source, string status) { lock(progress) progress.Add(status); };
			manager.OnDeviceInitDone += delegate(object source) { done.Set(); };
			Assert.True(start(manager));
			Assert.True(done.WaitOne(60000));
			return string.Concat(progress);
		}

		[Fact]
		public void InitializesTheDeviceList()
		{
			// The device list is the file named like the configuration file with .xml in place of
			// .config, which the Profile stub's Xml reads; finally deletes it so later tests don't
			// see it.
			string list = Path.ChangeExtension(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, ".xml");
			File.WriteAllText(list, "<profile><Devices>"
				+ "<Device><Name>EPOCH 4Plus</Name><Communication>USB</Communication></Device>"
				+ "<Device><Name>EPOCH 4</Name><Communication>COM9:</Communication></Device>"
				+ "</Devices></profile>");
			try
			{
				using(new Line(DeviceType.device_epoch4plus))
				{
					DeviceManager manager = new DeviceManager();
					string progress = Initialize(manager, m => m.InitializeDevices());

					Assert.Contains("EPOCH 4Plus -> USB       Done", progress);
					// The second entry names COM9:, whose progress ends in Failed and the
					// open-port error, and FindDevice then no longer finds it.
					Assert.Contains("EPOCH 4 -> COM9:       Failed\r\nERROR_OPEN_PORT", progress);
					Assert.StartsWith("EPOCH 4PLUS", manager.FindDevice("EPOCH 4Plus").DeviceName);
					Assert.Same(manager.FindDevice("EPOCH 4Plus"), manager.FirstDevice());
					Assert.Null(manager.FindDevice("EPOCH 4"));
					Assert.True(manager.CloseDevices());
					Assert.Empty(manager.arDevices);
				}
			}
			finally
			{
				File.Delete(list);
			}
		}

		[Theory]
		[InlineData("35", DeviceType.device_mg2, "       Failed\r\n")]
		[InlineData("36 PLUS", DeviceType.device_unknown, "       Failed\r\nERROR_UNSPORTED\r\n")]
		public void InitializesOneNamedDevice(string name, DeviceType type, string failure)
		{
			using(new Line(DeviceType.device_unknown))
			{
				// The path can't be opened, so the USB stub's OpenUSBDevice fails; the single
				// arDevices entry still records the type chosen from the name and stays
				// uninitialised.
				Environment.SetEnvironmentVariable("USBCOMM_TTY", "/nonexistent");
				DeviceManager manager = new DeviceManager();
				string progress = Initialize(manager, m => m.InitializeDevice(name, "USB"));

				DevicesInfo info = (DevicesInfo)Assert.Single(manager.arDevices);
				Assert.Equal(type, info.eDeviceType);
				Assert.False(info.bInitialized);
				// A name that gives a known type ends at Failed, while an unknown one also adds
				// the unsupported error.
				Assert.Equal("\r\n   " + name + " -> USB" + failure, progress);
				manager.CloseDevices();
			}
		}
	}
}
