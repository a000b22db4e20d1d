/*
 * Drives a set of devices over a serial or USB link through one Comm object. The constructor picks
 * the link type, product ID and tool list from a requested device type, masked by a configuration
 * key read from the registry, and opens the port. InitDevice then identifies the device through
 * text queries and creates the collections that the directory properties later refill. Reads and
 * short writes run on the caller's thread, while snapshots and file uploads start a worker thread
 * that reports through the public UploadCompleted and UploadRet fields and the counters behind
 * UploadProgres. Most methods switch on the stored device type, and many save CommPtr's timeout,
 * terminator or end-of-reply marker for one exchange and then restore it. Failures go into a
 * single error field that LastError returns and resets.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using Profile;
using SerialPorts;
using PANGAGEFTPLib;




namespace Hardware
{
	public class Device
	{
		/// <summary>
		/// Product IDs handed to a USBCommPort as ProducID when the constructor chooses USB;
		/// serially linked types get no ID.
		/// </summary>
		public enum DeviceID
		{
			EPOCH4PLUS_PRODUCT_ID	= 100,
			EPOCHLT_PRODUCT_ID		= 106,
			DMG2_PRODUCT_ID		= 104,
			D35DL_PRODUCT_ID		= 108
		};

		#region INTERFACE Declarations
		/// <summary>
		/// The DispId attributes give each of the nine methods a fixed dispatch number for
		/// late-bound COM callers.
		/// </summary>
		public interface Device_Interface
		{
			[DispId(1)] bool ConfigComm();
			[DispId(2)] bool InitDevice();
			[DispId(3)] bool CloseDevice();
			[DispId(4)] String ReadFile(int nIndex);
			[DispId(5)] int DeviceAvailableMem();
			[DispId(6)] bool WriteFile(String strFileName);
			[DispId(7)] bool DeleteFile(int nIndex);
			[DispId(8)] double UploadProgres();
			[DispId(9)] bool InitDeviceUpgrade();

		}
		#endregion	

		#region public enum Devices.
		/// <summary>
		/// Codes for the single error field; numbering starts at 0 for NO_ERROR and rises by one
		/// per member, so ERROR_UNSPORTED is 6.
		/// </summary>
		public enum ERROR_FLAG:int
		{
			NO_ERROR = 0,
			NOT_ENOUGH_MEM,
			ERROR_WRITING,
			ERROR_INIT_DEVICE,
			ERROR_OPEN_PORT,
			ERROR_OPEN_FILE,
			ERROR_UNSPORTED,
		};
	
		#endregion
		#region  public class Variables.

		/// <summary>
		/// Created only at the end of a constructor that runs through; it stays null when
		/// construction returns early.
		/// </summary>
		public ManualResetEvent eventReadBuf;
		/// <summary>
		/// Results of background jobs: every worker shown here assigns UploadRet before it sets
		/// UploadCompleted to true, so a polling caller should read UploadRet only after
		/// UploadCompleted turns true.
		/// </summary>
		public bool	UploadRet;
		public bool UploadCompleted;
		/// <summary>
		/// Set by the caller before WriteFile; UploadFile compares the device's free memory against
		/// it for the device_epoch* types and uses it as its own buffer size for the gage types.
		/// </summary>
		public long nFileSize;
		


		#endregion

		#region private class variables.

		/// <summary>
		/// Registry config key, held in the range 0 to 0xFFFFF; in the constructor its bits mask
		/// the requested device type.
		/// </summary>
		private long lConfig;

		private DeviceType typeDevice=DeviceType.device_unknown; 
		/// <summary>
		/// Maps tool display names to DeviceTools values; DeviceToolCapable searches only the
		/// values.
		/// </summary>
		private Hashtable htDeviceCapability;
		private ERROR_FLAG error=ERROR_FLAG.NO_ERROR;
		private String strDeviceName = "Unknown Device";
		private String strDeviceVersion = "";
		/// <summary>
		/// End-of-reply marker used by the snapshot readers; only the directory readers and
		/// ReadGageLanguageFile assign it, so it holds "OK" or "OK\r\n" from whichever ran last and
		/// is null before any of them has run.
		/// </summary>
		private String strOK;
		private String strUploadFile;
		private int nUploadFileNum;
		private Bitmap	bmp;
		private int nIds;
		/// <summary>
		/// Expected snapshot byte count and the progress total for a snapshot; SnapShot resets it
		/// for each known type.
		/// </summary>
		private int PicSize=38518;
		/// <summary>
		/// Chosen by SendMG2File; selects the start address and the kind of final wait in
		/// WriteMG2File.
		/// </summary>
		private bool bMonitorFlag=false;
		/// <summary>
		/// Set during init when the FTPINFO reply holds the FTPFREAD ... 01 entry after its first
		/// character; ReadMG2File then sends the longer request with a format line.
		/// </summary>
		private bool bFTBClass=false;
		/// <summary>
		/// Total and sent byte counts read by UploadProgres; workers and snapshot readers update
		/// nUploadedLength while they run.
		/// </summary>
		private long nUploadFileLength;
		private long nUploadedLength;

		private Comm CommPtr;

		private EP4FileInfoCollection EP4FileInfoCol;
		private EP4FileInfoCollection TransducerInfoCol;
		private EP4FileInfoCollection CustomLanguageInfoCol;
		private CThkLangInfoCollection CustomLangInfoCol;
		private FTPPacketClass ftpPacket;
		/// <summary>
		/// Lines of the FTPINFO reply with element 0 replaced by a one-character marker, or a
		/// one-element array for the 36dlp type; null until an init fills it.
		/// </summary>
		private string[] strFTPInfo;
	
		#endregion

		#region public class Functions.
	
		// Constructor
		public Device(DeviceType nDeviceType, String strComm)
		{
			// retrieve write config key
			RegistryProfile regWinDrvr = new RegistryProfile(true);
			
			// The Options value must be at least six characters long to be parsed: "12345" gives a
			// key of 0 and "001234" gives 1234, while a non-numeric value of six or more
			// characters makes long.Parse throw before the try block.
			string strKey = (String)regWinDrvr.GetValue("Config", "Options");
			if(strKey.Length < 6) { lConfig = 0; }
			else { lConfig = long.Parse(strKey); }
			// Keys above 0x0FFFFF (1,048,575) are reset to 0, and a key of 0 masks every requested
			// type away.
			if(lConfig > 0x0fffff) { lConfig = 0; } 

			htDeviceCapability = new Hashtable();
			string strTerminator = "\r\n";
			try
			{	
				
				// With a port string shorter than three characters construction stops here, so no
				// comm object is made, no tool is listed and eventReadBuf stays null.
				if(strComm.Length < 3) 
					return;

				// A bitwise AND keeps only the type bits that the key allows; a masked value that
				// matches none of the cases reaches default, records ERROR_UNSPORTED and returns
				// with no comm object.
				nDeviceType = nDeviceType & (DeviceType)(lConfig);
				switch(nDeviceType)
				{				
					// The four device_epoch* types share one tool list; the nested switch gives
					// USB only to device_epoch4plus and device_epochlt, and the others use the
					// serial port named by strComm.
					case DeviceType.device_epoch4:
					case DeviceType.device_epoch4plus:
					case DeviceType.device_epochlt:
					case DeviceType.device_epoch4b:
				
						{
							switch (nDeviceType)
							{
								case DeviceType.device_epoch4plus:
									CommPtr = new USBCommPort();
									CommPtr.ProducID = (long)DeviceID.EPOCH4PLUS_PRODUCT_ID;
									break;
								case DeviceType.device_epochlt:
									CommPtr = new USBCommPort();
									CommPtr.ProducID = (long)DeviceID.EPOCHLT_PRODUCT_ID;
									break;
								default:
									CommPtr = new SerialComm(strComm);
									break;
							}

							// Check Response Term for older Epochs
							CommPtr.SetCmdTerminator(strTerminator);

							typeDevice = nDeviceType;

							htDeviceCapability.Add("Upgrade Device Software", DeviceTools.DevTools_UpgradeDeviceSoftware);
							htDeviceCapability.Add("Receive Editable Parameters", DeviceTools.DevTools_EditableParameters);
							htDeviceCapability.Add("Transmit Editable Parameters", DeviceTools.DevTools_TransmitEditableParameters);
							htDeviceCapability.Add("Database Backup", DeviceTools.DevTools_DatabaseBackup);
							htDeviceCapability.Add("Database Restore", DeviceTools.DevTools_DatabaseRestore);
							htDeviceCapability.Add("DGS Probe Library", DeviceTools.DevTools_DGSProbeLibrary);
							htDeviceCapability.Add("Screen Capture", DeviceTools.DevTools_ScreenCapture);
							break;	
						}
					case DeviceType.device_36dlp:
					case DeviceType.device_37dlp:
						// The gage types need this packet helper, because SendCommand and SendFile
						// call its parsing methods later.
						ftpPacket = new FTPPacketClass();
						if(ftpPacket == null)
						{
							Exception err = new Exception("Cannot create PanGageFTP.DLL");
							throw err;
						}
						CommPtr = new SerialComm(strComm);
						
						// Check Response Term for Gage
						strTerminator = "\r\n";
						CommPtr.SetCmdTerminator(strTerminator);

						typeDevice = nDeviceType;
						htDeviceCapability.Add("Update Transducer Table", DeviceTools.DevTools_UpdateTransducerTable);
						break;
					case DeviceType.device_mg2:
					
						ftpPacket = new FTPPacketClass();
						if(ftpPacket == null)
						{
							Exception err = new Exception("Cannot create PanGageFTP.DLL");
							throw err;
						}

						// The mg2 type talks over USB with its own product ID and gets a two-tool
						// list.
						CommPtr = new USBCommPort();
						CommPtr.ProducID = (long)DeviceID.DMG2_PRODUCT_ID;
						
						// Check Response Term for Gage
						strTerminator = "\r\n";
						CommPtr.SetCmdTerminator(strTerminator);

						typeDevice = nDeviceType;
						htDeviceCapability.Add("Upgrade Device Software", DeviceTools.DevTools_MG2UpgradeDeviceSoftware);
						htDeviceCapability.Add("Screen Capture", DeviceTools.DevTools_ScreenCapture);
						break;
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:						
						ftpPacket = new FTPPacketClass();
						if(ftpPacket == null)
						{
							Exception err = new Exception("Cannot create PanGageFTP.DLL");
							throw err;
						}
						
						// All three 35 types share one USB product ID and a four-tool list that
						// adds the transducer table and custom language tools.
						CommPtr = new USBCommPort();
						CommPtr.ProducID = (long)DeviceID.D35DL_PRODUCT_ID;
						
						// Check Response Term for Gage
						strTerminator = "\r\n";
						CommPtr.SetCmdTerminator(strTerminator);
						
						typeDevice = nDeviceType;
						htDeviceCapability.Add("Upgrade Device Software", DeviceTools.DevTools_MG2UpgradeDeviceSoftware);
						htDeviceCapability.Add("Screen Capture", DeviceTools.DevTools_ScreenCapture);
						htDeviceCapability.Add("Update Transducer Table", DeviceTools.DevTools_UpdateTransducerTable);
						htDeviceCapability.Add("Custom Language", DeviceTools.DevTools_CustomLanguage);
						break;
					case DeviceType.device_25p:
					case DeviceType.device_25dlp:
					case DeviceType.device_25hpdlp:
					case DeviceType.device_25mmdlp:
						ftpPacket = new FTPPacketClass();
						if(ftpPacket == null)
						{
							Exception err = new Exception("Cannot create PanGageFTP.DLL");
							throw err;
						}

						// The device_25 series uses the serial port and gets three tools, but
						// InitDevice and CloseDevice have no case for these types.
						CommPtr = new SerialComm(strComm);

						// Check Response Term for Gage
						strTerminator = "\r\n";
						CommPtr.SetCmdTerminator(strTerminator);

						typeDevice = nDeviceType;
						htDeviceCapability.Add("Upgrade Device Software", DeviceTools.DevTools_MG2UpgradeDeviceSoftware);
						htDeviceCapability.Add("Screen Capture", DeviceTools.DevTools_ScreenCapture);
						htDeviceCapability.Add("Update Transducer Table", DeviceTools.DevTools_UpdateTransducerTable);
						break;
					default:
						error = ERROR_FLAG.ERROR_UNSPORTED;
						return;					
				}

				// The port is opened with a short 200 timeout, and the caller's value is put back
				// afterwards. The result of OpenDevice is not checked here; a port that did not
				// open shows up through LastError and through InitDevice returning false.
				int nSaveTO = CommPtr.TimeOut;
				CommPtr.TimeOut = 200;

				OpenDevice();

				CommPtr.TimeOut = nSaveTO;

				eventReadBuf = new ManualResetEvent(false);
			}
			catch(Exception er)
			{
				string strErr = "Error: ";
				strErr+=er.Message;
				strErr+=" Line: ";
				strErr+=er.Source;
				// Any exception raised in the try block reaches the caller of the constructor.
				throw er;
			}
		}
		/// <summary>
		/// Because the search runs over values, this answers whether any listed tool name maps to
		/// dtTool; the lists built above hold at most seven entries.
		/// </summary>
		public bool DeviceToolCapable(DeviceTools dtTool)
		{
			return htDeviceCapability.ContainsValue(dtTool);
		}
		/// <summary>
		/// Setting the key after construction changes only the stored number; the link and the tool
		/// list chosen in the constructor stay as they are.
		/// </summary>
		public long ConfigKey
		{
			get
			{
				return lConfig;
			}
			set
			{
				lConfig = value;
			}
		}

		/// <summary>
		/// Reports -1 when there is no comm object, as after a short port string or an unsupported
		/// type; a write is ignored in that case.
		/// </summary>
		public int TimeOut
		{
			get
			{
				if(CommPtr != null)
					return CommPtr.TimeOut;
				else
					return -1;
			}
			set
			{
				if(CommPtr != null)
					CommPtr.TimeOut = value;
			}
		}

		//	Name:			ConfigComm()
		//	Description:	Open Config Comm dialog to figure out the correct comm settings 
		//					to talk to Device.
		//  Arguments:		None
		//	Return:			If op was successful then the return value is true 
		//						else the return value is false.
		public bool ConfigComm()
		{
			bool bRet = false;
			
			// Only device_epoch4, device_epoch4b, 36dlp and 37dlp open the comm settings dialog;
			// the two USB device_epoch* types report success without it, and every other type,
			// including the USB gage types, returns false.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
					
				case DeviceType.device_epoch4b:
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
					CommPtr.Config();
					bRet = true;
					break;
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
					bRet = true;
					break;
			}
			
			return bRet;
		}


		//	Name:			InitDevice()
		//	Description:	Verify is the device is ready to communicate with the comm port,
		//					if not we will open the config dialog for user to corectly config the comm port.
		//  Arguments:		None
		//	Return:			If op was successful then the return value is true 
		//						else the return value is false.
		public bool InitDevice()
		{
			bool bRet = false;
			try
			{
				// A port that is not open fails at once with ERROR_OPEN_PORT, and no
				// identification query is sent.
				if(CommPtr.IsOpen)	// did we open the comm port?
				{
					int nSaveTO = CommPtr.TimeOut;
					// Identification runs with a timeout of 40 and five read retries, raised to
					// 200 for the older device_epoch* types. Both settings are restored before the
					// method returns normally.
					CommPtr.TimeOut = 40;
					int nSaveReadingRetray = CommPtr.ReadingRetray;
					CommPtr.ReadingRetray = 5;

					// Types with no case here, such as the device_25 series, leave bRet false, so
					// the port is closed below.
					switch(typeDevice)
					{
						case DeviceType.device_epoch4:
						case DeviceType.device_epoch4b:
							CommPtr.TimeOut = 200;
							bRet = InitEpoch4();
							break;
						case DeviceType.device_epoch4plus:
						case DeviceType.device_epochlt:
							bRet = InitEpoch4Plus();
							break;
						case DeviceType.device_37dlp:
							bRet = Init37DLP();
							break;
						case DeviceType.device_36dlp:
							bRet = Init36DLP();
							break;
						case DeviceType.device_mg2:
							bRet = InitMG2();
							break;
						case DeviceType.device_35:
							bRet = Init35DL("35");
							break;
						case DeviceType.device_35dl:
							bRet = Init35DL("35DL");
							break;
						case DeviceType.device_35dlhp:
							bRet = Init35DL("35HPDL");
							break;
					}
					// The three collections exist only after a successful init, and
					// DeviceDirectory, DeviceAppSetupDir and DeviceCustomLangDir fill them, so
					// those properties need InitDevice to have succeeded first. A failed init
					// closes the port, so a retry needs OpenDevice before InitDevice.
					if(bRet) { 
						EP4FileInfoCol = new EP4FileInfoCollection();
						TransducerInfoCol = new EP4FileInfoCollection();
						CustomLangInfoCol=new CThkLangInfoCollection();
					}
					else
						CommPtr.ClosePort();
					CommPtr.TimeOut = nSaveTO;
					CommPtr.ReadingRetray = nSaveReadingRetray;
				}
				else
				{
					error = ERROR_FLAG.ERROR_OPEN_PORT;
					bRet = false;
				}
			}
			catch(Exception er)
			{
				// An exception from an init routine turns into a false result; the error field
				// keeps whatever value the routine set before it failed.
				string strErr = "Error: ";
				strErr+=er.Message;
				strErr+=" Line: ";
				strErr+=er.Source;
				return false;
			}
			return bRet;
		}

        //	Name:			CloseDevice()
        //	Description:	Close the communication with the device.
        //  Arguments:		None
        //	Return:			If op was successful then the return value is true 
        //						else the return value is false.
        public bool CloseDevice()
        {
            bool bRet = false;

            // Quit is called for every type that InitDevice handles; the device_25 series and
            // unknown types get false and the link is left as it is.
            switch (typeDevice)
            {
                case DeviceType.device_epoch4:
                case DeviceType.device_epoch4plus:
                case DeviceType.device_epochlt:
                case DeviceType.device_epoch4b:
                case DeviceType.device_36dlp:
                case DeviceType.device_37dlp:
                case DeviceType.device_mg2:
                case DeviceType.device_35:
                case DeviceType.device_35dl:
                case DeviceType.device_35dlhp:
                    CommPtr.Quit();
                    bRet = true;
                    break;
            }

            return bRet;
        }

		public String GetLanguage()
		{
			String strRet = "";
			// Only the device_epoch* types have a language query; the others get an empty string.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					strRet = GetEPLanaguge();
					break;
				default: break;
			}

			return strRet;
		}

		private String GetEPLanaguge()
		{
			string strRetBuffer = "";
			string strTerm = "\r\n";
			
			// Reset the buffer
			if(CommPtr.IsOpen)
			{	
				CommPtr.RxDataUpdate("");
		
				CommPtr.Clear();
				
				CommPtr.Send("LE?");
				// The 100 ms pause lets the reply arrive before the CRLF end marker is set and the
				// buffer is read. The result is an empty string when the port is closed.
				Thread.Sleep(100);

				CommPtr.strEndRec = strTerm;
				
				strRetBuffer = CommPtr.RxBuffer();
			
				CommPtr.GetStatus();
			}

			return strRetBuffer;
		}

		public String ClearDatabase()
		{
			String strRet = "";
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					strRet = ClearEPDatabase();
					break;
				default: break;
			}

			return strRet;
		}

		/// <summary>
		/// Sends five commands back to back with no pause between them and waits 500 ms once at the
		/// end. The return value is whatever reply text arrived, or an empty string when the port
		/// is closed.
		/// </summary>
		private String ClearEPDatabase()
		{
			string strRetBuffer = "";
			string strTerm = "\r\n";

			// Reset the buffer
			if(CommPtr.IsOpen)
			{	
				CommPtr.RxDataUpdate("");
				
				CommPtr.Clear();
				CommPtr.Send("DY=SPLIT");
				CommPtr.Send("DY=SPLIT");
				CommPtr.Send("DY=SPLIT");
				CommPtr.Send("MR=DATABASE");
				CommPtr.Send("DY=MEM");
				Thread.Sleep(500);

				CommPtr.strEndRec = strTerm;
				
				strRetBuffer = CommPtr.RxBuffer();
			
				CommPtr.GetStatus();
			}

			return strRetBuffer;
		}
		//	Name:			ReadTransducerList()
		//	Description:	Read transducer buffer from the gage.
		//  Arguments:		None 
		//	Return:			Returns a buffer that contains sorted transducer names with comma separation.
		//
		public String ReadTransducerList()
		{
			String strRet = "";
			// Only the three listed gage types are queried; every other type, including every
			// device_epoch* type, gets an empty string.
			switch(typeDevice)
			{
				case DeviceType.device_37dlp:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					strRet = ReadTransducerTable();
					break;
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
				case DeviceType.device_mg2:
				default: break;
			}
			return strRet;
		}
		//	Name:			ReadFile()
		//	Description:	Read file from device.
		//  Arguments:		nIndex : file Index.
		//	Return:			Returns a buffer that contains the file.
		//
		public String ReadFile(int nIndex)
		{
			String strRet = "";
			// The flag passed on is true for the USB device_epoch* types; gage types and unknown
			// types get an empty string without any query.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4b:
					strRet = ReadEPFile(nIndex, false);
					break;
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
					strRet = ReadEPFile(nIndex, true);						
					break;
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				default: break;
			}
			return strRet;

		}
		public byte[] ReadFileByte(int nIndex)
		{
			byte[] bRet=null;
			// Routes like ReadFile, but types without a byte reader get null rather than an empty
			// array.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4b:
					bRet = ReadEPFileByte(nIndex, false);
					break;
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
					bRet = ReadEPFileByte(nIndex, true);						
					break;
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				default: break;
			}
			return bRet;

		}
		public String ReadEditableParameter()
		{
			String strRet = "";
			// Only the device_epoch* types have editable parameters; the others get an empty
			// string.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					strRet = ReadEPEditableParameter();
					break;
				default: break;
			}
			return strRet;
		}


		public String ReadDGSProbeLibrary()
		{
			String strRet = "";
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					strRet = ReadEPDGSProbeLibrary();
					break;
				default: break;
			}
			return strRet;
		}

		//	Name:			WriteEditableParameter()
		//	Description:	Write editable parameters to the device.
		//  Arguments:		strData - containes editable parameter data
		//	Return:			true if success
		//					false if failure.
		//
		public bool WriteEditableParameter(String strData)
		{
			bool bRet = false;
			// Returns false without sending anything for types other than device_epoch*.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					bRet = WriteEPEditableParameter(strData);
					break;
				default: break;
			}
			return bRet;
		}


		public bool WriteDGSProbeLibrary(String strData)
		{
			bool bRet = false;
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					bRet = WriteEPDGSProbeLibrary(strData);
					break;
				default: break;
			}
			return bRet;
		}

		public bool SnapShot()
		{
			// Starts the capture on a worker thread and returns true at once. Callers poll
			// UploadCompleted and UploadProgres, then read GetBmp and UploadRet. The previous
			// bitmap is disposed first, so a Bitmap that an earlier GetBmp returned must not be
			// used after this call.
			UploadCompleted = false;

			if(bmp != null)
			{
				bmp.Dispose();
				bmp = null;
			}

			// The expected size decides when the reader stops. Types not listed, such as 36dlp,
			// 37dlp and the device_25 series, keep the previous value, which starts at 38518.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4plus:
					PicSize = 38518;
					break;
				case DeviceType.device_epoch4:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					PicSize = 9662;
					break;
				case DeviceType.device_mg2:
					PicSize = 2066;
					break;
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					PicSize = 2066;
					break;
			}

					
			nUploadedLength = 0;
			// With PicSize as the total, UploadProgres climbs from 0 to 100 as the reader updates
			// nUploadedLength on each poll.
			nUploadFileLength = PicSize;
			Thread thdSS = new Thread(new ThreadStart(SnapShotProc));
			thdSS.Start();

			return true;
		}

		public Bitmap GetBmp()
		{
			return bmp;
		}

		public void SnapShotProc()
		{
			// Runs on the worker thread started by SnapShot and sets UploadRet before
			// UploadCompleted on every way out. Types without a case here finish with UploadRet
			// false and no bitmap.
			bool bRet = false;

			bmp=null;

			byte[] dataSS=null;

			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					// EP4PlusSnapShot returns an array of exactly PicSize bytes, filled with zeros
					// past what arrived, so this length test passes whenever PicSize is positive.
					// A short capture is then rejected only if the Bitmap constructor cannot
					// decode it.
					dataSS = EP4PlusSnapShot();

					if(dataSS.Length > 0)
					{
						MemoryStream ms = new MemoryStream(dataSS, true);

						ms.Write(dataSS, 0, dataSS.Length);
						try
						{
							bmp = new Bitmap(ms);
							bRet = true;
						}
						catch
						{
							// Bytes that do not decode as an image end the job with UploadRet
							// false and no bitmap.
							UploadRet = bRet;
							UploadCompleted = true;
							return;
						}
					}
					break;
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					// The mg2 and 35 types read the image with MG2SnapShot, which uses the same
					// stop rules but sends a different request.
					dataSS = MG2SnapShot();

					if(dataSS.Length > 0)
					{
						MemoryStream ms = new MemoryStream(dataSS, true);

						ms.Write(dataSS, 0, dataSS.Length);
						try
						{
							bmp = new Bitmap(ms);
							bRet = true;
						}
						catch
						{
							UploadRet = bRet;
							UploadCompleted = true;
							return;
						}
					}
					break;
				
			}
			UploadRet = bRet;
			UploadCompleted = true;
		}

		//	Name:			DeviceAvailableMem()
		//	Description:	Read device available mem.
		//  Arguments:		None.
		//	Return:			available mem in bytes.
		//
		public int DeviceAvailableMem()
		{
			// Returns 0 for types other than device_epoch*, and -1 when the device's reply is
			// empty; parse exceptions from ReadEpochAvailableMem reach the caller.
			int nRet = 0;
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4b:
					nRet = ReadEpochAvailableMem(false);
					break;
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
					nRet = ReadEpochAvailableMem(true);
					break;
				default: break;
			}
			return nRet;

		}

		//	Name:			WriteAppSetup()
		//	Description:	Write App Setup to device.
		//  Arguments:		File name for AppSetup to write.
		//	Return:			true if success
		//					false if failure.
		//
		public bool WriteAppSetup(String strFileName)
		{
			// Stores the path in the shared upload field and starts UploadAppSetup on a worker
			// thread; the true result only means that the thread was started.
			UploadCompleted = false;
			strUploadFile = strFileName;
			nUploadFileNum = 0;

			Thread thdSS = new Thread(new ThreadStart(UploadAppSetup));
			thdSS.Start();
			
			return true;
		}

		//	Name:			WriteFile()
		//	Description:	Write custom setup files to device.
		//  Arguments:		File name for custom setup file to write.
		//	Return:			true if success
		//					false if failure.
		//
		public bool WriteFile(String strFileName)
		{
			// File number 0 makes WriteEpochFile send FWE rather than FILEOVERWRITE.
			return WriteFile(strFileName, 0);
		}
		public bool WriteFile(String strFileName, int nFile)
		{
			// A file number from 1 to 9 makes the device_epoch* writer send an overwrite of that
			// slot; the gage writer ignores the number.
			UploadCompleted = false;
			strUploadFile = strFileName;
			nUploadFileNum = nFile;
			
			Thread thdSS = new Thread(new ThreadStart(UploadFile));
			thdSS.Start();

			return true;
		}

		public void UploadAppSetup()
		{
			// Only 37dlp and the 35 types write anything; every other type ends with UploadRet
			// false. A missing file also gives false but, unlike UploadFile, records no error
			// code.
			bool bRet = false;
			
			FileInfo fi = new FileInfo(strUploadFile);

			if(fi.Exists)
			{
				nUploadFileLength = fi.Length;
				FileStream fs = new FileStream(strUploadFile, FileMode.Open);

				switch(typeDevice)
				{
					case DeviceType.device_37dlp:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						StreamReader sr = new StreamReader(fs);
						bRet = WriteThkAppSetup(sr);
						sr.Close();
						break;
					case DeviceType.device_epoch4:
						break;
					case DeviceType.device_epoch4plus:
						break;
					case DeviceType.device_epochlt:
						break;
					case DeviceType.device_epoch4b:
						break;
					case DeviceType.device_mg2:
						break;
				}
				fs.Close();
			}
			UploadRet = bRet;
			UploadCompleted = true;
		
		}
		public void UploadFile()
		{
			// For the device_epoch* types the free memory read from the device must be at least
			// nFileSize, which the caller sets. For the gage types the buffer size is nFileSize
			// itself, so the check passes. For example, with nFileSize 5000 and 4096 bytes free
			// the upload is refused with NOT_ENOUGH_MEM, and a -1 memory reply is refused the same
			// way.
			bool bRet = false;
			int nBufSize = 0;

			FileInfo fi = new FileInfo(strUploadFile);

			if(fi.Exists)
			{
				switch(typeDevice)
				{
					case DeviceType.device_epoch4:
					case DeviceType.device_epoch4b:
						nBufSize = ReadEpochAvailableMem(false);						
						break;
					case DeviceType.device_epoch4plus:
					case DeviceType.device_epochlt:					
						nBufSize = ReadEpochAvailableMem(true);						
						break;
					case DeviceType.device_36dlp:
					case DeviceType.device_37dlp:
					case DeviceType.device_mg2:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						nBufSize = (int)nFileSize;
						break;
				}
				// Progress is measured against the length of the file on disk, not against
				// nFileSize.
				nUploadFileLength = fi.Length;
				if(nBufSize >= nFileSize)
				{
					// The device_epoch* types read the file as raw bytes through a BinaryReader;
					// the gage types wrap the same stream in a StreamReader and send it line by
					// line.
					FileStream fs = new FileStream(strUploadFile, FileMode.Open);                   
					BinaryReader br = new BinaryReader(fs);
				
					switch(typeDevice)
					{
						case DeviceType.device_epoch4:
						case DeviceType.device_epoch4b:
							bRet = WriteEpochFile(br, false, nUploadFileNum);
							break;
						case DeviceType.device_epoch4plus:
						case DeviceType.device_epochlt:
							bRet = WriteEpochFile(br, true, nUploadFileNum);
							break;
						case DeviceType.device_36dlp:
						case DeviceType.device_37dlp:
						case DeviceType.device_mg2:
						case DeviceType.device_35:
						case DeviceType.device_35dl:
						case DeviceType.device_35dlhp:
							StreamReader sr = new StreamReader(fs);
							bRet = WriteThkFile(sr);
							sr.Close();
							break;
					}
					fs.Close();
				}
				else
				{
					error = ERROR_FLAG.NOT_ENOUGH_MEM;
					bRet = false;
				}
			}
			else
			{
				// A path that does not exist records ERROR_OPEN_FILE and reports failure without
				// touching the port.
				error = ERROR_FLAG.ERROR_OPEN_FILE;
				bRet = false;
			}

			UploadRet = bRet;			
			UploadCompleted = true;
		}
		//	Name:			DeleteFile()
		//	Description:	Delete a file from device.
		//  Arguments:		index of the file to be deleted.
		//	Return:			true if success
		//					false if failure.
		//
		public bool DeleteFile(int nIndex)
		{
			bool bRet = false;
			// Only the device_epoch* types can delete, and the index goes to the device unchanged;
			// other types get false.
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4b:
					bRet = DeleteEpochFile(nIndex, false);
					break;
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
					bRet = DeleteEpochFile(nIndex, true);
					break;
				default: break;
			}
			return bRet;
		}
		//	Name:			Clear()
		//	Description:	clear rx buffer.
		//  Arguments:		None
		//	Return:			None.
		//
		public void Clear()
		{
			CommPtr.Clear();
		}
		//	Name:			SendByte()
		//	Description:	Write data.
		//  Arguments:		bBuffer - data to send, nSize - number of bytes to send.
		//	Return:			true if the data was sent.
		//
		public bool SendByte(byte[] bBuffer, int nSize)
		{
			// The terminator is cleared and left empty afterwards, so later Send calls go out
			// without CRLF until something sets the terminator again.
			CommPtr.SetCmdTerminator("");
			return CommPtr.SendByte(bBuffer, nSize);
		}

		public string[] FTPInfo { get { return strFTPInfo; } }
		public String DeviceName { get{ return strDeviceName;} }
		public String DeviceVersion { get{ return strDeviceVersion;} }
		public EP4FileInfoCollection DeviceDirectory
		{
			get
			{
				// Each read queries the device again and refills the same collection object, so a
				// reference kept from an earlier read changes too. A parse failure (-1) leaves it
				// empty, while a closed port leaves the earlier contents. InitDevice must have
				// succeeded, because otherwise the collection is null.
				int nSaveTO = CommPtr.TimeOut;
				CommPtr.TimeOut=200;
                
				switch(typeDevice)
				{
					case DeviceType.device_epoch4:
					case DeviceType.device_epoch4b:
						if(ReadEP4FileInfo(EP4FileInfoCol, false) == -1)
							EP4FileInfoCol.Clear();
						break;
					case DeviceType.device_epoch4plus:
					case DeviceType.device_epochlt:
						if(ReadEP4FileInfo(EP4FileInfoCol, true) == -1)
							EP4FileInfoCol.Clear();
						break;
					case DeviceType.device_36dlp:
					case DeviceType.device_37dlp:
					case DeviceType.device_mg2:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						if(ReadGageFileInfo(EP4FileInfoCol) == -1)
							EP4FileInfoCol.Clear();
						break;
				}
    
				CommPtr.TimeOut = nSaveTO;										
				
				return EP4FileInfoCol;
			}
		}
		public EP4FileInfoCollection DeviceAppSetupDir
		{
			get
			{
				// Only 37dlp and the 35 types read the setup directory; other types get the
				// collection back unchanged.
				int nSaveTO = CommPtr.TimeOut;
				CommPtr.TimeOut=200;
                
				switch(typeDevice)
				{
					case DeviceType.device_37dlp:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						if(ReadGageAppSetupDir(TransducerInfoCol) == -1)
							TransducerInfoCol.Clear();
						break;
					case DeviceType.device_epoch4:
					case DeviceType.device_epoch4plus:
					case DeviceType.device_epochlt:
					case DeviceType.device_epoch4b:
					case DeviceType.device_36dlp:
					case DeviceType.device_mg2:
					default: break;
				}
    
				CommPtr.TimeOut = nSaveTO;										
				
				return TransducerInfoCol;
			}
		}
		public EP4FileInfoCollection CustomLanguageInfo
		{
			get{ return CustomLanguageInfoCol;}
		}
		public ERROR_FLAG LastError
		{
			get
			{
				// Reading clears the stored error, so each error can be seen only once; a second
				// read right after returns NO_ERROR.
				ERROR_FLAG err = error;
				error = ERROR_FLAG.NO_ERROR;
				return err;
			}
		}
		public double UploadProgres
		{
			get
			{
				// Percentage of bytes sent, capped at 100: 1033 of 2066 gives 50.0, and a count
				// past the total still reads 100.
				return Math.Min(((double)nUploadedLength/(double)nUploadFileLength) * 100, 100);
			}
		}
		public string PortSettings 
		{ 
			// PortSettings and ReceiveMode pass straight through to the comm object, and with no
			// comm object they throw NullReferenceException.
			get { return CommPtr.PortSettings; }
			set { CommPtr.PortSettings = value; }
		}
		public bool ReceiveMode
		{
			get { return CommPtr.ReceiveMode; }
			set { CommPtr.ReceiveMode = value; }
		}
		#endregion
		#region private class functions.
		//	Name:			OpenDevice()
		//	Description:	Open Communicate with device throw Comm port.
		//  Arguments:		None
		//	Return:			If op was successful then the return value is true 
		//						else the return value is false.
		public bool OpenDevice()
		{
			// Closes the port and waits up to about two seconds (20 polls of 100 ms) for it to
			// report closed, then opens it and polls up to 20 times at 50 ms. If the port is still
			// not open it records ERROR_OPEN_PORT and returns false; an exception also gives false
			// but leaves the error field unchanged.
			bool bRet = false;
			try
			{
				CommPtr.ClosePort();
				int i = 1;
				while(CommPtr.IsOpen)
				{
					if(i++ > 20)
						break;
					Thread.Sleep(100);
				}
				//Must set receive mode to false before opening the port.
				CommPtr.ReceiveMode = false;
				CommPtr.OpenPort();
				i = 1;
				// The loop condition both tests IsOpen and stores it, so bRet becomes true the
				// moment the port reports open.
				while(!(bRet = CommPtr.IsOpen))
				{
					if(i++ <= 20)
					{
						Thread.Sleep(50);
						continue;
					}
					error = ERROR_FLAG.ERROR_OPEN_PORT;
					break;
				}
			}
			catch(Exception er)
			{
				string str = "Error: ";
				str = str + er.Message;
				str = str + " Line: ";
				str = str + er.Source;

				return false;
			}
			return bRet;
		}
		private bool InitEpoch4Plus()
		{
			bool bRet = false;
			
			if(CommPtr.IsOpen)
			{	
				CommPtr.Clear();
				String strRetBuffer = "";
				String strTerm = "\r\n";
				CommPtr.strEndRec = strTerm;

				// Up to five rounds. In each one the VN? reply becomes the version, and then the
				// ML? reply must name the type stored in typeDevice; the first match ends the loop
				// with true.
				for(int i = 0; i < 5; ++i)
				{
					// Reset the buffer					
					CommPtr.Clear();

					CommPtr.Send("VN?");
					Thread.Sleep(300);

					strRetBuffer = CommPtr.RxBuffer();

					// An empty VN? reply skips the model check and goes to the next round, so five
					// silent rounds give false with no error recorded here.
					if(strRetBuffer.Length > 0)
					{
						strDeviceVersion = strRetBuffer;

						CommPtr.Send("ML?");

						strRetBuffer = "";
						strTerm = "\r\n";
						Thread.Sleep(300);

						CommPtr.strEndRec = strTerm;

						strRetBuffer = CommPtr.RxBuffer();

						// IndexOf == 0 means the reply must begin with the model text; a match
						// later in the reply does not count.
						int nEpoch4Plus = strRetBuffer.IndexOf("EPOCH 4P", 0, strRetBuffer.Length);
						int nEpochLT = strRetBuffer.IndexOf("EPOCH LT", 0, strRetBuffer.Length);
						int nEpochLT2 = strRetBuffer.IndexOf("EPCHN LT", 0, strRetBuffer.Length);
						if((nEpoch4Plus == 0 && typeDevice == DeviceType.device_epoch4plus) || (nEpochLT == 0 && typeDevice == DeviceType.device_epochlt) || (nEpochLT2 == 0 && typeDevice == DeviceType.device_epochlt))
						{
							strDeviceName = strRetBuffer;
							String strLanguage = GetLanguage();

							// IndexOf > 0 means the language name must come after the first
							// character of the LE? reply. A reply that begins with the name
							// matches none of these tests, so no OK command is sent, but init
							// still succeeds.
							if(strLanguage.IndexOf("ENGLISH") > 0 || strLanguage.IndexOf("CUSTOM")  > 0 
								|| strLanguage.IndexOf("ITALIAN") > 0 || strLanguage.IndexOf("JAPANESE") > 0)
							{
								CommPtr.Send("OK = on");								
							}
							else if(strLanguage.IndexOf("GERMAN") > 0)
							{
								CommPtr.Send("OK = EIN");							
							}
							else if(strLanguage.IndexOf("FRENCH") > 0)
							{
								CommPtr.Send("OK = EN");							
							}
							else if(strLanguage.IndexOf("SPANISH") > 0)
							{
								CommPtr.Send("OK = ENC");
							}
							else if(strLanguage.IndexOf("RUSSIAN") > 0)
							{
								CommPtr.Send("OK = ÂÊË");							
							}
							// The reply to the OK command is read with OK\r\n as its end marker
							// and then dropped, so it does not mix into the next exchange.
							Thread.Sleep(800);

							CommPtr.strEndRec = "OK\r\n";
							// Reset the buffer							
							strRetBuffer = CommPtr.RxBuffer();

							bRet = true;
							break;
						}
						else
						{
							// A reply that does not match records ERROR_INIT_DEVICE, but the loop
							// keeps trying. A later match returns true while the error stays set
							// until LastError is read.
							error = ERROR_FLAG.ERROR_INIT_DEVICE;		
						}
					}
				}
			}
			else
			{		
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}

			return bRet;
		}

		private bool InitEpoch4()
		{
			bool bRet = false;
			int i = 1;
			// Waits up to about five seconds (99 polls of 50 ms) for the port, then sends ML? once
			// with no retry and accepts only a reply that begins with EPOCH.
			while(!CommPtr.IsOpen)
			{
				if(i++ > 99)
					break;
				
				Thread.Sleep(50);
			}
			if(CommPtr.IsOpen)
			{
				CommPtr.Send("ML?");
				Thread.Sleep(200);
				String strTerm = "OK\r\n";
				
				CommPtr.strEndRec = strTerm;

				// Reset the buffer
				String strRetBuffer = CommPtr.RxBuffer();

				int nEpoch4 = strRetBuffer.IndexOf("EPOCH", 0, strRetBuffer.Length);
				if(nEpoch4 == 0)
				{
					strDeviceName = strRetBuffer;
					CommPtr.Send("OK = on");
					Thread.Sleep(200);
					CommPtr.strEndRec = strTerm;
					// Reset the buffer
					strRetBuffer = CommPtr.RxBuffer();
					bRet = true;
				}
				else
				{
					error = ERROR_FLAG.ERROR_INIT_DEVICE;
				}
			}
			else
			{
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}

			return bRet;
		}


		private bool Init37DLP()
		{
			bool bRet = false;
			if(CommPtr.IsOpen)
			{	
				
				// The GAGEINFO? reply is read up to OK; when it is accepted, the whole reply
				// becomes the device name.
				CommPtr.Send("GAGEINFO?");
				String strRetBuffer;
				String strTerm = "OK";
				CommPtr.strEndRec = strTerm;

				// Reset the buffer
				strRetBuffer = CommPtr.RxBuffer();

				// The model name may appear anywhere in the reply.
				int nPos = strRetBuffer.IndexOf("37DL PLUS", 0, strRetBuffer.Length);
				if(nPos >= 0)
				{
					strDeviceName = strRetBuffer;
					CommPtr.Clear();
					bRet = true;
					
				
					CommPtr.Send("FTPINFO?");
					Thread.Sleep(500);
					strRetBuffer = CommPtr.RxBuffer();

					// The FTPINFO reply is kept only when it is longer than 975 characters.
					// Otherwise strFTPInfo keeps its earlier value, which is null on a first init,
					// and init still succeeds.
					if(strRetBuffer.Length > 975)
					{
						// The flag needs the FTPFREAD entry to start after position 0, so a reply
						// that begins with it leaves the flag false.
						nPos=strRetBuffer.IndexOf("FTPFREAD                           01",0,strRetBuffer.Length);
						bFTBClass = nPos > 0 ? true : false;

						Regex rx = new Regex("\r\n");
						// The reply is split on CRLF and element 0 is overwritten with "B";
						// Init36DLP uses "A", and the USB gage types use the product revision
						// character.
						strFTPInfo=rx.Split(strRetBuffer);
						if(strFTPInfo.Length > 0)
							strFTPInfo[0]="B";
					}
				}
				else
				{
					error = ERROR_FLAG.ERROR_INIT_DEVICE;
				}
			}
			else
			{
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}
			return bRet;
		}
		private bool Init36DLP()
		{
			// Same GAGEINFO? query as for 37dlp, but FTPINFO is not asked for; the FTP info
			// becomes the one-element array {"A"}.
			bool bRet = false;
			if(CommPtr.IsOpen)
			{	
				
				CommPtr.Send("GAGEINFO?");
				String strRetBuffer;
				String strTerm = "OK";
				CommPtr.strEndRec = strTerm;

				// Reset the buffer
				strRetBuffer = CommPtr.RxBuffer();

				int nPos = strRetBuffer.IndexOf("36DL PLUS", 0, strRetBuffer.Length);
				if(nPos >= 0)
				{
					strDeviceName = strRetBuffer;
					CommPtr.Clear();
					bRet = true;
					
					strFTPInfo = new string[1];
					strFTPInfo[0]="A";
				}
				else
				{
					error = ERROR_FLAG.ERROR_INIT_DEVICE;
				}
			}
			else
			{
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}
			return bRet;
		}


		private bool InitMG2()
		{
			bool bRet = false;
			if(CommPtr.IsOpen)
			{	
				String strRetBuffer;
				String strTerm="OK";
				
				// Six attempts, sending GAGEINFO? on even rounds and TYPE on odd rounds, 200 ms
				// apart.
				for(int i = 0; i < 6; ++i)
				{
					CommPtr.Clear();					
								
					if(i % 2 == 0)
						CommPtr.Send("GAGEINFO?");
					else
						CommPtr.Send("TYPE");
					
					Thread.Sleep(200);
					
					String strProductRev="";
					
					CommPtr.strEndRec = strTerm;

					// Reset the buffer
					strRetBuffer = CommPtr.RxBuffer();

					int nPos = strRetBuffer.IndexOf("MG2", 0, strRetBuffer.Length);
					// The revision is the single character 38 places after "GI0", and it is taken
					// only when GI0 sits after index 0 and the reply is long enough. For example,
					// GI0 at 10 needs a Length above 48 and reads the character at index 48.
					int nPos2 = strRetBuffer.IndexOf("GI0");
					if(nPos2 > 0 && strRetBuffer.Length > nPos2 + 38)
					{
						strProductRev = strRetBuffer.Substring(nPos2+38, 1);	
					}
					// MG2 must appear after the first character, and the stored type must be mg2;
					// the device name is then set to the fixed text MG2.
					if(nPos > 0 && typeDevice == DeviceType.device_mg2)
					{
						strDeviceName = "MG2";

						CommPtr.Send("FTPINFO?");
						Thread.Sleep(200);
						strRetBuffer = CommPtr.RxBuffer();

						// The FTPINFO reply is kept when it is longer than 36 characters, and its
						// first element is replaced by the revision character, which is empty when
						// none was found.
						if(strRetBuffer.Length > 36)
						{
							nPos=strRetBuffer.IndexOf("FTPFREAD                           01",0,strRetBuffer.Length);
							bFTBClass = nPos > 0 ? true : false;

							Regex rx = new Regex("\r\n");
							strFTPInfo=rx.Split(strRetBuffer);
							if(strFTPInfo.Length > 0)
								strFTPInfo[0]=strProductRev;
						}

						error = ERROR_FLAG.NO_ERROR;
						bRet = true;
						break;
					}
					else if(strRetBuffer.Length > 4 && i % 2 != 0 && strRetBuffer.IndexOf("TYPE" , 0) == 0)
					{
						// A TYPE reply that starts with TYPE and is longer than four characters
						// ends the loop with true and ERROR_INIT_DEVICE set, so InitDevice reports
						// success while LastError reports the init error. The name is the rest of
						// the reply; for "TYPE 38DL" it is " 38DL", leading space included.
						strDeviceName = strRetBuffer.Substring(4);	
						bRet = true;
						error = ERROR_FLAG.ERROR_INIT_DEVICE;
						break;
					}
					else
					{
						error = ERROR_FLAG.ERROR_INIT_DEVICE;
					}
				}
			}
			else
			{
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}
			return bRet;
		}


		private bool Init35DL(string type)
		{
			bool bRet = false;
			if(CommPtr.IsOpen)
			{	
				String strRetBuffer;
				String strTerm="OK";
				
				// Same alternating scheme as InitMG2 but with 500 ms pauses; type is the model
				// text to look for, which is "35", "35DL" or "35HPDL".
				for(int i = 0; i < 6; ++i)
				{
					CommPtr.Clear();					
								
					if(i % 2 == 0)
						CommPtr.Send("GAGEINFO?");
					else
						CommPtr.Send("TYPE");
					
					Thread.Sleep(500);
					
					String strProductRev="";
					
					CommPtr.strEndRec = strTerm;

					// Reset the buffer
					strRetBuffer = CommPtr.RxBuffer();

					int nPos = strRetBuffer.IndexOf(type, 0, strRetBuffer.Length);
					int nPos2 = strRetBuffer.IndexOf(type, 0, strRetBuffer.Length);
					int nPos3 = strRetBuffer.IndexOf(type, 0, strRetBuffer.Length);

					// The revision character comes from the same GI0 + 38 rule as in InitMG2.
					int nPos4 = strRetBuffer.IndexOf("GI0");
					if(nPos4 > 0 && strRetBuffer.Length > nPos4 + 38)
					{
						strProductRev = strRetBuffer.Substring(nPos4+38, 1);	
					}
					if((nPos > 0 && typeDevice == DeviceType.device_35dl) 
						|| (nPos2 > 0 && typeDevice == DeviceType.device_35dlhp)
						|| (nPos3 > 0 && typeDevice == DeviceType.device_35))
					{
						
						if(nPos > -1)
						{
							strDeviceName = "35DL";
						}
						else if(nPos2 > -1)
						{
							strDeviceName = "35DLHP";
						}
						else if(nPos3 > -1)
						{
							strDeviceName = strRetBuffer.Substring(nPos3,12).Trim();
						}

						CommPtr.Send("FTPINFO?");
						Thread.Sleep(500);
						strRetBuffer = CommPtr.RxBuffer();

						// The FTPINFO reply is kept only when it is longer than 1140 characters; a
						// shorter one leaves the earlier FTP info and bFTBClass unchanged.
						if(strRetBuffer.Length > 1140)
						{
							nPos=strRetBuffer.IndexOf("FTPFREAD                           01",0,strRetBuffer.Length);
							bFTBClass = nPos > 0 ? true : false;

							Regex rx = new Regex("\r\n");
							strFTPInfo=rx.Split(strRetBuffer);
							if(strFTPInfo.Length > 0)
								strFTPInfo[0]=strProductRev;
						}

						error = ERROR_FLAG.NO_ERROR;
						bRet = true;
						break;
					}
					else if(strRetBuffer.Length > 4 && i % 2 != 0 && strRetBuffer.IndexOf("TYPE" , 0) == 0)
					{
						// The same TYPE fallback as in InitMG2: the result is true, the name comes
						// from the text after TYPE, and ERROR_INIT_DEVICE is set.
						strDeviceName = strRetBuffer.Substring(4);	
						bRet = true;
						error = ERROR_FLAG.ERROR_INIT_DEVICE;
						break;
					}
					else
					{
						error = ERROR_FLAG.ERROR_INIT_DEVICE;
					}
				}
			}
			else
			{
				error = ERROR_FLAG.ERROR_OPEN_PORT;
			}
			return bRet;
		}


		//	Name:			ReadEPEditableParameter()
		//	Description:	Read editable parameters from the device.
		//  Arguments:		None
		//	Return:			A buffer containing editable parameter data.
		//
		private String ReadEPEditableParameter()
		{
			String strRetBuffer="";
			String strTerm = "\r\nOK                                           \r\n";

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
		
				CommPtr.Clear();
				// The EP? reply is read up to a CRLF, OK, padding, CRLF end marker; the result is
				// an empty string when the port is closed.
				CommPtr.Send("EP?");
				Thread.Sleep(100);

				CommPtr.strEndRec = strTerm;
				
				strRetBuffer = CommPtr.RxBuffer();
			
				CommPtr.GetStatus();
			}

			return strRetBuffer;
		}
		private String ReadEPDGSProbeLibrary()
		{
			String strRetBuffer="";
			String strTerm = "\r\nOK";
			// "\r\nOK" padded to 89 characters plus CRLF gives a 91-character end marker for the
			// PE? reply.
			strTerm = strTerm.PadRight(89);
			strTerm+="\r\n";

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Both queries run with a timeout of 50, and the saved value is restored before
				// returning.
				int nSaveTO = CommPtr.TimeOut;
                CommPtr.TimeOut=50;
				// Reset the buffer
				CommPtr.RxDataUpdate("");
		
				CommPtr.Clear();
				CommPtr.Send("UT?");
				Thread.Sleep(10);
				CommPtr.strEndRec = "\r\n";
				
				strRetBuffer = CommPtr.RxBuffer();


				// Test to see what units are being displayed.  The library is read
				// only when US units are not displayed.
				int nPos = strRetBuffer.IndexOf("us");
				if(nPos == -1) //Not US Units
				{
					CommPtr.Send("PE?");
					Thread.Sleep(100);

					CommPtr.strEndRec = strTerm;
				
					strRetBuffer = CommPtr.RxBuffer();
			
					CommPtr.GetStatus();
				}
				else
				{
						// This fixed text lets callers tell the unit case apart from a real
						// library; the test is case-sensitive, so only lowercase "us" triggers it.
						strRetBuffer="ER: us UNITS";
				}
				CommPtr.TimeOut = nSaveTO;
			}

			return strRetBuffer;
		}


		private bool WriteEPDGSProbeLibrary(String strData)
		{
			bool bRet = false;
			String strTerm = "OK";
			String strToTerm = "OK";
			// "OK" padded to 87 characters plus CRLF is appended as the closing line of the data.
			strToTerm = strToTerm.PadRight(87);
			strToTerm+="\r\n";

			strData += strToTerm;
			int savePos = strData.LastIndexOf("\r\n");
			// The appended block ends with CRLF, so this test holds and removes only that final
			// CRLF, and the split yields no empty last element. For example, "A\r\nB\r\n" becomes
			// the lines "A", "B" and the padded OK line; data without a trailing CRLF has OK
			// joined onto its last line instead.
			if(savePos == strData.Length - 2)
				strData = strData.Substring(0, strData.Length-2);
			Regex rx = new Regex("\r\n");
			string[] tempArr=rx.Split(strData);

			int nSaveTO = CommPtr.TimeOut;
			CommPtr.TimeOut = 200;
			
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				CommPtr.TimeOut = 50;
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();

				// After the PE header the lines go out 10 ms apart, and the write counts as done
				// when the reply contains OK anywhere.
				CommPtr.Send("PE ");
				
				Thread.Sleep(100);

				foreach(string strLine in tempArr)
				{
					CommPtr.Send(strLine);
					Thread.Sleep(10);
				}
				CommPtr.strEndRec = strTerm;
				
				strData = CommPtr.RxBuffer();
				
				bRet = strData.IndexOf("OK") > -1;


				CommPtr.GetStatus();
				CommPtr.TimeOut = nSaveTO;
			}
			
			return bRet;
		}


		private bool WriteEPEditableParameter(String strData)
		{
			bool bRet = false;
			String strTerm = "OK";
			int nSaveTO = CommPtr.TimeOut;	// Save Time Out
			CommPtr.TimeOut = 200;
			String strToTerm = "OK";
			// Same scheme as the probe library writer, but the OK line is padded to 45, the header
			// is "EP " and lines go out 50 ms apart; the caller's timeout is restored at the end.
			strToTerm = strToTerm.PadRight(45);
			strToTerm+="\r\n";

			strData += strToTerm;
			int savePos = strData.LastIndexOf("\r\n");
			if(savePos == strData.Length - 2)
				strData = strData.Substring(0, strData.Length-2);
			Regex rx = new Regex("\r\n");
			string[] tempArr=rx.Split(strData);
			
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				
				CommPtr.Send("EP ");
				
				Thread.Sleep(100);
				foreach(string strLine in tempArr)
				{
					CommPtr.Send(strLine);
					Thread.Sleep(50);
				}
				Thread.Sleep(50);
				CommPtr.strEndRec = strTerm;

				strData = CommPtr.RxBuffer();
					
				int nPos = strData.IndexOf("OK");
				if(nPos < 0)
				{
					bRet = false;
				}
				else
					bRet = true;


				CommPtr.GetStatus();
			}
			CommPtr.TimeOut = nSaveTO;	// Restore Time Out

			return bRet;
		}
		
		private byte[] EP4PlusSnapShot()
		{
			// Sends SNAPSHOT? and polls every 100 ms until PicSize bytes have arrived or the
			// length has stayed the same for 10 polls in a row, about a second.
			int nPicSize = PicSize;
			bool blFlag = true;
			byte[] tempData=new byte[nPicSize];
			int nTempBytesRead=0;
			int nStuckCnt=0;
			
			int pSaveTO = CommPtr.TimeOut;

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				CommPtr.TimeOut = 200;
				CommPtr.Send("SNAPSHOT?");
				Thread.Sleep(100);
				// The end marker is strOK, whose value depends on which directory reader ran last.
				CommPtr.strEndRec = strOK;
				byte[] strTempBuffer=null;
				while(blFlag)
				{
					CommPtr.RecieveBuffer();
					strTempBuffer = CommPtr.RxByteData;
					if(strTempBuffer.Length == nTempBytesRead)
					{
						nStuckCnt++;
					}
					else
					{
						nTempBytesRead = strTempBuffer.Length;
						nStuckCnt = 0;
					}
					nUploadedLength = nTempBytesRead;

					// nStuckCnt counts consecutive polls without growth and goes back to 0
					// whenever new bytes arrive; for example, 9 idle polls followed by one new
					// chunk start the count over.
					if(nTempBytesRead >= nPicSize || nStuckCnt >= 10)
						blFlag = false;
					Thread.Sleep(100);
				}

				// The received bytes land at the start of a PicSize array, and the rest stays
				// zero; with the port closed the whole array is zeros.
				strTempBuffer.CopyTo(tempData, 0);
				CommPtr.GetStatus();
			}
			CommPtr.TimeOut = pSaveTO;
			return tempData;
		}
		private byte[] EP4SnapShot()
		{
			// Reads a fixed 10372 bytes without sending a request, sleeps an extra 2 s on each
			// poll that still has no data, stops after 11 unchanged polls and does not update
			// progress.
			int nPicSize = 10372;
			bool blFlag = true;
			byte[] tempData=new byte[nPicSize];
			int nTempBytesRead=0;
			int nStuckCnt=0;

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();

				Thread.Sleep(100);
				CommPtr.strEndRec = strOK;
				byte[] strTempBuffer=null;
				while(blFlag)
				{
					CommPtr.RecieveBuffer();
					strTempBuffer = CommPtr.RxByteData;
					if(strTempBuffer.Length == nTempBytesRead)
					{
						if(strTempBuffer.Length == 0)
							Thread.Sleep(2000);
						nStuckCnt++;
					}
					else
					{
						nTempBytesRead = strTempBuffer.Length;
						nStuckCnt = 0;
					}
					if(nTempBytesRead >= nPicSize || nStuckCnt > 10)
						blFlag = false;
					Thread.Sleep(100);
				}
				strTempBuffer.CopyTo(tempData, 0);
				CommPtr.GetStatus();
			}
			return tempData;
		
		}

		private byte[] MG2SnapShot()
		{
			// Same polling and stop rules as EP4PlusSnapShot, but the request is PRINTSCREEN=BMP
			// and the caller's timeout is saved around the exchange.
			int nPicSize = PicSize;
			bool blFlag = true;
			int nTempBytesRead=0;
			int nStuckCnt=0;
			
			int nSaveTO=CommPtr.TimeOut;
			byte[] tempData=new byte[nPicSize];
			
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				CommPtr.TimeOut = 200;
				CommPtr.Send("PRINTSCREEN=BMP");
				Thread.Sleep(100);
				CommPtr.strEndRec = strOK;

				byte[] batempData=null;
				while(blFlag)
				{
					CommPtr.RecieveBuffer();
					batempData = CommPtr.RxByteData;
					if(batempData.Length == nTempBytesRead)
					{
						nStuckCnt++;
					}
					else
					{
						nTempBytesRead = batempData.Length;
						nStuckCnt = 0;
					}
					nUploadedLength = nTempBytesRead;

					if(nTempBytesRead >= nPicSize || nStuckCnt >= 10)
						blFlag = false;
					Thread.Sleep(100);
				}
				batempData.CopyTo(tempData, 0);
				CommPtr.GetStatus();
			}
			CommPtr.TimeOut = nSaveTO;
			return tempData;
		}
		//	Name:			ReadEPFile()
		//	Description:	Read file .
		//  Arguments:		nIndex : file Index.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			a buffer containning files.
		//
		private String ReadEPFile(int nIndex, bool bEP4Plus)
		{
			String strBuffer="";
			// FRD with the index asks for one file. The reply is read after 300 ms up to the
			// closing tag, spaces and OK; an empty reply records ERROR_OPEN_FILE.
			String strTerm = "</EPOCH4>                                                  \r\nOK\r\n";

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				Thread.Sleep(200);

				CommPtr.Send("FRD "+nIndex.ToString());
				
				CommPtr.strEndRec = strTerm;

				Thread.Sleep(300);
				strBuffer = CommPtr.RxBuffer();

				if(strBuffer.Length <= 0)
				{
					error = ERROR_FLAG.ERROR_OPEN_FILE;
				}
				CommPtr.GetStatus();
			}

			return strBuffer;
		}
		//	Name:			ReadEPFileByte()
		//	Description:	Read file .
		//  Arguments:		nIndex : file Index.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			a buffer containning files.
		//
		private Byte[] ReadEPFileByte(int nIndex, bool bEP4Plus)
		{
			// Same FRD exchange as ReadEPFile but with no pauses and a byte result; with the port
			// closed the result is null.
			String strTerm = "</EPOCH4>                                                  \r\nOK\r\n";

			Byte[] bRetBuf=null;
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();

				CommPtr.Send("FRD "+nIndex.ToString());
				
				CommPtr.strEndRec = strTerm;

				bRetBuf = CommPtr.RxByteBuffer();


				if(bRetBuf.Length <= 0)
				{
					error = ERROR_FLAG.ERROR_OPEN_FILE;
				}
				CommPtr.GetStatus();
			}

			return bRetBuf;
		}

		private string GagePad(String Value)
		{
			// Pads to 40 characters with spaces on the right, and longer values come back
			// unchanged; for example, "FILEREAD?" (9 characters) gets 31 spaces.
			String temp = "";

			int valuelen = Value.Length;
			temp = Value;
			for(int i = 0; i < 40-valuelen; i++)
				temp += ' ';

			return temp;
		}

		public String ReadMG2File(String FileName)
		{
			String strBuffer="";
			String strTerm = "OK\r\n";
			// The request is the command line, an STX control character (0x02) and CRLF, then
			// padded SOB, file name and EOB lines, ending with ETX (0x03). The variant chosen when
			// bFTBClass is set adds the 01 suffix on the SOB line and an FMT line.
			string strFTBRequest = GagePad("FILEREAD?") + '\x0002' + "\r\n" + GagePad("SOBFREAD                           01") + "\r\n" + GagePad("FNA" + FileName) + "\r\n" + GagePad("FMT37DLP") + "\r\n" + GagePad("EOB1234") + "\r\n" + '\x0003';
			string strPlainRequest = GagePad("FILEREAD?") + '\x0002' + "\r\n" + GagePad("SOBFREAD") + "\r\n" + GagePad("FNA" + FileName) + "\r\n" + GagePad("EOB1234") + "\r\n" + '\x0003';
			string strRequest ="";

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();

				if(bFTBClass)
				{
					strRequest = strFTBRequest;
				}
				else
				{
					strRequest = strPlainRequest;
				}

				CommPtr.Send(strRequest);
				// Waits one second before reading up to OK\r\n, and an empty reply records
				// ERROR_OPEN_FILE.
				Thread.Sleep(1000);
				CommPtr.strEndRec = strTerm;

				strBuffer = CommPtr.RxBuffer();

				if(strBuffer.Length <= 0)
				{
					error = ERROR_FLAG.ERROR_OPEN_FILE;
				}
				CommPtr.GetStatus();
			}

			return strBuffer;
		}
		//	Name:			ReadEpochFileSize()
		//	Description:	Read file size.
		//  Arguments:		nFile : file number.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			the file size, -1 on failure.
		//
		private int ReadEpochFileSize(int nFile, bool bEP4Plus)
		{
			// Sends EF with the file number and reads one CRLF-ended line. The text after FILESIZE
			// must be longer than 8 characters, and its characters 1 to 8 are read as hex.
			String strRetBuffer="";
            
			String strMatchStr = "FILESIZE";		

			// Reset the buffer
			CommPtr.RxDataUpdate("");
			CommPtr.Clear();
			
			try
			{
				CommPtr.Clear();
				CommPtr.Send("EF "+nFile.ToString());
				Regex rx = new Regex(strMatchStr);
				CommPtr.strEndRec = "\r\n";
				strRetBuffer = CommPtr.RxBuffer();
				if (strRetBuffer.Length == 0)
					return -1;
				// A reply without FILESIZE splits into a single element, so the indexing below
				// throws and the exception reaches the caller.
				String[] strArrBuff = rx.Split(strRetBuffer);

				if(strArrBuff[1].Length > 8)
				{
					// Example: "FILESIZE 00001A2B" splits into "" and " 00001A2B", and
					// Substring(1,8) = "00001A2B" gives 6699.
					return Convert.ToInt32(strArrBuff[1].Substring(1,8), 16);
				}
				CommPtr.Clear();
				return -1;
			}

			catch(Exception er)
			{
				er.ToString();
				throw er;
			}
		}
		//	Name:			ReadEP4FileInfo()
		//	Description:	Read files info from gage.
		//  Arguments:		EP4FileInfoCollection EP4FileInfoCol - buffer will containnes all file info.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			0 if OK
		//					-1 if Parsing Buffer failed
		//
		private int ReadEP4FileInfo(EP4FileInfoCollection EP4FileInfoCol, bool bEP4Plus)
		{
			// Sends ER?, reads up to OK\r\n and rebuilds the collection. With the port closed it
			// returns 0 and leaves the collection untouched; an empty reply returns -1 before
			// clearing. Exceptions from the size queries reach the caller.
			String strBuff="";
			strOK = "OK\r\n";
			int nCount=0;
            
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	

				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				
				CommPtr.Send("ER?");
				Thread.Sleep(500);
                
				CommPtr.strEndRec = strOK;
				// Reset the buffer
				strBuff = CommPtr.RxBuffer();
				CommPtr.GetStatus();
			}
			else
				return 0;
			
			if(strBuff.Length == 0)
				return -1;

			nCount=0;
			Regex rx1 = new Regex("\r\n");
			String [] strShowBuf = rx1.Split(strBuff);
		
			int nSize = 0;
			EP4FileInfoCol.Clear();
			// The first reply line must contain DIR_BEGIN; otherwise the cleared collection stays
			// empty and -1 is returned.
			if(strShowBuf[0].IndexOf("DIR_BEGIN") >= 0)
			{
				for(int i = 0; i < strShowBuf.Length; ++i)
				{
					Regex rx2 = new Regex("[ ]+");
					if(strShowBuf[i].Length > 0)
					{
						String [] s = rx2.Split(strShowBuf[i]);

						// Only lines that split into exactly six fields on runs of spaces count as
						// files. Each one costs an extra EF round trip that fetches its size by
						// 1-based position, so the third such line asks "EF 3".
						if(s.Length == 6)
						{
							try
							{
								nCount++;
								nSize = ReadEpochFileSize(nCount, bEP4Plus);

								// Fields 1, 3, 2 and 4 are passed in that order, with the size
								// from the device inserted after the first.
								EP4FileInfo FileInfo = new EP4FileInfo(s[1],nSize,s[3], s[2], s[4]);
								
								EP4FileInfoCol.Add(FileInfo);
								
							}
							catch(Exception er)
							{
								string str = "Error: ";
								str = str + er.Message;
								str = str + " Line: ";
								str = str + er.Source;

								
								throw er;
							}
						}
					}
				}
			}
			else
			{
				return -1;
			}
			return 0;
		}

		//	Name:			ReadTransducerTable()
		//	Description:	Read Transducer Tables from gage.
		//  Arguments:		None.
		//	Return:			Buffer containning transducers names, first line contains Sampling rate.
		private String ReadTransducerTable()
		{
			// Unlike the other readers this does not check IsOpen; it sends XDCRLIST? and returns
			// the reply read up to OK\r\n.
			String strBuffer="";
            
			String strTerm = "OK\r\n";

			// Reset the buffer
			CommPtr.RxDataUpdate("");
			CommPtr.Clear();
			CommPtr.Send("XDCRLIST?");
			Thread.Sleep(100);

			CommPtr.strEndRec = strTerm;

			strBuffer = CommPtr.RxBuffer();
			CommPtr.GetStatus();

			return strBuffer;
		}
		public String ReadAppSetup(String buffer)
		{
			// Sends the caller's text unchanged as the command and returns the reply read up to
			// OK\r\n, or an empty string when the port is closed.
			String strBuffer="";
            
			String strTerm = "OK\r\n";

			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				CommPtr.Send(buffer);
				Thread.Sleep(250);

				CommPtr.strEndRec = strTerm;

				strBuffer = CommPtr.RxBuffer();
				CommPtr.GetStatus();
							}
			else
				return "";
			
			return strBuffer;
		}
		//	Name:			ReadGageAppSetupDir()
		//	Description:	Read app setup info from gage.
		//  Arguments:		EP4FileInfoCollection EP4FileInfoCol - buffer will containnes all file info.
		//	Return:			0 if OK
		//					-1 if Parsing Buffer failed
		//
		private int ReadGageAppSetupDir(EP4FileInfoCollection EP4FileInfoCol)
		{
			// Sends APPSUDIR? and reads up to "OK". A closed port returns 0, and an empty reply
			// returns -1 before anything is cleared.
			String strBuff="";
			strOK = "OK";
			int nCount=0;
			
			if(CommPtr.IsOpen)
			{	

				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				
				CommPtr.Send("APPSUDIR?");
				Thread.Sleep(100);
                
				CommPtr.strEndRec = strOK;
				// Reset the buffer
				strBuff = CommPtr.RxBuffer();
				CommPtr.GetStatus();
			}
			else
				return 0;
			
			if(strBuff.Length == 0)
				return -1;

			nCount=0;
			Regex rx1 = new Regex("\r\n");
			String [] strShowBuf = rx1.Split(strBuff);
		
			int nStart = -1;
			int nSize=-1;
			// This clears and fills the TransducerInfoCol field rather than the parameter;
			// DeviceAppSetupDir passes that same field, so both refer to one collection.
			TransducerInfoCol.Clear();
			// The marker is looked for in the second line, so a reply with one line throws
			// IndexOutOfRangeException here; the entries are read from the third line on.
			if(strShowBuf[1].IndexOf("SOBAPP_DIR") >= 0)
			{
				for(int i = 2; i < strShowBuf.Length; ++i)
				{
					nStart= strShowBuf[i].IndexOf("AS0");
					if(nStart >= 0)
					{
						try
						{
							nCount++;
							// The name is the 16 characters that start five places after AS0, so
							// each entry line needs at least 21 characters from AS0 on, or the
							// rethrown ArgumentOutOfRangeException ends the read; the size is
							// always -1.
							EP4FileInfo FileInfo = new EP4FileInfo(strShowBuf[i].Substring(nStart+5, 16),nSize,"", "", "");
							
							TransducerInfoCol.Add(FileInfo);
							
						}
						catch(Exception er)
						{
							er.ToString();
							throw er;
						}
					}
				}
			}
			else
			{
				return -1;
			}
			return 0;
		}

		//	Name:			ReadGageFileInfo()
		//	Description:	Read files info from gage.
		//  Arguments:		EP4FileInfoCollection EP4FileInfoCol - buffer will containnes all file info.
		//	Return:			0 if OK
		//					-1 if Parsing Buffer failed
		//
		private int ReadGageFileInfo(EP4FileInfoCollection EP4FileInfoCol)
		{
			// Sends FILEDIR? and fills the collection from lines after a SOBDIR second line, with
			// the same return rules as the setup directory reader.
			String strBuff="";
			strOK = "OK";
			int nCount=0;
            
			// Check to if the port is opened
			if(CommPtr.IsOpen)
			{	
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				
				CommPtr.Send("FILEDIR?");
				Thread.Sleep(500);
                
				CommPtr.strEndRec = strOK;
				// Reset the buffer
				strBuff = CommPtr.RxBuffer();
				CommPtr.GetStatus();
			}
			else
				return 0;
			
			if(strBuff.Length == 0)
				return -1;

			nCount=0;
			Regex rx1 = new Regex("\r\n");
			String [] strShowBuf = rx1.Split(strBuff);
		
			int nEnd = -1;
			int nSize=-1;
			EP4FileInfoCol.Clear();
			if(strShowBuf[1].IndexOf("SOBDIR") >= 0)
			{
				for(int i = 2; i < strShowBuf.Length; ++i)
				{
					nEnd= strShowBuf[i].IndexOf("FNA");
					if(nEnd >= 0)
					{
						try
						{
							nCount++;
							// The file name is everything after FNA on that line; for example,
							// "FNAPIPE01" gives "PIPE01", and the size is -1.
							EP4FileInfo FileInfo = new EP4FileInfo(strShowBuf[i].Substring(nEnd+3),nSize,"", "", "");
							
							EP4FileInfoCol.Add(FileInfo);
							
						}
						catch(Exception er)
						{
							er.ToString();
							throw er;
						}
					}
				}
			}
			else
			{
				return -1;
			}
			return 0;
		}
		public int ReadMG2AvailableMem()
		{
			// Sends MEMORY?, waits 500 ms and parses the first space-separated word of the reply
			// as a decimal number of bytes.
			String strBuffer="";
            
			String strTerm = "OK";

			int nRet = 0;

			// Reset the buffer
			CommPtr.RxDataUpdate("");
			CommPtr.Clear();
			
			CommPtr.Send("MEMORY? ");
			Thread.Sleep(500);

			CommPtr.strEndRec = strTerm;

			
			strBuffer = CommPtr.RxBuffer();
			
			nRet = -1;

			String [] strArrBuffer;
			strArrBuffer = strBuffer.Split(' ');
			try
			{
				// If the word does not parse, the empty catch leaves nRet at -1 and skips the flag
				// setting below.
				if(strArrBuffer[0] != "" && strArrBuffer[0] != null)
					nRet = System.Convert.ToInt32(strArrBuffer[0], 10);
				// A parsed negative value also ends any running upload, setting UploadRet false,
				// UploadCompleted true and ERROR_OPEN_PORT.
				if(nRet < 0)
				{
					UploadCompleted = true;
					UploadRet = false;
					error = ERROR_FLAG.ERROR_OPEN_PORT;
				}
			}
			catch
			{
			}
			// The buffers are emptied again after parsing, so leftovers from this reply do not
			// reach the next command.
			CommPtr.RxDataUpdate("");
			CommPtr.Clear();

			return nRet;
		}
		//	Name:			ReadEpochAvailableMem()
		//	Description:	Read Avalable mem.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			available mem in bytes, -1 on failure.
		//
		private int ReadEpochAvailableMem(bool bEP4Plus)
		{
			String strRetBuffer="";
            
			String strMatchStr = "MEMAVAILABLE";
		
			// Reset the buffer
			CommPtr.RxDataUpdate("");
			

			try
			{
				CommPtr.Clear();
				CommPtr.Send("MEMAVAILABLE? ");
				
				Regex rx = new Regex(strMatchStr);
				
				// The end marker is the same MEMAVAILABLE text that the reply is then split on;
				// the value is read from the text after it.
				CommPtr.strEndRec = strMatchStr;

				strRetBuffer = CommPtr.RxBuffer();

				if(strRetBuffer.Length == 0)
					return -1;
				String[] strArrBuff = rx.Split(strRetBuffer);

				if(strArrBuff[1] != null)
				{
					// The text after the marker needs at least 9 characters. Characters 1 to 8 are
					// read as hex, so " 0000FFFF" gives 65535, and a shorter tail throws
					// ArgumentOutOfRangeException, which reaches the caller.
					return Convert.ToInt32(strArrBuff[1].Substring(1,8), 16);
				}
				CommPtr.Clear();
				return -1;
			}

			catch(Exception er)
			{
				er.ToString();
				throw er;
			}
		}

		//	Name:			WriteEpochFile()
		//	Description:	Write file .
		//  Arguments:		sr : Streem Reader.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WriteEpochFile(StreamReader sr, bool bEP4Plus)
		{
			// Forwards with file number 0, which means a new file.
			return WriteEpochFile(sr, bEP4Plus, 0);
		}

		private bool WriteEpochFile(StreamReader sr, bool bEP4Plus, int nFileNumber)
		{
			// File numbers 1 to 9 send FILEOVERWRITE with that number; 0, negatives and 10 or more
			// send FWE.
			bool bRet = true;
			nUploadedLength = 0;
			String strBuff="";
			if(nFileNumber < 10 && nFileNumber > 0)
				CommPtr.Send("FILEOVERWRITE "+ nFileNumber);
			else
				CommPtr.Send("FWE ");
			strBuff = sr.ReadLine();
			// feel xml file title with space.
			int x = strBuff.IndexOf("<?xml version");
			// An XML declaration on the first line is replaced by a fixed one: 21 characters plus
			// 59 spaces makes an 80-character line.
			if(x >= 0)
			{
				strBuff = "<?xml version=\"1.0\"?>";
				
				for(int i = 0; i < 59; ++i)
					strBuff += " ";				
			}
			CommPtr.Send(strBuff);
			nUploadedLength += strBuff.Length;
			Thread.Sleep(500);

			// Peek() > 0 stops at the end of the stream (-1) and also stops early if the next
			// character is NUL (code 0).
			while(sr.Peek() > 0)
			{
				strBuff = sr.ReadLine();
				
				// A failed Send stops the loop, but the result is still decided by the reply read
				// below.
				if(!CommPtr.Send(strBuff))					
				{
					break;
				}
				nUploadedLength += strBuff.Length;
				Thread.Sleep(5);
			}
			string strValue="";
			String strTerm = "OK";
			CommPtr.strEndRec = strTerm;
			int saveTO = CommPtr.TimeOut;
			CommPtr.TimeOut = 200;
			// The reply is read up to OK with timeout 200. An empty reply or one containing ER
			// records ERROR_WRITING and gives false.
			strValue = CommPtr.RxBuffer();
			
			if(strValue.Length == 0 || strValue.IndexOf("ER") >= 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				bRet = false;
			}
			
			CommPtr.TimeOut = saveTO;
			return bRet;
		}
		//	Name:			WriteEpochFile()
		//	Description:	Write file .
		//  Arguments:		br : Binary Reader.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WriteEpochFile(BinaryReader br, bool bEP4Plus)
		{
			return WriteEpochFile(br, bEP4Plus, 0);
		}

		private bool WriteEpochFile(BinaryReader br, bool bEP4Plus, int nFileNumber)
		{
			// Binary form of the device_epoch* file writer, used by UploadFile; it reports
			// progress in bytes against the file length.
			bool bRet = true;
			nUploadedLength = 0;
			String strBuff="";
			if(nFileNumber < 10 && nFileNumber > 0)
				CommPtr.Send("FILEOVERWRITE "+ nFileNumber);
			else
				CommPtr.Send("FWE ");
			byte[] data;
			// The first 82 bytes of the file are read and dropped, and a fixed declaration padded
			// to 80 characters is sent in their place.
			data=br.ReadBytes(82);
			// feel xml file title with space.
			strBuff = "<?xml version=\"1.0\"?>";
			strBuff = strBuff.PadRight(80,' ');
			
			CommPtr.Send(strBuff);
			nUploadedLength += strBuff.Length;
			Thread.Sleep(500);

			// The terminator is saved and cleared so the raw 82-byte chunks go out without CRLF;
			// it is restored before the reply is read.
			String sTerminate = CommPtr.CmdTerminator;
			CommPtr.SetCmdTerminator("");
			int saveTO = CommPtr.TimeOut;
			CommPtr.TimeOut = 200;

			String strValue="";
			String strTerm = "OK";
			CommPtr.strEndRec = strTerm;

			// PeekChar decodes the next character, so the loop ends at the end of the stream (-1)
			// or when the next byte decodes to character 0.
			while(br.PeekChar() > 0)
			{
				data = br.ReadBytes(82);
				if(!CommPtr.SendByte(data, data.Length))
				{
					break;
				}
				nUploadedLength += data.Length;
			}
			
			CommPtr.SetCmdTerminator(sTerminate);
			strValue = CommPtr.RxBuffer();
			
			if(strValue.Length == 0 || strValue.IndexOf("ER") >= 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				bRet = false;
			}
			
			CommPtr.TimeOut = saveTO;
			return bRet;
		}
		//	Name:			DeleteEpochFile()
		//	Description:	Delete file .
		//  Arguments:		nIndex : Index of a file to delete.
		//  Arguments:		bEP4Plus : true if it's EP4Plus .
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool DeleteEpochFile(int nIndex, bool bEP4Plus)
		{
			// Waits one second after FILEDELETE, and any non-empty reply up to OK counts as
			// success, whatever it says.
			CommPtr.Send("FILEDELETE "+nIndex.ToString());

			Thread.Sleep(1000);
			String strBuff="";

			String strTerm = "OK";
			
			CommPtr.strEndRec = strTerm;

			strBuff = CommPtr.RxBuffer();
			
			if(strBuff.Length == 0)
				return false;

			return true;
		}
		
		//	Name:			WriteThkAppSetup()
		//	Description:	Write App Setup to Thick Gage.
		//  Arguments:		sr : Streem Reader.
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WriteThkAppSetup(StreamReader sr)
		{
			bool bRet = false;

			nUploadedLength = 0;
			CommPtr.Clear();
			CommPtr.SetCmdTerminator("");
			switch(typeDevice)
			{
				case DeviceType.device_36dlp:						
					break;
				case DeviceType.device_37dlp:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					CommPtr.Clear();
					String buffer;
					Regex rx = new Regex("\r\n");
					buffer = sr.ReadToEnd();
					String [] buffers = rx.Split(buffer);

					if(CommPtr.Send("APPSUWRITE="))
					{
						CommPtr.SetCmdTerminator("\r\n");
						Thread.Sleep(1000);
						bRet = true;
						// The last split element is skipped because it is the text after the final
						// CRLF. "L1\r\nL2\r\n" splits into "L1", "L2" and "", so L1 and L2 are
						// sent, while a last line without CRLF is left unsent.
						for(int i = 0; i < buffers.Length-1; i++)
						{  
							if(!CommPtr.Send(buffers[i]))
							{
								break;
							}
							Thread.Sleep(15);					
							nUploadedLength += buffers[i].Length;
						}                      
					}

					break;
				case DeviceType.device_mg2:
					break;
			}

			// The reply is read with a timeout of 10. An empty reply counts as success, and only a
			// reply containing ER records ERROR_WRITING.
			int saveTO = CommPtr.TimeOut;
			CommPtr.TimeOut = 10;
			String strValue="";
			strValue = CommPtr.RxBuffer();
			
			if(strValue.Length != 0 && strValue.IndexOf("ER") >= 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				bRet = false;
			}
			
			CommPtr.TimeOut = saveTO;

			return bRet;
		}

		//	Name:			WriteThkFile()
		//	Description:	Write file to Thick Gage.
		//  Arguments:		sr : Stream Reader.
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WriteThkFile(StreamReader sr)
		{
			// Same line-by-line scheme as WriteThkAppSetup, but the header is FILEWRITE=, the
			// pause after it is two seconds, and all six gage types take part.
			bool bRet = false;

			nUploadedLength = 0;
			CommPtr.Clear();
			CommPtr.SetCmdTerminator("");
			switch(typeDevice)
			{
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					CommPtr.Clear();
					String buffer;
					Regex rx = new Regex("\r\n");
					buffer = sr.ReadToEnd();
					String [] buffers = rx.Split(buffer);

					if(CommPtr.Send("FILEWRITE="))
					{
						CommPtr.SetCmdTerminator("\r\n");
						Thread.Sleep(2000);
						bRet = true;
						// Progress counts characters per line and leaves out the CRLF pairs, so it
						// can end slightly below the file length on disk.
						for(int i = 0; i < buffers.Length-1; i++)
						{  
							if(!CommPtr.Send(buffers[i]))
							{
								break;
							}
							Thread.Sleep(15);					
							nUploadedLength += buffers[i].Length;
						}                      
					}
					break;
			}
			int saveTO = CommPtr.TimeOut;
			CommPtr.TimeOut = 10;
			String strValue="";
			strValue = CommPtr.RxBuffer();
			
			if(strValue.Length != 0 && strValue.IndexOf("ER") >= 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				bRet = false;
			}

			CommPtr.TimeOut = saveTO;

			return bRet;
		}
		public bool SendMG2File(String fname, bool monFlag)
		{
			// Stores the path and monitor flag, resets progress and starts WriteMG2File on a
			// worker thread; the true result only means that the thread was started.
			UploadCompleted = false;
			strUploadFile = fname;
			bMonitorFlag = monFlag;
			nUploadedLength = 0;
			Thread thdSS = new Thread(new ThreadStart(WriteMG2File));
			thdSS.Start();

			return true;
		}


		//	Name:			WaitResponseMG2()
		//	Description:	Wait for the LOAD response from the gage.
		//  Arguments:		None.
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WaitResponseMG2()
		{
			// Clears the error and reads the receive buffer up to 11 times with no pause; the
			// block is acknowledged when the text contains LOAD, and otherwise ERROR_WRITING is
			// recorded.
			int nCount = 10;
			String strRecBuf="";

			error = ERROR_FLAG.NO_ERROR;
			strRecBuf = GetReceiveBuffer();
			while(strRecBuf == "" && nCount != 0)
			{
				nCount--;
				strRecBuf = GetReceiveBuffer();
			}
			if(strRecBuf.IndexOf("LOAD") < 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				return false;
			}
			return true;
		}
		//	Name:			WaitResponseMG2Last()
		//	Description:	Wait for the LOAD response from the gage, up to 180 seconds.
		//  Arguments:		None.
		//	Return:			true if ok
		//					fals in fail.
		//
		private bool WaitResponseMG2Last()
		{
			// Same test as WaitResponseMG2, but up to 180 one-second sleeps, about three minutes,
			// used after the final packet of a non-monitor load.
			int nCount = 180;
			String strRecBuf="";

			error = ERROR_FLAG.NO_ERROR;
			strRecBuf = GetReceiveBuffer();
			while(strRecBuf == "" && nCount != 0)
			{
				nCount--;
				Thread.Sleep(1000);
				strRecBuf = GetReceiveBuffer();
			}
			if(strRecBuf.IndexOf("LOAD") < 0)
			{
				error = ERROR_FLAG.ERROR_WRITING;
				return false;
			}
			return true;
		}
		// The strData is in hex with space seperations ie. "10 1A 5F 55".
		private bool WriteMonitorCommandMG2(String strComm, String strAddr, String strLen, String strData)
		{
			// Builds binary packets of a 4-character command followed by a 4-byte big-endian
			// address. READ sends those 8 bytes, DUMP adds a 2-byte length, and WRIT adds data as
			// 16-bit words, two bytes each, with at most 244 data bytes per packet.
			int nDataLenth = strData.Length;

			int nSendSize = 252;
			int nHeadSize = 4;
			int nPtr, nNextPtr;
			long ulSendLen, ulRange, ulTotal;
			bool bRet=false;
			int i, j;
			int nTemp;

			byte[] bSendBuf = new byte[nSendSize];
			byte[] bDataBuf = new byte[nSendSize-8];
			char[] chSendBuf;

			// A command that is not four characters long sends nothing and returns false.
			if(strComm.Length == 4)
			{
				CommPtr.Clear();
				CommPtr.SetCmdTerminator("");

				chSendBuf = strComm.ToCharArray();
				bSendBuf[0] = (byte)chSendBuf[0 ];
				bSendBuf[1] = (byte)chSendBuf[1 ];
				bSendBuf[2] = (byte)chSendBuf[2 ];
				bSendBuf[3] = (byte)chSendBuf[3 ];

				// The address is parsed as hex and stored most significant byte first, so "1A2B3C"
				// becomes 00 1A 2B 3C.
				nPtr = int.Parse(strAddr, System.Globalization.NumberStyles.HexNumber);
				bSendBuf[4] = (byte)((nPtr>>24)&0xFF);
				bSendBuf[5] = (byte)((nPtr>>16)&0xFF);
				bSendBuf[6] = (byte)((nPtr>> 8)&0xFF);
				bSendBuf[7] = (byte)((nPtr >> 0)&0xFF);

				switch(strComm)
				{
					case "READ":
						bRet = CommPtr.SendByte(bSendBuf, 8);
						break;
					case "DUMP":
						// The DUMP length is parsed as hex and only its low 16 bits are sent, high
						// byte first; "100" becomes 01 00 in a 10-byte packet.
						ulSendLen = long.Parse(strLen, System.Globalization.NumberStyles.HexNumber);
						bSendBuf[8]  = (byte)((ulSendLen >> 8)&0xFF);
						bSendBuf[9] = (byte)((ulSendLen >> 0)&0xFF);
						
						bRet = CommPtr.SendByte(bSendBuf, 10);
						break;
					case "WRIT":
						Regex rx = new Regex(" ");
						String[] sData = rx.Split(strData);

						// Each space-separated word becomes two bytes, so "10 1A 5F" gives 6 data
						// bytes.
						ulTotal = 2*sData.Length;
						if(ulTotal <= (nSendSize-nHeadSize-4))
						{
							nDataLenth = (int)ulTotal;
							// A packet whose total length (data + 8) is a multiple of 64 is split.
							// For example, 28 words make 56 bytes and 56 + 8 = 64, so 52 bytes go
							// in a 60-byte packet and the last 4 bytes follow at the address plus
							// 26 in a 12-byte packet.
							if((nDataLenth+nHeadSize+4)%64 != 0)
							{
								j = 0;
								for(i = 0; i < nDataLenth; i+=2)
								{
									nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
									bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
									bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
									j++;

								}
								bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
								bRet = CommPtr.SendByte(bSendBuf, nDataLenth+nHeadSize+4);
							}
							else
							{
								j = 0;
								for(i = 0; i < (nDataLenth-nHeadSize); i+=2)
								{
									nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
									bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
									bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
									j++;

								}
								bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
								bRet = CommPtr.SendByte(bSendBuf, nDataLenth-nHeadSize+8);
								// Addresses advance in 16-bit words, so the byte count is halved.
								nNextPtr = nPtr + (nDataLenth-nHeadSize)/2;

								bSendBuf[4] = (byte)((nNextPtr>>24)&0xFF);
								bSendBuf[5] = (byte)((nNextPtr>>16)&0xFF);
								bSendBuf[6] = (byte)((nNextPtr>> 8)&0xFF);
								bSendBuf[7] = (byte)((nNextPtr >> 0)&0xFF);
								for(i = 0; i < nHeadSize; i+=2)
								{
									nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
									bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
									bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
									j++;
								}
								bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
								bRet = CommPtr.SendByte(bSendBuf, nHeadSize+8);
							}
						}
						else
						{							
							// Data larger than 244 bytes goes out in chunks of 244 with the
							// address moving on after each. For example, 130 words (260 bytes)
							// become a 244-byte chunk and a 16-byte chunk at the address plus 122.
							ulSendLen=0;
							ulRange = ulTotal;
							j = 0;
							while(ulSendLen < ulTotal)
							{
								if(ulRange >= nSendSize - nHeadSize - 4)
									nDataLenth = nSendSize - nHeadSize - 4;
								else
									nDataLenth = (int)ulRange;
								if((nDataLenth+nHeadSize+4)%64 != 0)
								{
									for(i = 0; i < nDataLenth; i+=2)
									{
										nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
										bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
										bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
										j++;
									}
									bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
									bRet = CommPtr.SendByte(bSendBuf, nDataLenth+nHeadSize+4);
								}
								else
								{
									for(i = 0; i < (nDataLenth-nHeadSize); i+=2)
									{
										nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
										bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
										bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
										j++;
									}
									bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
									bRet = CommPtr.SendByte(bSendBuf, nDataLenth-nHeadSize+8);
									nNextPtr = nPtr + (nDataLenth-nHeadSize)/2;
									
									bSendBuf[4] = (byte)((nNextPtr>>24)&0xFF);
									bSendBuf[5] = (byte)((nNextPtr>>16)&0xFF);
									bSendBuf[6] = (byte)((nNextPtr>> 8)&0xFF);
									bSendBuf[7] = (byte)((nNextPtr >> 0)&0xFF);
									for(i = 0; i < nHeadSize; i+=2)
									{
										nTemp = int.Parse(sData[j], System.Globalization.NumberStyles.HexNumber);
										bDataBuf[i] = (byte)((nTemp >> 8)&0xFF);
										bDataBuf[i+1] = (byte)((nTemp >> 0)&0xFF);
										j++;
									}
									bDataBuf.CopyTo(bSendBuf, nHeadSize+4);
									bRet = CommPtr.SendByte(bSendBuf, nHeadSize+8);									
								}
								ulSendLen += nDataLenth;
								ulRange -= nDataLenth;

								// Each chunk moves the base address on by half its byte count, the
								// same word count the split rule used.
								nPtr += nDataLenth/2;
								bSendBuf[4] = (byte)((nPtr>>24)&0xFF);
								bSendBuf[5] = (byte)((nPtr>>16)&0xFF);
								bSendBuf[6] = (byte)((nPtr>> 8)&0xFF);
								bSendBuf[7] = (byte)((nPtr >> 0)&0xFF);
							}
						}
						break;
					default:
						break;
				}
			}

			return bRet;
		}
		private void WriteMG2File()
		{
			// Sends the file as LOAD packets of 4 command bytes, a 4-byte big-endian address and
			// up to 244 data bytes, waiting for a LOAD reply after each. A packet whose total
			// length is a multiple of 64 is split into two, as in WriteMonitorCommandMG2.
			int nTemp, nBlockSize;
			long nLength, nSentLength, nRestLength;
			int nDataSize=252;
			int nHeadSize = 4;
			int nAddr, nNextAddr;

			byte[] bSendBuf=new byte[nDataSize];
			byte[] bSendBuf1=new byte[nDataSize-8];
			FileStream fsin = null;

			try
			{
				if(strUploadFile != "")
				{
					
					fsin = new FileStream(strUploadFile, FileMode.Open, FileAccess.Read);
					BinaryReader brin = new BinaryReader(fsin);

					brin.BaseStream.Seek(0, SeekOrigin.Begin);
					
					nLength = brin.BaseStream.Length;
					
					nUploadFileLength = nLength;
					CommPtr.Clear();
					CommPtr.SetCmdTerminator("");
					bSendBuf[0] = (byte)'L';
					bSendBuf[1] = (byte)'O';
					bSendBuf[2] = (byte)'A';
					bSendBuf[3] = (byte)'D';

					// The monitor flag selects the lower start address 0x200000, and normal loads
					// start at 0x210000.
					if(bMonitorFlag)	nAddr = 0x200000;		// Address for Monitor Class( Contains 35DL and MG2)
					else				nAddr = 0x210000;

					bSendBuf[4] = (byte)((nAddr >> 24) & 0xFF);
					bSendBuf[5] = (byte)((nAddr >> 16) & 0xFF);
					bSendBuf[6] = (byte)((nAddr >> 8) & 0xFF);
					bSendBuf[7] = (byte)((nAddr >> 0) & 0xFF);
					
					// A file of up to 244 bytes fits in one packet. A 56-byte file (56 + 8 = 64)
					// is split into 52 bytes plus 4 bytes at the address plus 26.
					if(nLength <= nDataSize-nHeadSize-4)
					{
						nTemp = (int)nLength;
						
						nUploadedLength += nTemp;
						if((nTemp+nHeadSize+4) % 64 != 0)
						{
							bSendBuf1 = brin.ReadBytes(nTemp);
							bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
							CommPtr.SendByte(bSendBuf, nTemp+nHeadSize+4);
						}
						else
						{
							bSendBuf1 = brin.ReadBytes(nTemp-nHeadSize);
							bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
							
							CommPtr.SendByte(bSendBuf, nTemp-nHeadSize+8);

							if(!WaitResponseMG2())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();

							nNextAddr = nAddr + ((nTemp-nHeadSize)/2);
							bSendBuf[4] = (byte)((nNextAddr >> 24) & 0xFF);
							bSendBuf[5] = (byte)((nNextAddr >> 16) & 0xFF);
							bSendBuf[6] = (byte)((nNextAddr >> 8) & 0xFF);
							bSendBuf[7] = (byte)((nNextAddr >> 0) & 0xFF);
							bSendBuf1 = brin.ReadBytes(nHeadSize);
							bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
							CommPtr.SendByte(bSendBuf, nHeadSize+8);
						}
						
						if(!WaitResponseMG2())
						{
							UploadRet = false;
							UploadCompleted = true;
							Clear();
							return;
						}
						else
							Clear();
						
						// The address moves past the data in words (bytes / 2) before the closing
						// packet is built.
						nAddr += ((nTemp / 2));
						bSendBuf[4] = (byte)((nAddr >> 24) & 0xFF);
						bSendBuf[5] = (byte)((nAddr >> 16) & 0xFF);
						bSendBuf[6] = (byte)((nAddr >> 8) & 0xFF);
						bSendBuf[7] = (byte)((nAddr >> 0) & 0xFF);

						// The last packet is the bare 8-byte LOAD header carrying the address just
						// past the data.
						CommPtr.SendByte(bSendBuf, nHeadSize+4);
						
						// Monitor loads pause two seconds and then use the short wait; normal
						// loads use the wait of up to about three minutes.
						if(bMonitorFlag)
						{
							Thread.Sleep(2000);
							if(!WaitResponseMG2())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();
						}
						else
						{
							if(!WaitResponseMG2Last())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();
						}
					}
					else  
					{
						nSentLength = 0;
						nRestLength = nLength;
						while(nSentLength < nLength)
						{
							// Blocks are 244 bytes except the last: a 600-byte file goes as 244,
							// 244 and 112, and none of them splits, because 252 and 120 are not
							// multiples of 64.
							if(nRestLength >= nDataSize-nHeadSize-4)
								nBlockSize = nDataSize-nHeadSize-4;
							else	
								nBlockSize = (int)nRestLength;
							
							nUploadedLength += nBlockSize;
							if((nBlockSize+nHeadSize+4)%64 != 0)
							{
								bSendBuf1 = brin.ReadBytes(nBlockSize);
								bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
								CommPtr.SendByte(bSendBuf, nBlockSize+nHeadSize+4);
							}
							else
							{
								bSendBuf1 = brin.ReadBytes(nBlockSize-nHeadSize);
								bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
								CommPtr.SendByte(bSendBuf, nBlockSize-nHeadSize+8);
								if(!WaitResponseMG2())
								{
									UploadRet = false;
									UploadCompleted = true;
									Clear();
									return;
								}
								else
									Clear();

								nNextAddr = nAddr + ((nBlockSize-nHeadSize)/2);
								bSendBuf[4] = (byte)((nNextAddr >> 24) & 0xFF);
								bSendBuf[5] = (byte)((nNextAddr >> 16) & 0xFF);
								bSendBuf[6] = (byte)((nNextAddr >> 8) & 0xFF);
								bSendBuf[7] = (byte)((nNextAddr >> 0) & 0xFF);

								bSendBuf1 = brin.ReadBytes(nHeadSize);
								bSendBuf1.CopyTo(bSendBuf, nHeadSize+4);
								CommPtr.SendByte(bSendBuf,  nHeadSize+8);
							}
							Thread.Sleep(10);
							nSentLength += nBlockSize;
							nRestLength -= nBlockSize;

							if(!WaitResponseMG2())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();
							// After each acknowledged block the address advances by half the block
							// size, 122 words for a full block.
							nAddr += nBlockSize/2;
							bSendBuf[4] = (byte)((nAddr >> 24) & 0xFF);
							bSendBuf[5] = (byte)((nAddr >> 16) & 0xFF);
							bSendBuf[6] = (byte)((nAddr >> 8) & 0xFF);
							bSendBuf[7] = (byte)((nAddr >> 0) & 0xFF);
						}
						CommPtr.SendByte(bSendBuf, nHeadSize+4);
						if(bMonitorFlag)
						{
							Thread.Sleep(2000);
							if(!WaitResponseMG2())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();
						}
						else
						{
							if(!WaitResponseMG2Last())
							{
								UploadRet = false;
								UploadCompleted = true;
								Clear();
								return;
							}
							else
								Clear();
						}
					}
					// The receive buffer is cleared and the file closed before progress is set to
					// the full length.
					Clear();

					fsin.Close();
					nUploadedLength = nLength;
				}
				// An empty path skips all sending and still reports success.
				UploadRet = true;
				UploadCompleted = true;
			}
			catch(Exception er)
			{
				string str = "Error: ";
				str = str + er.Message;
				str = str + " Line: ";
				str = str + er.Source;

				// Any exception records ERROR_WRITING and ends the job with UploadRet false; the
				// finally block closes the file on every path.
				error = ERROR_FLAG.ERROR_WRITING;
				UploadRet = false;
				UploadCompleted = true;
			}
			finally
			{
				if(fsin != null)
					fsin.Close();
			}
		}

        public bool SendCommand(String strCommand, out String strSent, bool bParse, bool bMonitorCmd)
		{
			// Gage types switch to CRLF and then either run a monitor command, parse the text into
			// a packet and send it through SendFile, or send it uppercased. The device_epoch*
			// types send the raw characters as bytes, and unknown types get false.
			bool bRet = false;
			strSent = "";

			UploadCompleted = false;

			
			switch(typeDevice)
			{
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					CommPtr.SetCmdTerminator("\r\n");
					
					if(bMonitorCmd)
					{
						strSent = strCommand;
						return SendMonitorCommands(strCommand);
					}
					else
					{
						if(bParse==true)
						{
							// The COM helper takes the command in an object slot and replaces it
							// through the ref argument, so the parsed text is read back from obj.
							Object obj = strCommand;
							ftpPacket.ParseCommand(obj, ref obj);
							strCommand = (string)obj;
							return SendFile(strCommand, out strSent);
						}
						else
						{
							strSent = strCommand;
							return CommPtr.Send(strCommand.ToUpper());
						}
					}
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
					
					// Each character is cast to a byte and only its low 8 bits are kept, so U+00E9
					// becomes 0xE9 and U+0416 becomes 0x16.
					strSent = strCommand;
					int nStrLen = strCommand.Length;
					char[] cData = strCommand.ToCharArray(0, nStrLen);
					byte[] bData = new byte[cData.Length];
					for(int i = 0; i < cData.Length; ++i)
						bData[i] = (byte)cData[i];

					CommPtr.SendByte(bData, nStrLen);

					// For the device_epoch* types the result is true whatever SendByte reports.
					return true;
				default: break;
			}

			return bRet;
		}

		public bool SendFile(String strFileData, out String strSent)
		{
			// Runs the text through the helper's ParseLineforSend and sends each CRLF-separated
			// line. strSent collects what was sent, and the element after the last CRLF is left
			// out.
			bool bRet = false;
			strSent = "";
			CommPtr.Clear();
			CommPtr.SetCmdTerminator("\r\n");

			if(strFileData.Length > 0)
			{
				switch(typeDevice)
				{
					case DeviceType.device_36dlp:
					case DeviceType.device_37dlp:
					case DeviceType.device_mg2:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						CommPtr.Clear();
						Regex rx = new Regex("\r\n");
						Object obj = strFileData;
						ftpPacket.ParseLineforSend(obj, ref obj);
						String [] sBufferArr = rx.Split((string)obj);
						// When the first line contains FILEWRITE=, a two-second pause follows it
						// so the device can get ready before the data lines.
						bool bwriting=sBufferArr[0].IndexOf("FILEWRITE=")>=0?true:false;

						bRet = true;
						for(int i = 0; i < sBufferArr.Length-1; i++)
						{  
							if(!CommPtr.Send(sBufferArr[i]))
							{							
								break;
							}
							strSent+=sBufferArr[i]+ "\r\n";
							if(bwriting && i==0)
							{
								Thread.Sleep(2000);
							}
						}
						break;
				}
				// UploadCompleted is set only for non-empty input, so an empty string leaves it as
				// SendCommand set it, false.
				UploadCompleted = true;
				return bRet;
			}
			else
				return bRet;
		}
		public bool SendMonitorCommands(String strCommandsData)
		{
			// Handles monitor commands for mg2 and the 35 types only; 36dlp and 37dlp return
			// false. The first word is uppercased and selects READ, WRIT or DUMP, and any other
			// word is sent alone as a text command.
			bool bRet = false;
			CommPtr.Clear();
			CommPtr.SetCmdTerminator("\r\n");

			if(strCommandsData.Length > 0)
			{
				switch(this.typeDevice)
				{
					case DeviceType.device_mg2:
					case DeviceType.device_35:
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						CommPtr.Clear();

						Regex rx = new Regex(" ");
						String[] strArrTemp = rx.Split(strCommandsData);

						String strTemp;
						int nPos;
						strArrTemp[0]= strArrTemp[0].ToUpper();

						switch(strArrTemp[0])
						{
							case "READ":
								// Too few words shows a message box and returns false without
								// sending anything.
								if(strArrTemp.Length < 2)
								{
									MessageBox.Show("Error: Wrong Command.", "MG2Upgrade");
									break;
								}

								bRet = WriteMonitorCommandMG2(strArrTemp[0], strArrTemp[ 1], "", "");
								
								break;
							case "WRIT":
								if(strArrTemp.Length < 3)							
								{
									MessageBox.Show("Error: Wrong Command.", "MG2Upgrade");
									break;
								}
								// The data starts after the command, the address and two spaces.
								// For "writ 2000 10 1A", nPos = 4 + 4 + 2 = 10, giving "10 1A".
								nPos = strArrTemp[0].Length+strArrTemp[1].Length+2;
								strTemp = strCommandsData.Substring(nPos, strCommandsData.Length-nPos);
								bRet = WriteMonitorCommandMG2(strArrTemp[0], strArrTemp[ 1], "", strTemp);
								break;
							case "DUMP":
								if(strArrTemp.Length < 3)
								{
									MessageBox.Show("Error: Wrong Command.", "MG2Upgrade");
									break;
								}
								bRet = WriteMonitorCommandMG2(strArrTemp[0], strArrTemp[ 1], strArrTemp[2], "");
								break;
							// Only the first word goes out; any further words are dropped.
							default:															
								bRet = CommPtr.Send(strArrTemp[0]);
								break;
						}
						break;
				}
			}
			else
				return bRet;

			return bRet;
		}

		public String GetResponce(String strTerm)
		{
			// Sets the end marker for the read; an empty reply, or a type with no case, gives the
			// text "Failed".
			CommPtr.strEndRec = strTerm;
			String strResponce="Failed";
			
			switch(typeDevice)
			{
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
				{
					
					string strTemp = CommPtr.RxBuffer();

					if(strTemp.Length > 0)
						return strTemp;
					else
						return strResponce;
				}
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
				{
					String strTemp = CommPtr.RxBuffer();
					if(strTemp.Length > 0)
						return strTemp;
					else
						return strResponce;
				}
				default: break;
			}

			return strResponce;
		}
		public byte[] GetByteResponce(String strTerm)
		{
			// An empty reply, or a type without a case (device_epoch4, device_epoch4b and the
			// device_25 series), gives a two-byte zero array.
			CommPtr.strEndRec = strTerm;
			byte[] bResponce=new byte[2];
			switch(typeDevice)
			{
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
				{
					
					byte[] byTemp = CommPtr.RxByteBuffer();

					if(byTemp.Length > 0)
						return byTemp;
					else
						return bResponce;
				}
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				{
					byte[] byTemp = CommPtr.RxByteBuffer();
					if(byTemp.Length > 0)
						return byTemp;
					else
						return bResponce;
				}
				default: break;
			}

			return bResponce;
		}
		public String GetReceiveBuffer()
		{
			// When RecieveBuffer returns nothing, the comm object's temporary buffer is returned
			// instead; types with no case get "Failed".
			String strResponce="Failed";
			
			switch(typeDevice)
			{
				case DeviceType.device_epoch4:
				case DeviceType.device_epoch4plus:
				case DeviceType.device_epochlt:
				case DeviceType.device_epoch4b:
				case DeviceType.device_36dlp:
				case DeviceType.device_37dlp:
				case DeviceType.device_mg2:
				case DeviceType.device_35:
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
				{
					string strTemp = CommPtr.RecieveBuffer();
					
					if(strTemp.Length > 0)
					{
						return strTemp;
					}
					else
						return CommPtr.RxTempBuffer;
				}
				default: break;
			}

			return strResponce;
		}
		public byte[] GetByteBuffer()
		{
			// Returns the comm object's last byte data as it stands; it reads nothing new.
			return CommPtr.RxByteData;
		}

		private int ReadGageLanguageDir(CThkLangInfoCollection CustomLangInfoCol)
		{
			// Sends LANGUAGEFILEDIR? and reads up to OK\r\n. A closed port returns 0, an empty
			// reply returns -1, and a second line without SOBLANGUAGE_DIR returns -1 after
			// clearing.
			String strBuff="";
			String strOK = "OK\r\n";
			int nCount=0;

			if(CommPtr.IsOpen)
			{	
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				
				CommPtr.Send("LANGUAGEFILEDIR?");
				Thread.Sleep(100);
                
				CommPtr.strEndRec = strOK;
				strBuff = CommPtr.RxBuffer();
				CommPtr.GetStatus();
			}
			else
				return 0;
			
			if(strBuff.Length == 0)
				return -1;

			nCount=0;
			Regex rx1 = new Regex("\r\n");
			String [] strShowBuf = rx1.Split(strBuff);
		
			int nStart = -1;
            
			// The field is cleared and the parameter is filled; DeviceCustomLangDir passes the
			// field itself, so both are one collection.
			this.CustomLangInfoCol.Clear();
			if(strShowBuf[1].IndexOf("SOBLANGUAGE_DIR") >= 0)
			{
				for(int i = 2; i < strShowBuf.Length; ++i)
				{
					nStart= strShowBuf[i].IndexOf("LFD");
					if(nStart >= 0)
					{
						try
						{
							nCount++;
							
							// Fixed columns after LFD: name 16, version 6, download type 2,
							// editable 2 and base/custom 1 character. With LFD at 0 they start at
							// 3, 19, 25, 27 and 29, so a line needs at least 30 characters or the
							// exception reaches the caller.
							String strFileName  = strShowBuf[i].Substring(nStart+3,  16);
							String strVersion   = strShowBuf[i].Substring(nStart+19, 6);
							String strDwnType   = strShowBuf[i].Substring(nStart+25, 2);
							String strEditable  = strShowBuf[i].Substring(nStart+27, 2);
							String strBaseCustom= strShowBuf[i].Substring(nStart+29, 1);
							
							CThkLanguageInfo langInfo = new CThkLanguageInfo(strFileName, strVersion, 
								strDwnType, strEditable, strBaseCustom);
							CustomLangInfoCol.Add(langInfo);							
						}
						catch(Exception er)
						{
							er.ToString();
							throw er;
						}
					}
				}
			}
			else
			{
				return -1;
			}
			return 0;
		}

		public CThkLangInfoCollection DeviceCustomLangDir
		{
			get
			{
				// Only 35dl and 35dlhp read the language directory; other types get the collection
				// back unchanged.
				int nSaveTO = CommPtr.TimeOut;
				CommPtr.TimeOut=200;
                
				switch(typeDevice)
				{
					case DeviceType.device_35dl:
					case DeviceType.device_35dlhp:
						if(ReadGageLanguageDir(CustomLangInfoCol) == -1)
							CustomLangInfoCol.Clear();
						break;
					case DeviceType.device_epoch4plus:
					case DeviceType.device_epochlt:
						break;
					case DeviceType.device_36dlp:
					case DeviceType.device_37dlp:
					case DeviceType.device_mg2:
					case DeviceType.device_35:
						break;
				}
    
				CommPtr.TimeOut = nSaveTO;										
				
				return CustomLangInfoCol;
			}
		}

		public String ReadLanguageFile(String strName)
		{
			int nSaveTO = CommPtr.TimeOut;
			CommPtr.TimeOut=200;
			// UploadRet is set true and then false if the error field is not NO_ERROR. The field
			// is not reset first, so an error left by an earlier call also gives false.
			UploadRet = true;
			String rBuf = "";
			switch(typeDevice)
			{
				case DeviceType.device_35dl:
				case DeviceType.device_35dlhp:
					rBuf = ReadGageLanguageFile(strName);
					break;
				default:
					break;
			}
			CommPtr.TimeOut = nSaveTO;
			if(error != ERROR_FLAG.NO_ERROR)
				UploadRet = false;
			return rBuf;
		}

		private String ReadGageLanguageFile(String strCmd)
		{
			// Sends the caller's text as the command, waits one second and reads up to OK\r\n. It
			// also sets strOK, which the snapshot readers use as their end marker.
			String strBuffer="";
            
			String strTerm = "OK\r\n";

			// Check to if the port is opened
			CommPtr.Clear();
			CommPtr.TimeOut=200;
			if(CommPtr.IsOpen)
			{
				// Reset the buffer
				CommPtr.RxDataUpdate("");
				CommPtr.Clear();
				strOK="OK\r\n";
				CommPtr.Send(strCmd);

				Thread.Sleep(1000);
				CommPtr.strEndRec = strTerm;

				strBuffer = CommPtr.RxBuffer();
				if(strBuffer.Length <= 0)
				{
					error = ERROR_FLAG.ERROR_OPEN_FILE;
				}
				CommPtr.GetStatus();
			}
			else
				return "";
			
			return strBuffer;
		}

public void UploadLanguageFile()
{
	// Runs on the worker thread started by WriteLanguageFile; only the three 35 types write, and
	// other types or a missing file end with UploadRet false.
	bool bRet = false;
			
	FileInfo fi = new FileInfo(strUploadFile);

	if(fi.Exists)
	{
		nUploadFileLength = fi.Length;
		FileStream fs = new FileStream(strUploadFile, FileMode.Open);

		switch(typeDevice)
		{
			case DeviceType.device_35:
			case DeviceType.device_35dl:
			case DeviceType.device_35dlhp:
				StreamReader sr = new StreamReader(fs);
				bRet = WriteThkLanguageFile(sr);
				sr.Close();
				break;
		}
		fs.Close();
	}
	UploadRet = bRet;
	UploadCompleted = true;
}
private bool WriteThkLanguageFile(StreamReader sr)
{
	// Same line-by-line scheme as WriteThkAppSetup with the LANGUAGEFILEWRITE= header, a
	// one-second pause and 15 ms between lines.
	bool bRet = false;

	nUploadedLength = 0;
	CommPtr.Clear();
	CommPtr.SetCmdTerminator("");
	switch(typeDevice)
	{
		case DeviceType.device_35:
		case DeviceType.device_35dl:
		case DeviceType.device_35dlhp:
			CommPtr.Clear();
			String buffer;
			Regex rx = new Regex("\r\n");
			buffer = sr.ReadToEnd();
			String [] buffers = rx.Split(buffer);

			if(CommPtr.Send("LANGUAGEFILEWRITE="))
			{
				CommPtr.SetCmdTerminator("\r\n");
				Thread.Sleep(1000);
				bRet = true;
				// As in the other writers, the element after the final CRLF is not sent.
				for(int i = 0; i < buffers.Length-1; i++)
				{  
					if(!CommPtr.Send(buffers[i]))
					{
						break;
					}
					Thread.Sleep(15);					
					nUploadedLength += buffers[i].Length;
				}                      
			}

			break;
		case DeviceType.device_36dlp:
			break;
		case DeviceType.device_37dlp:
			break;
		case DeviceType.device_mg2:
			break;
	}

	// The reply is read with a timeout of 10. An empty reply counts as success, and only a reply
	// containing ER records ERROR_WRITING.
	int saveTO = CommPtr.TimeOut;
	CommPtr.TimeOut = 10;
	String strValue="";
	strValue = CommPtr.RxBuffer();
			
	if(strValue.Length != 0 && strValue.IndexOf("ER") >= 0)
	{
		error = ERROR_FLAG.ERROR_WRITING;
		bRet = false;
	}
			
	CommPtr.TimeOut = saveTO;

	return bRet;
}

		public bool WriteLanguageFile(String strFileName)
		{
			// Stores the path and starts UploadLanguageFile on a worker thread; the true result
			// only means that the thread was started.
			UploadCompleted = false;
			strUploadFile = strFileName;
			nUploadFileNum = 0;

			Thread thdSS = new Thread(new ThreadStart(UploadLanguageFile));
			thdSS.Start();
			
			return true;
		}

		#endregion
    }
}
