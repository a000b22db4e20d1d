using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Hardware;
using Xunit;

namespace Tests
{
	public class ToolTests
	{
		/// <summary>
		/// The OK line padded to 45 characters ends a write of editable parameters, as the expected
		/// traffic below shows; the parameters test's rule answers it with OK.
		/// </summary>
		static readonly string ParametersEnd = "OK".PadRight(45);
		/// <summary>
		/// The same kind of end line for a DGS probe library write, padded to 87 characters.
		/// </summary>
		static readonly string LibraryEnd = "OK".PadRight(87);
		/// <summary>
		/// The reply to PE?: the library text with its OK padded to 89 characters, then CRLF.
		/// </summary>
		static readonly string Library = "PROBE DGS1\r\nOK".PadRight(89) + "\r\n";

		[Fact]
		public void ReadsAndWritesEditableParameters()
		{
			string parameters = "GAIN 20.0\r\nRANGE 50.0\r\n" + ParametersEnd + "\r\n";
			using(Line line = new Line(DeviceType.device_epoch4, "EP?", parameters, ParametersEnd, "OK\r\n"))
			{
				Device device = line.Open();

				Assert.Equal(parameters, device.ReadEditableParameter());
				Assert.True(device.WriteEditableParameter("GAIN 30.0\r\nRANGE 60.0\r\n"));
				// A write goes out as "EP \r\n", then the new text, then the padded end line.
				line.Got("EP \r\nGAIN 30.0\r\nRANGE 60.0\r\n" + ParametersEnd + "\r\n");
			}
		}

		/// <summary>
		/// With "UT mm" the PE? reply comes back as the library. With "UT us" the library's error
		/// text comes back instead, even though a PE? rule exists.
		/// </summary>
		[Theory]
		[InlineData("UT mm\r\n", null)]
		[InlineData("UT us\r\n", "ER: us UNITS")]
		public void ReadsTheDGSProbeLibrary(string units, string answer)
		{
			using(Line line = new Line(DeviceType.device_epoch4plus, "UT?", units, "PE?", Library))
				Assert.Equal(answer ?? Library, line.Open().ReadDGSProbeLibrary());
		}

		[Fact]
		public void WritesTheDGSProbeLibrary()
		{
			using(Line line = new Line(DeviceType.device_epoch4, LibraryEnd, "OK\r\n"))
			{
				Assert.True(line.Open().WriteDGSProbeLibrary("PROBE DGS2\r\n"));
				line.Got("PE \r\nPROBE DGS2\r\n" + LibraryEnd + "\r\n");
			}
		}

		/// <summary>
		/// A 320 x 240 black and white BMP file: 9662 bytes, an Epoch 4's screen.
		/// </summary>
		static byte[] Screen()
		{
			// Header sizes: a 14-byte file header, a 40-byte info header and two 4-byte palette
			// entries make the pixel offset 62. Each row is 320 pixels at 1 bit, which is 40
			// bytes, and 240 rows make 9600 bytes. 62 + 9600 = 9662.
			MemoryStream bmp = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(bmp);
			writer.Write(Encoding.ASCII.GetBytes("BM"));
			foreach(int value in new[] { 9662, 0, 62, 40, 320, 240 })
				writer.Write(value);
			writer.Write((short)1);
			writer.Write((short)1);
			// No compression, 9600 bytes of image, 2835 pixels per metre each way and 2 colours,
			// then the palette: black (0) and white (0xFFFFFF).
			foreach(int value in new[] { 0, 9600, 2835, 2835, 2, 0, 0, 0xFFFFFF })
				writer.Write(value);
			writer.Write(new byte[9600]);
			return bmp.ToArray();
		}

		[Fact]
		public void TakesAScreenCapture()
		{
			byte[] screen = Screen();
			using(Line line = new Line(DeviceType.device_epoch4, "SNAPSHOT?", "@screen"))
			{
				// Only the first 4000 of the 9662 bytes go into the file named screen; the rest is
				// sent from the instrument's end below.
				line.Write("screen", screen.Take(4000).ToArray());
				Device device = line.Open();

				Assert.True(device.SnapShot());
				// The rest comes in pieces, each after a pause of a few polls.
				for(int at = 4000; at < screen.Length; at += 1000)
				{
					System.Threading.Thread.Sleep(450);
					// Pieces start at 4000, 5000 and so on up to 9000, which makes six sends; the
					// last one carries 662 bytes.
					line.Send(screen.Skip(at).Take(1000).ToArray());
				}
				Line.Until(() => device.UploadCompleted);
				Assert.True(device.UploadRet);
				Assert.Equal(100, device.UploadProgres);
				Assert.Equal(new System.Drawing.Size(320, 240), device.GetBmp().Size);
			}
		}

