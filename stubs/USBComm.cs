// Stand-in for the outside USB driver library "USBComm": the real one drives a Windows USB
// device driver that Linux lacks. This one carries the instrument's USB pipes over the tty named
// by the setting USBCOMM_TTY (unset: no USB instrument is there), with the native serial calls of
// the SerialPorts replacement. Writes go to pipe 2, reads come from pipe 134 of that one tty.
using System;
using SerialPorts;

namespace USBComm
{
	public class USBPort
	{
		private int fd = -1;
		private int productID;

		public void SetProductID(int id)
		{
			productID = id;
		}

		public bool OpenUSBDevice()
		{
			string tty = Environment.GetEnvironmentVariable("USBCOMM_TTY");
			if(string.IsNullOrEmpty(tty) || fd >= 0)
				return fd >= 0;
			fd = Native.open_serial(tty);
			if(fd >= 0 && !Native.set_attributes(fd, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, System.IO.Ports.Handshake.None))
				CloseUSBDevice();
			return fd >= 0;
		}

		public bool IsUSBOpen()
		{
			return fd >= 0;
		}

		public void CloseUSBDevice()
		{
			if(fd >= 0)
				Native.close_serial(fd);
			fd = -1;
		}

		/// <summary>
		/// Writes the text, one byte a character; the count written, or -1 on failure.
		/// </summary>
		public int WriteUSBPipe(int pipe, string text)
		{
			byte[] data = new byte[text.Length];
			for(int i = 0; i < text.Length; ++i)
				data[i] = (byte)text[i];
			return data.Length == 0 ? 0 : WriteByteUSBPipe(pipe, ref data[0], data.Length);
		}

		public int WriteByteUSBPipe(int pipe, ref byte first, int count)
		{
			if(fd < 0 || Native.write_serial(fd, ref first, 0, count, -1) != 0)
				return -1;
			return count;
		}

		/// <summary>
		/// The bytes that arrive within timeout milliseconds, or null when none do.
		/// </summary>
		public byte[] GetCharUSBData(int pipe, int timeout)
		{
			int error;
			if(fd < 0 || !Native.poll_serial(fd, out error, timeout))
				return null;
			return Native.ReadWaiting(fd);
		}
	}
}
