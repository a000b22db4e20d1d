using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Hardware;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A socat pty pair: the library opens "tty0" (COM1: and the USB tty), the instrument stand-in,
	/// served in this process with the given rules, the other end. Writes the options key for the
	/// test and deletes it after.
	/// </summary>
	public class Line : IDisposable
	{
		public const string ConfigKey = @"Software\Hardware\Config";
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly Process socat;
		private readonly FileStream end;
		private readonly Thread server;
		private readonly StringWriter log = new StringWriter();
		private readonly TextWriter sharedLog;

		private readonly DeviceType type;

		/// <summary>
		/// The instrument answers rules, pairs of request and reply, then those that identify
		/// the type.
		/// </summary>
		public Line(DeviceType type, params string[] rules)
		{
			this.type = type;
			Directory.CreateDirectory(Folder);
			List<string> lines = new List<string>();
			string[] all = rules.Concat(Identity(type)).ToArray();
			for(int i = 0; i < all.Length; i += 2)
				lines.Add(Escaped(all[i]) + "\t" + (all[i + 1].StartsWith("@") ? all[i + 1] : Escaped(all[i + 1])));
			File.WriteAllLines(Path.Combine(Folder, "rules"), lines);
			string tty = Path.Combine(Folder, "tty0"), other = Path.Combine(Folder, "instrument");
			socat = Process.Start("socat", "pty,raw,echo=0,link=" + tty + " pty,raw,echo=0,link=" + other);
			while(!File.Exists(tty) || !File.Exists(other))
				Thread.Sleep(20);
			end = new FileStream(other, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			Instrument.Instrument instrument = new Instrument.Instrument(Path.Combine(Folder, "rules"));
			sharedLog = TextWriter.Synchronized(log);
			server = new Thread(() => instrument.Serve(end, sharedLog));
			server.Start();
			Environment.SetEnvironmentVariable("SERIALPORTS_TTY", Path.Combine(Folder, "tty"));
			Environment.SetEnvironmentVariable("USBCOMM_TTY", tty);
			using(RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
				key.SetValue("Options", "1048575");
		}

		/// <summary>
		/// What the instrument received, escaped as the stand-in prints it.
		/// </summary>
		public string Received
		{
			get { lock(sharedLog) return log.ToString().Replace("\n", ""); }
		}

		public static string Escaped(string text)
		{
			return Instrument.Instrument.Escape(text);
		}

		private static string[] Identity(DeviceType type)
		{
			switch(type)
			{
				case DeviceType.device_epoch4:
					return new[] { "ML?", "EPOCH 4\r\nOK\r\n", "OK = on", "OK\r\n" };
				case DeviceType.device_epoch4plus:
					return new[] { "VN?", "1.20.05\r\n", "ML?", "EPOCH 4PLUS\r\n", "LE?", "LE ENGLISH\r\n", "OK = on", "OK\r\n" };
				case DeviceType.device_36dlp:
					return new[] { "GAGEINFO?", "GAGEINFO?\r\n36DL PLUS\r\nOK\r\n" };
				case DeviceType.device_37dlp:
					return new[] { "GAGEINFO?", "GAGEINFO?\r\n37DL PLUS\r\nOK\r\n", "FTPINFO?", FtpInfo };
				case DeviceType.device_mg2:
					return new[] { "GAGEINFO?", "GAGEINFO?\r\nMG2\r\nOK\r\n", "FTPINFO?", FtpInfo };
				case DeviceType.device_35dl:
					return new[] { "GAGEINFO?", "GAGEINFO?\r\n35DL\r\nOK\r\n", "FTPINFO?", FtpInfo };
			}
			return new string[0];
		}

		/// <summary>
		/// An FTPINFO? reply long enough for every gauge to take it.
		/// </summary>
		private static readonly string FtpInfo = "FTPINFO?\r\n" + string.Concat(Enumerable.Repeat("FTPLINE".PadRight(40) + "\r\n", 30)) + "OK\r\n";

		/// <summary>
		/// A device of the line's type, initialised: on COM1: when serial, else on USB.
		/// </summary>
		public Device Open()
		{
			Device device = new Device(type, Serial.Contains(type) ? "COM1:" : "USB");
			Assert.True(device.InitDevice());
			return device;
		}

		private static readonly DeviceType[] Serial = { DeviceType.device_epoch4, DeviceType.device_epoch4b, DeviceType.device_36dlp, DeviceType.device_37dlp };

		public string Write(string name, byte[] data)
		{
			string path = Path.Combine(Folder, name);
			File.WriteAllBytes(path, data);
			return path;
		}

		/// <summary>
		/// Sends data from the instrument's end, as no rule does: a reply in pieces.
		/// </summary>
		public void Send(byte[] data)
		{
			using(FileStream writer = new FileStream(Path.Combine(Folder, "instrument"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
				writer.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Waits up to a minute for done to hold.
		/// </summary>
		public static void Until(Func<bool> done)
		{
			WaitFor(done, 60);
			Assert.True(done());
		}

		/// <summary>
		/// Waits a while for what the instrument received to end with text, and asserts it.
		/// </summary>
		public void Got(string text)
		{
			WaitFor(() => Received.EndsWith(Escaped(text)), 10);
			Assert.EndsWith(Escaped(text), Received);
		}

		private static void WaitFor(Func<bool> done, int seconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while(!done() && watch.Elapsed.TotalSeconds < seconds)
				Thread.Sleep(10);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);
			socat.Kill();
			socat.WaitForExit();
			server.Join();
			end.Dispose();
			Directory.Delete(Folder, true);
		}
	}
}