		[Fact]
		public void ReadsTheLanguageAndClearsTheDatabase()
		{
			using(Line line = new Line(DeviceType.device_epoch4, "LE?", "LE ENGLISH\r\n", "DY=MEM", "DY MEM\r\n"))
			{
				Device device = line.Open();

				Assert.Equal("LE ENGLISH\r\n", device.GetLanguage());
				Assert.Equal("DY MEM\r\n", device.ClearDatabase());
				// Clearing sends DY=SPLIT three times and MR=DATABASE, none of which has a rule.
				// It then sends DY=MEM, and ClearDatabase returns that command's reply.
				line.Got("DY=SPLIT\r\nDY=SPLIT\r\nDY=SPLIT\r\nMR=DATABASE\r\nDY=MEM\r\n");
			}
		}

		[Fact]
		public void ReadsTheTransducerList()
		{
			string list = "XDCRLIST?\r\nD790,D791,D797\r\nOK\r\n";
			using(Line line = new Line(DeviceType.device_37dlp, "XDCRLIST?", list))
				Assert.Equal(list, line.Open().ReadTransducerList());
		}

		[Fact]
		public void ReadsAndWritesAppSetups()
		{
			// Each entry is AS and a three-digit number, then the name padded to 16 characters;
			// EOB ends the list.
			string directory = "APPSUDIR?\r\nSOBAPP_DIR\r\nAS001" + "STEEL".PadRight(16) + "\r\nAS002" + "PLASTIC".PadRight(16) + "\r\nEOB\r\nOK\r\n";
			using(Line line = new Line(DeviceType.device_37dlp, "APPSUDIR?", directory, "APPSUREAD=1", "APPSUREAD=1\r\nVELOCITY 0.2330\r\nOK\r\n"))
			{
				Device device = line.Open();

				Assert.Equal(new[] { "STEEL", "PLASTIC" }, device.DeviceAppSetupDir.Cast<EP4FileInfo>().Select(file => file.FullName.Trim()));
				Assert.Equal("APPSUREAD=1\r\nVELOCITY 0.2330\r\nOK\r\n", device.ReadAppSetup("APPSUREAD=1"));

				string setup = string.Concat(Enumerable.Range(1, 30).Select(i => "SETUP LINE " + i + "\r\n"));
				Assert.True(device.WriteAppSetup(line.Write("steel.txt", Encoding.ASCII.GetBytes(setup))));
				System.Threading.Thread.Sleep(100);
				List<double> progress = new List<double>();
				Line.Until(() =>
				{
					progress.Add(device.UploadProgres);
					return device.UploadCompleted;
				});

				Assert.True(device.UploadRet);
				// The file's 30 lines must follow APPSUWRITE= directly, with no APPSUWRITE rule
				// needed for UploadRet to be true.
				line.Got("APPSUWRITE=" + setup);
				// Every polled progress value must lie in 0..100 and never fall. The first must be
				// 0, and at least one must fall between 10 and 80, so the upload is seen partway.
				Assert.All(progress, value => Assert.InRange(value, 0, 100));
				Assert.Equal(progress.OrderBy(value => value), progress);
				Assert.Equal(0, progress.First());
				Assert.Contains(progress, value => value > 10 && value < 80);
			}
		}

		[Fact]
		public void ReadsAndWritesCustomLanguages()
		{
			// After the 16-character name come six characters of gauge series, two of font id, two
			// of special character table version and one of write access: "V1.00 ", "01", "02",
			// "C".
			string directory = "LANGUAGEFILEDIR?\r\nSOBLANGUAGE_DIR\r\nLFD" + "GERMAN".PadRight(16) + "V1.00 0102C\r\nEOB\r\nOK\r\n";
			string language = "LANGUAGEFILEREAD=GERMAN\r\nHELLO=HALLO\r\nOK\r\n";
			using(Line line = new Line(DeviceType.device_35dl, "LANGUAGEFILEDIR?", directory, "LANGUAGEFILEREAD=GERMAN", language))
			{
				Device device = line.Open();

				CThkLanguageInfo info = (CThkLanguageInfo)device.DeviceCustomLangDir.Cast<object>().Single();
				Assert.Equal(new[] { "GERMAN", "V1.00 ", "01", "02", "C" }, new[] { info.Name.Trim(), info.GageSeries, info.CharacterFontId, info.SpecialCharTbaleVersion, info.WriteAccess });
				Assert.Equal(language, device.ReadLanguageFile("LANGUAGEFILEREAD=GERMAN"));
				Assert.True(device.UploadRet);

				Assert.True(device.WriteLanguageFile(line.Write("german.txt", Encoding.ASCII.GetBytes("HELLO=GUTEN TAG\r\n"))));
				Line.Until(() => device.UploadCompleted);
				Assert.True(device.UploadRet);
				line.Got("LANGUAGEFILEWRITE=HELLO=GUTEN TAG\r\n");
			}
		}

