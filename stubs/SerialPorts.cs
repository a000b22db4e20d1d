// Replacement for the outside serial-port library "SerialPorts", which can't be had here.
// It does real serial I/O through Mono's native serial helper (libMonoPosixHelper), the one that
// System.IO.Ports uses, but without the modem-line calls, so a pseudo-terminal works as a port.
// COMn is the tty <SERIALPORTS_TTY><n-1> (default prefix /dev/ttyS).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SerialPorts
{
	public delegate void StrnFunc(string s);
	public delegate void ByteFunc(byte[] b);

	public class WithEvents
	{
		public StrnFunc Error;
		public ByteFunc RxChar;
	}

	public enum LineSpeed
	{
		Baud_110 = 110, Baud_300 = 300, Baud_600 = 600, Baud_1200 = 1200, Baud_2400 = 2400,
		Baud_4800 = 4800, Baud_9600 = 9600, Baud_19200 = 19200, Baud_38400 = 38400,
		Baud_57600 = 57600, Baud_115200 = 115200,
	}

	public enum Parity { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4 }

	public enum ByteSize { Bits_5 = 5, Bits_6 = 6, Bits_7 = 7, Bits_8 = 8 }

	public enum StopBits { StopBit_1 = 0, StopBit_15 = 1, StopBit_2 = 2 }

	public enum Handshake { None, CtsRts, DsrDtr, XonXoff }

	public class PortConfig
	{
		public string PortName;
		public LineSpeed BaudRate = LineSpeed.Baud_9600;
		public Parity Parity = Parity.None;
		public ByteSize DataBits = ByteSize.Bits_8;
		public StopBits StopBits = StopBits.StopBit_1;
		public Handshake FlowCtrl = Handshake.None;
		public bool ReceiveMode;

		public PortConfig(string portName)
		{
			PortName = portName;
		}
	}

	/// <summary>
	/// The native serial calls of libMonoPosixHelper, shared with the USBComm stand-in.
	/// </summary>
	internal static class Native
	{
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int open_serial(string portName);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern bool set_attributes(int fd, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits, System.IO.Ports.Handshake handshake);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int write_serial(int fd, byte[] buffer, int offset, int count, int timeout);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int write_serial(int fd, ref byte buffer, int offset, int count, int timeout);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int read_serial(int fd, byte[] buffer, int offset, int count);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int get_bytes_in_buffer(int fd, int input);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern bool poll_serial(int fd, out int error, int timeout);
		[DllImport("MonoPosixHelper", SetLastError = true)]
		internal static extern int close_serial(int fd);

		/// <summary>
		/// The bytes waiting on fd, or null when none are.
		/// </summary>
		internal static byte[] ReadWaiting(int fd)
		{
			int count = get_bytes_in_buffer(fd, 1);
			if(count <= 0)
				return null;
			byte[] data = new byte[count];
			int read = read_serial(fd, data, 0, count);
			if(read <= 0)
				return null;
			if(read < count)
				Array.Resize(ref data, read);
			return data;
		}
	}

	public class SerialPort
	{
		private readonly WithEvents events;
		private int fd = -1;
		private Thread receiver;

		public PortConfig Cnfg;
		public string ConfigFileName = "";
		public string Fault = "";

		public SerialPort(WithEvents events, string portName)
		{
			this.events = events;
			Cnfg = new PortConfig(portName);
		}

		public bool IsOpen
		{
			get { return fd >= 0; }
		}

		private static string TtyName(int portIndex)
		{
			string prefix = Environment.GetEnvironmentVariable("SERIALPORTS_TTY");
			if(string.IsNullOrEmpty(prefix))
				prefix = "/dev/ttyS";
			return prefix + (portIndex - 1);
		}

		/// <summary>
		/// True when the tty of a name such as "COM3:" exists.
		/// </summary>
		public bool Available(string name)
		{
			int portIndex;
			string number = name.Substring(3).TrimEnd(':');
			return int.TryParse(number, out portIndex) && File.Exists(TtyName(portIndex));
		}

		public bool Open(int portIndex)
		{
			string tty = TtyName(portIndex);
			fd = Native.open_serial(tty);
			if(fd < 0)
			{
				Fault = "ERROR - Cannot open " + tty + ".";
				return false;
			}
			System.IO.Ports.StopBits[] stopBits = { System.IO.Ports.StopBits.One, System.IO.Ports.StopBits.OnePointFive, System.IO.Ports.StopBits.Two };
			System.IO.Ports.Handshake[] handshakes = { System.IO.Ports.Handshake.None, System.IO.Ports.Handshake.RequestToSend, System.IO.Ports.Handshake.None, System.IO.Ports.Handshake.XOnXOff };
			if(!Native.set_attributes(fd, (int)Cnfg.BaudRate, (System.IO.Ports.Parity)Cnfg.Parity, (int)Cnfg.DataBits, stopBits[(int)Cnfg.StopBits], handshakes[(int)Cnfg.FlowCtrl]))
			{
				Close();
				Fault = "ERROR - Cannot set the line settings of " + tty + ".";
				return false;
			}
			receiver = new Thread(Receive);
			receiver.IsBackground = true;
			receiver.Start();
			return true;
		}

		public void Close()
		{
			int closing = fd;
			fd = -1;
			if(closing >= 0)
				Native.close_serial(closing);
			if(receiver != null && receiver != Thread.CurrentThread)
				receiver.Join();
			receiver = null;
		}

		public uint Send(byte[] data, int count)
		{
			if(fd < 0 || Native.write_serial(fd, data, 0, count, -1) != 0)
			{
				Fault = "ERROR - Writing to the serial port.";
				if(events.Error != null)
					events.Error(Fault);
				return 0;
			}
			return (uint)count;
		}

		/// <summary>
		/// Does not wait: data becomes the bytes waiting and their count is returned, 0 when none.
		/// </summary>
		public uint Recv(ref byte[] data)
		{
			byte[] waiting = fd < 0 || Cnfg.ReceiveMode ? null : Native.ReadWaiting(fd);
			if(waiting == null)
				return 0;
			data = waiting;
			return (uint)waiting.Length;
		}

		/// <summary>
		/// While ReceiveMode is on, hands the bytes that arrive to RxChar.
		/// </summary>
		private void Receive()
		{
			int error;
			int port;
			while((port = fd) >= 0)
			{
				if(!Cnfg.ReceiveMode)
				{
					Thread.Sleep(20);
					continue;
				}
				if(!Native.poll_serial(port, out error, 100))
					continue;
				byte[] data = Native.ReadWaiting(port);
				if(data != null && events.RxChar != null)
					events.RxChar(data);
			}
		}
	}

	/// <summary>
	/// The port settings dialog: OK writes the choices into the configuration, Cancel changes
	/// nothing.
	/// </summary>
	public class Settings : Form
	{
		private readonly PortConfig cnfg;
		private readonly ComboBox port = new ComboBox();
		private readonly ComboBox baudRate = new ComboBox();
		private readonly ComboBox parity = new ComboBox();
		private readonly ComboBox dataBits = new ComboBox();
		private readonly ComboBox stopBits = new ComboBox();
		private readonly ComboBox flowCtrl = new ComboBox();

		public Settings(string configFileName, PortConfig cnfg, string[] availablePorts)
		{
			this.cnfg = cnfg;
			Text = "Port Settings";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ClientSize = new System.Drawing.Size(260, 250);

			foreach(string name in availablePorts)
				if(name != null)
					port.Items.Add(name);
			if(!port.Items.Contains(cnfg.PortName))
				port.Items.Add(cnfg.PortName);
			port.SelectedItem = cnfg.PortName;
			AddChoice("Port", port, 0);
			AddChoice("Baud rate", baudRate, 1, Enum.GetValues(typeof(LineSpeed)), cnfg.BaudRate);
			AddChoice("Parity", parity, 2, Enum.GetValues(typeof(Parity)), cnfg.Parity);
			AddChoice("Data bits", dataBits, 3, Enum.GetValues(typeof(ByteSize)), cnfg.DataBits);
			AddChoice("Stop bits", stopBits, 4, Enum.GetValues(typeof(StopBits)), cnfg.StopBits);
			AddChoice("Handshake", flowCtrl, 5, Enum.GetValues(typeof(Handshake)), cnfg.FlowCtrl);

			Button ok = new Button();
			ok.Text = "OK";
			ok.Bounds = new System.Drawing.Rectangle(90, 215, 75, 25);
			ok.Click += new EventHandler(OnOK);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.Bounds = new System.Drawing.Rectangle(175, 215, 75, 25);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void AddChoice(string caption, ComboBox box, int row, Array values = null, object current = null)
		{
			Label label = new Label();
			label.Text = caption;
			label.Bounds = new System.Drawing.Rectangle(10, 13 + row * 33, 80, 20);
			box.DropDownStyle = ComboBoxStyle.DropDownList;
			box.Bounds = new System.Drawing.Rectangle(100, 10 + row * 33, 150, 21);
			if(values != null)
			{
				foreach(object value in values)
					box.Items.Add(value);
				box.SelectedItem = current;
			}
			Controls.Add(label);
			Controls.Add(box);
		}

		private void OnOK(object sender, EventArgs e)
		{
			cnfg.PortName = (string)port.SelectedItem;
			cnfg.BaudRate = (LineSpeed)baudRate.SelectedItem;
			cnfg.Parity = (Parity)parity.SelectedItem;
			cnfg.DataBits = (ByteSize)dataBits.SelectedItem;
			cnfg.StopBits = (StopBits)stopBits.SelectedItem;
			cnfg.FlowCtrl = (Handshake)flowCtrl.SelectedItem;
			DialogResult = DialogResult.OK;
		}
	}
}
