/*
 * Exercises the file side of Device and of the classes that save instrument files on the PC. The
 * tests list directories, read, write and delete instrument files, read free memory, and save
 * files locally with their name and encoding header rewritten. Uploads run in the background, so
 * tests poll them with Line.Until. Saves that would overwrite run through Cancelling, which closes
 * the rename dialog so that the save is abandoned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Hardware;
using Xunit;

namespace Tests
{
	public class FileTests
	{
		/// <summary>
		/// The closing tag is padded with spaces and followed by the OK line; a saved copy keeps
		/// the padded tag but loses the OK line.
		/// </summary>
		const string EndOfFile = "</EPOCH4>                                                  \r\nOK\r\n";
		/// <summary>
		/// Each entry line gives number, name, time, date and note; the listing test answers each
		/// EF request with a FILESIZE in hex, where 400 gives 1024 and 1A2C gives 6700.
		/// </summary>
		const string Directory = "DIR_BEGIN\r\n1 BRIDGE.4CL 10:15 03/04/2005 WELDS 1\r\n2 PIPE.4CL 11:30 03/04/2005 SPOTS 2\r\nDIR_END\r\nOK\r\n";

		/// <summary>
		/// The gauge listing has no sizes or times, so each length is -1 and three empty fields
		/// leave three trailing spaces; a reply without a directory gives an empty list.
		/// </summary>
		[Theory]
		[InlineData(DeviceType.device_epoch4, "ER?", Directory, "BRIDGE.4CL 1024 10:15 03/04/2005 WELDS;PIPE.4CL 6700 11:30 03/04/2005 SPOTS;")]
		[InlineData(DeviceType.device_37dlp, "FILEDIR?", "FILEDIR?\r\nSOBDIR\r\nFNASURVEY1\r\nFNASURVEY2\r\nEOB\r\nOK\r\n", "SURVEY1 -1   ;SURVEY2 -1   ;")]
		[InlineData(DeviceType.device_epoch4, "ER?", "NO DIRECTORY\r\nOK\r\n", "")]
		public void ListsTheDirectory(DeviceType type, string request, string reply, string expected)
		{
			using(Line line = new Line(type, request, reply, "EF 1", "FILESIZE 00000400\r\n", "EF 2", "FILESIZE 00001A2C\r\n"))
			{
				Device device = line.Open();

				string listed = string.Concat(device.DeviceDirectory.Cast<EP4FileInfo>().Select(file =>
					string.Join(" ", file.FullName, file.Length, file.WriteTime, file.WriteDate, file.Note) + ";"));
				Assert.Equal(expected, listed);
			}
		}

		[Fact]
		public void ReadsAFile()
		{
			string file = "FRD 1 OK\r\n<?xml version=\"1.0\"?>\r\n<DATA>1 2 3</DATA>\r\n" + EndOfFile;
			using(Line line = new Line(DeviceType.device_epoch4, "FRD 1", file))
			{
				Device device = line.Open();

				// ReadFile returns the whole reply, header and OK line included, and ReadFileByte
				// returns the same text as ASCII bytes.
				Assert.Equal(file, device.ReadFile(1));
				Assert.Equal(Encoding.ASCII.GetBytes(file), device.ReadFileByte(1));
			}
			using(Line line = new Line(DeviceType.device_mg2, "FNASURVEY1", "SURVEY1 DATA\r\nOK\r\n"))
			{
				Device device = line.Open();

				Assert.Equal("SURVEY1 DATA\r\nOK\r\n", device.ReadMG2File("SURVEY1"));
				// Gauge commands go out padded to 40 characters, and FILEREAD? carries the byte
				// 0x02 before its CRLF.
				Assert.Contains(Line.Escaped("FILEREAD?".PadRight(40) + "\x02\r\n" + "SOBFREAD".PadRight(40) + "\r\n" + "FNASURVEY1".PadRight(40) + "\r\n"), line.Received);
			}
		}

		[Fact]
		public void SavesFilesOnThePC()
		{
			// The folder gets a unique name and is removed with its contents in finally.
			string folder = Path.Combine(Path.GetTempPath(), "saved." + Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(folder);
			try
			{
				EP4File ep4 = new EP4File();
				string text = "FRD 1 OK\r\n<NAME>BRIDGE.TXT</NAME>\r\n" + EndOfFile;
				// The saved name is the given name with a .4CL extension, with the second argument
				// placed before the extension (BRIDGE3.4CL below). The FRD header and the OK line
				// are dropped, the NAME element is rewritten to the saved name, and the returned
				// path is joined with a backslash.
				Assert.Equal(folder + "\\BRIDGE.4CL", ep4.WritetoPC("BRIDGE.TXT", "", folder, text));
				// Saving under an existing name raises the rename dialog; closing it returns null
				// and leaves the first file as it was.
				Assert.Null(Cancelling(() => ep4.WritetoPC("BRIDGE.TXT", "", folder, "FRD 1 OK\r\n<NEW/>\r\n" + EndOfFile)));
				Assert.Equal("<NAME>BRIDGE.4CL</NAME>\r\n" + EndOfFile.Replace("OK\r\n", ""), File.ReadAllText(Path.Combine(folder, "BRIDGE.4CL")));
				Assert.Equal(folder + "\\BRIDGE3.4CL", ep4.WritetoPC("BRIDGE.TXT", "3", folder, text));

				string setup = new string('S', 93), rest = "<DATA/>";
				// The byte form holds an 80-character header ended by CR, 93 setup bytes and then
				// a 12-character file name, which the save replaces with the saved name filled
				// with underscores to eight characters (PIPE____.4CL).
				byte[] data = Encoding.ASCII.GetBytes(new string('H', 80) + "\r" + setup + "OLDNAME1.4CL" + rest + "\r\nOK\r\n");
				ep4.strDevLanguage = "ENGLISH";
				Assert.Equal(folder + "\\PIPE.4CL", ep4.WritetoPCByte("PIPE.4CL", "", folder, data));
				string header = "<?xml version=\"1.0\" encoding=\"windows-1251\"?>".PadRight(80) + "\r";
				// The language sets the encoding written into the header: JAPANESE gives shift-jis
				// for the new TANK.4CL, while the cancelled PIPE.4CL keeps the windows-1251 header
				// of the ENGLISH save.
				ep4.strDevLanguage = "JAPANESE";
				Assert.Null(Cancelling(() => ep4.WritetoPCByte("PIPE.4CL", "", folder, data)));
				Assert.Equal(header + setup + "PIPE____.4CL" + rest + "\r\n", File.ReadAllText(Path.Combine(folder, "PIPE.4CL")));
				ep4.WritetoPCByte("TANK.4CL", "", folder, data);
				Assert.StartsWith("<?xml version=\"1.0\" encoding=\"shift-jis\"?>", File.ReadAllText(Path.Combine(folder, "TANK.4CL")));

				MG2File mg2 = new MG2File();
				// This class saves the text after the FILEREAD? OK line, minus the final OK line,
				// under the trimmed name with .txt. A save to an existing name is refused when its
				// dialog is closed, and so is an empty name.
				Assert.True(mg2.WritetoPC(folder, "SURVEY1 ", "FILEREAD? OK\r\nTHICKNESS 1.00\r\nOK\r\n"));
				Assert.Equal("THICKNESS 1.00\r\n", File.ReadAllText(Path.Combine(folder, "SURVEY1.txt")));
				Assert.False(Cancelling(() => mg2.WritetoPC(folder, "SURVEY1", "THICKNESS 3.00\r\n")));
				Assert.Equal("THICKNESS 1.00\r\n", File.ReadAllText(Path.Combine(folder, "SURVEY1.txt")));
				Assert.False(mg2.WritetoPC(folder, "", "THICKNESS 2.00\r\n"));
				// BRIDGE.4CL, BRIDGE3.4CL, PIPE.4CL, TANK.4CL and SURVEY1.txt; the cancelled and
				// refused saves add nothing.
				Assert.Equal(5, System.IO.Directory.GetFiles(folder).Length);
			}
			finally
			{
				System.IO.Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Runs save, closing the rename dialog that it shows, as a user's Cancel does.
		/// </summary>
		static T Cancelling<T>(Func<T> save)
		{
			// A Windows Forms timer ticks only while a message loop runs, which the dialog shown
			// by save provides; every 200 ms it closes all open forms, and it is disposed once
			// save returns.
			using(System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
			{
				timer.Interval = 200;
				timer.Tick += delegate
				{
					foreach(System.Windows.Forms.Form dialog in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
						dialog.Close();
				};
				timer.Start();
				return save();
			}
		}

		/// <summary>
		/// A file number of 0 starts the upload with FWE, a nonzero one with FILEOVERWRITE and the
		/// number; too little memory stops the upload before either is sent.
		/// </summary>
		[Theory]
		[InlineData(0, "00010000", "FWE \r\n")]
		[InlineData(3, "00010000", "FILEOVERWRITE 3\r\n")]
		[InlineData(0, "00000010", null)]
		public void WritesAFileToAnEpoch(int number, string memory, string command)
		{
			// The free-memory reply is hex: 00010000 is 65536, enough for this file of about 1 KB,
			// while 00000010 is 16 and ends in NOT_ENOUGH_MEM.
			using(Line line = new Line(DeviceType.device_epoch4, "MEMAVAILABLE?", "MEMAVAILABLE " + memory + "\r\n", "</EPOCH4>", "OK\r\n"))
			{
				Device device = line.Open();
				string body = string.Concat(Enumerable.Repeat("<LINE>0123456789</LINE>\r\n", 40)) + "</EPOCH4>";
				// The header declares encoding x; the upload must send a header without the
				// encoding attribute, padded to 80 characters.
				string path = line.Write("SETUP.4CL", Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"x\"?>".PadRight(80) + "\r\n" + body));
				device.nFileSize = new FileInfo(path).Length;

				// WriteFile returns before the upload ends, so the test polls UploadCompleted and
				// records the first nonzero UploadProgres. Progress must start between 1 and 20
				// and end near 100.
				Assert.True(device.WriteFile(path, number));
				double first = double.NaN;
				Line.Until(() =>
				{
					if(double.IsNaN(first) && device.UploadProgres > 0)
						first = device.UploadProgres;
					return device.UploadCompleted;
				});

				if(command == null)
				{
					Assert.False(device.UploadRet);
					Assert.Equal(Device.ERROR_FLAG.NOT_ENOUGH_MEM, device.LastError);
					Assert.DoesNotContain("FWE", line.Received);
					return;
				}
				Assert.True(device.UploadRet);
				Assert.Contains(Line.Escaped("MEMAVAILABLE? \r\n" + command + "<?xml version=\"1.0\"?>".PadRight(80) + "\r\n" + body), line.Received);
				Assert.InRange(first, 1, 20);
				Assert.InRange(device.UploadProgres, 99, 100);
			}
		}

		[Fact]
		public void WritesAFileToAGauge()
		{
			using(Line line = new Line(DeviceType.device_37dlp))
			{
				Device device = line.Open();
				string path = line.Write("SURVEY1.txt", Encoding.ASCII.GetBytes("LINE1\r\nLINE2\r\n"));

				Assert.True(device.WriteFile(path));
				Line.Until(() => device.UploadCompleted);
				Assert.True(device.UploadRet);
				// The gauge upload sends FILEWRITE= followed by the file's lines.
				line.Got("FILEWRITE=LINE1\r\nLINE2\r\n");
			}
		}

		[Theory]
		[InlineData("OK\r\n", true)]
		[InlineData(null, false)]
		public void DeletesAFile(string reply, bool deleted)
		{
			// Without a rule, nothing answers FILEDELETE, so DeleteFile returns false, though the
			// command is still sent.
			string[] rules = reply == null ? new string[0] : new[] { "FILEDELETE 2", reply };
			using(Line line = new Line(DeviceType.device_epoch4, rules))
			{
				Device device = line.Open();
				device.Clear();

				Assert.Equal(deleted, device.DeleteFile(2));
				line.Got("FILEDELETE 2\r\n");
			}
		}

		[Fact]
		public void ReadsTheFreeMemory()
		{
			// 0001F400 hex is 128000, while the gauge's MEMORY? reply counts free bytes in
			// decimal.
			using(Line line = new Line(DeviceType.device_epoch4, "MEMAVAILABLE?", "MEMAVAILABLE 0001F400\r\n"))
				Assert.Equal(128000, line.Open().DeviceAvailableMem());
			using(Line line = new Line(DeviceType.device_mg2, "MEMORY?", "123456 BYTES FREE\r\nOK\r\n"))
				Assert.Equal(123456, line.Open().ReadMG2AvailableMem());
		}
	}
}