		/// <summary>
		/// A packet: the command word, the 4-byte big-endian address, then the data.
		/// </summary>
		static string Packet(string command, int address, string data)
		{
			// For example, address 0x21003A becomes the characters 0x00, 0x21, 0x00, 0x3A.
			return command + (char)(address >> 24) + (char)((address >> 16) & 0xFF) + (char)((address >> 8) & 0xFF) + (char)(address & 0xFF) + data;
		}

		/// <summary>
		/// Packets are "address:first byte:count", in hex, of the file's data.
		/// </summary>
		[Theory]
		[InlineData(120, true, "210000:0:74 21003A:74:4 21003C:78:0")]
		[InlineData(364, true, "210000:0:F4 21007A:F4:74 2100B4:168:4 2100B6:16C:0")]
		[InlineData(100, false, "210000:0:64")]
		public void UploadsFirmwarePackets(int size, bool answered, string packets)
		{
			string data = new string(Enumerable.Range(0, size).Select(i => (char)('a' + i % 26)).ToArray());
			// Without the LOAD rule the instrument never answers, and only the first packet is
			// expected, with UploadRet false.
			using(Line line = new Line(DeviceType.device_mg2, answered ? new[] { "LOAD", "LOAD\r\n" } : new string[0]))
			{
				Device device = line.Open();
				device.TimeOut = 50;

				Assert.True(device.SendMG2File(line.Write("firmware.bin", Encoding.ASCII.GetBytes(data)), false));
				Line.Until(() => device.UploadCompleted);

				Assert.Equal(answered, device.UploadRet);
				// For 120 bytes this expects 116 (0x74) bytes at 0x210000, 4 bytes at 0x21003A and
				// an empty packet at 0x21003C. The address grows by half the bytes sent (0x3A =
				// 116 / 2), and for 364 bytes the first packet carries 244.
				string sent = string.Concat(packets.Split(' ').Select(packet => packet.Split(':').Select(value => Convert.ToInt32(value, 16)).ToArray())
					.Select(packet => Packet("LOAD", packet[0], data.Substring(packet[1], packet[2]))));
				line.Got(sent);
			}
		}

		[Fact]
		public void SendsCommands()
		{
			using(Line line = new Line(DeviceType.device_mg2, "MEMORY?", "123 FREE\r\nOK\r\n", "FILEDIR?", "SOBDIR\r\nOK\r\n", "TYPE", "TYPE MG2\r\n"))
			{
				Device device = line.Open();
				string sent;

				// The line receives "MEMORY?\r\n" (upper-cased, with CRLF added), yet sent comes
				// back as passed. With the third argument true, sent includes the CRLF.
				Assert.True(device.SendCommand("memory?", out sent, false, false));
				Assert.Equal("memory?", sent);
				Assert.Equal("123 FREE\r\nOK\r\n", device.GetResponce("OK"));

				Assert.True(device.SendCommand("FILEDIR?", out sent, true, false));
				Assert.Equal("FILEDIR?\r\n", sent);
				Assert.Equal(Encoding.ASCII.GetBytes("SOBDIR\r\nOK\r\n"), device.GetByteResponce("OK"));

				Assert.True(device.SendCommand("TYPE", out sent, false, false));
				// TYPE's reply is not read by a call here; the test polls the receive buffer until
				// it holds it.
				Line.Until(() => device.GetReceiveBuffer() == "TYPE MG2\r\n");

				// The same 60 words, 0x4100 to 0x413B, as hex text and as 120 bytes, each word
				// high byte first.
				string words = string.Join(" ", Enumerable.Range(0x4100, 60).Select(word => word.ToString("X4")));
				string bytes = string.Concat(Enumerable.Range(0x4100, 60).Select(word => "" + (char)(word >> 8) + (char)(word & 0xFF)));
				// With the fourth argument true the commands go out as packets. READ sends only
				// the address, and DUMP sends the count 0x20 as two bytes. WRIT's 120 bytes split
				// into 116 at 0x1000 and 4 at 0x103A, as in the firmware upload.
				Assert.True(device.SendCommand("READ 1000", out sent, false, true));
				Assert.True(device.SendCommand("DUMP 1000 20", out sent, false, true));
				Assert.True(device.SendCommand("WRIT 1000 " + words, out sent, false, true));
				line.Got("MEMORY?\r\nFILEDIR?\r\nTYPE\r\n" + Packet("READ", 0x1000, "") + Packet("DUMP", 0x1000, "\x00\x20")
					+ Packet("WRIT", 0x1000, bytes.Substring(0, 116)) + Packet("WRIT", 0x103A, bytes.Substring(116)));
			}
		}
	}
}
