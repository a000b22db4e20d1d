// The library's one short example: the host's part of listing an instrument's files.
// Device list: Example.exe.xml beside the program. Run it with example/run.
using System;
using System.Threading;
using Hardware;

namespace Example
{
	class Program
	{
		static void Main()
		{
			ManualResetEvent done = new ManualResetEvent(false);
			DeviceManager.CreateDeviceManager();
			DeviceManager manager = DeviceManager.s_DeviceManager;
			manager.OnDeviceInitHandler += delegate(object source, string status) { Console.Write(status); };
			manager.OnDeviceInitDone += delegate(object source) { done.Set(); };
			manager.InitializeDevices();
			done.WaitOne();
			Console.WriteLine();

			Device device = manager.FirstDevice();
			if(device != null)
			{
				Console.WriteLine("Instrument: " + device.DeviceName.Trim());
				foreach(EP4FileInfo file in device.DeviceDirectory)
					Console.WriteLine("  " + file.FullName + "  " + file.Length + " bytes");
			}
			manager.CloseDevices();
		}
	}
}
