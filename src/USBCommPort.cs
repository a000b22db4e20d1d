/*
 * Talks to a USB device through the USBComm library, using one write pipe and one read pipe. Sends
 * append strCmdTerm and, on success, copy what was sent to an optional log writer. Reads pull
 * chunks from the read pipe until strEndRec appears in the accumulated byte data or too many empty
 * reads come in a row. RxBuffer and RxByteBuffer then return what was collected and call Clear.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Timers;
using USBComm;


namespace Hardware
{
	public class USBCommPort: Comm
	{
		/// <summary>
		/// These pipe numbers go to every USBPort call: all writes use WritePipe and all reads use
		/// ReadPipe.
		/// </summary>
		private const int WritePipe = 2;
		private const int ReadPipe = 134;

		private USBComm.USBPort Port;
		public ManualResetEvent eventReadBuf;

		public string ReadBuff;
		
		FileStream		fs;  	      //LogFile
		BinaryWriter	bw;

		public USBCommPort()
		{
			ChkUpdate=false;
			TxStr="";
			RxBytes=0;
			RxString="";
			RxCount="0";
			RxData="";
			ReadBuff="";
			Status="";
			Settings="";
            
			strEndRec="OK";
							
			RecvTimer = new System.Timers.Timer(); 
			RecvRate = RecvTimer.Interval.ToString(); 

			Port=new USBComm.USBPort();
			
			eventReadBuf=new ManualResetEvent(false);
		}
		
		public override bool OpenPort()
		{   
			if(Port.OpenUSBDevice())
				return true;
			else
				return false;
		}

		public override bool Reset()
		{
			return true;
		}

		private void WritetoLog(byte[] bBuff, int nBytes)
		{
			if(bw!=null)
				bw.Write(bBuff, 0, nBytes);
		}

		private void WritetoLog(char[] cBuff, int nBytes)
		{
			if(bw!=null)
				bw.Write(cBuff, 0, nBytes);
		}

		public override int TimeOut
		{
			get 
			{
				return nTimeOut; 
			}
			set 
			{
				nTimeOut=value;
			}

		}

		public override bool Send(string str)
		{
			bool bRet = false;			
			TxStr = str+strCmdTerm;
			int nIOReturn=0; 
			if(Port.IsUSBOpen())
			{
				if(TxStr!="")
				{
					//Write String to the USBPort
					nIOReturn = Port.WriteUSBPipe(WritePipe, TxStr);
					//Check for IO Operation: Fail(if <0) or Success(Bytes Sent)
					if(nIOReturn<0)
						Status="ERROR - Writing to USB Port.";
					else
					{
						bRet=true;
						Status="Sent The Transmit Line.";
						// Logs only the nIOReturn characters the port reported as written;
						// WritetoLog does nothing while bw is null.
						WritetoLog(TxStr.ToCharArray(0, nIOReturn), nIOReturn);
					}
				}
			}
			else
				Status="ERROR - Cannot Send: The USB Port Is Closed.";
			return bRet;
		}

		public override bool SendByte(byte[] cBuffer, int nSize)
		{
			bool bRet = false;
			int nLengthTerm=strCmdTerm.Length;
			byte[] strBuffer=new byte[nSize+nLengthTerm];
			
			for(int i=0; i<nSize; ++i)
				strBuffer[i] = cBuffer[i] ;
			
			for(int i=0; i<nLengthTerm; ++i)
				strBuffer[nSize+i] = (byte)strCmdTerm[i];
			
			int nIOReturn=0; 
			
			if(Port.IsUSBOpen())
			{
				if(nSize > 0)
				{
					//Write String to the USBPort
					nIOReturn = Port.WriteByteUSBPipe(WritePipe, ref strBuffer[0], nSize+nLengthTerm);
					//Check for IO Operation: Fail(if <0) or Success(Bytes Sent)
					if(nIOReturn<(nSize+nLengthTerm))
						Status="ERROR - Writing to USB Port.";
					else
					{
						bRet=true;
						Status="Sent The Transmit Line.";
						WritetoLog(strBuffer, nIOReturn);
					}
				}
			}
			else
				Status="ERROR - Cannot Send: The USB Port Is Closed.";
			
			return bRet;
		}

		public override void ClosePort()
		{
			if(Port.IsUSBOpen())
				Port.CloseUSBDevice();

			RecvTimer.Enabled=false;
		}

		public override void Quit()
		{
			ClosePort();
			Port = null;

			if(bw != null)
				bw.Close();

		}
		
		public override bool IsOpen
		{
			get
			{
				return Port.IsUSBOpen();
			}
		}
		
		/// <summary>
		/// The getter always returns 0; the setter narrows the value to int before passing it on.
		/// </summary>
		public override long ProducID
		{
			get
			{
				return 0;
			}
			set
			{
				Port.SetProductID((int)value);
			}
		}

		public override string RxBuffer()
		{
			string strStream;

			try
			{
				// Text already in RxData is saved and handed to ReadBuffer, so a reply that
				// already contains strEndRec returns without reading the pipe; the result is the
				// earlier text followed by the newly read text.
				strStream = RxData;
				Clear();
				ReadBuffer(strStream);
				strStream+=RxData;
				Clear();
				
				return strStream;
			}
			catch(Exception ex)
			{
				string strTemp="Error: ";
				strTemp += ex.Message;
				strTemp += " Line: ";
				strTemp += ex.Source;
				return "";
			}
		}

		public override byte[] RxByteBuffer()
		{
			string strTempBuff;
			byte[] RxByteStream;
			try
			{
				strTempBuff = RxData;
				Clear();
				ReadBuffer(strTempBuff);					
				RxByteStream = RxByteData;
				Clear();

				return RxByteStream;
			}
			catch(Exception ex)
			{
				string strTemp="Error: ";
				strTemp += ex.Message;
				strTemp += " Line: ";
				strTemp += ex.Source;
				byte[] bEmpty=new byte[0];

				return bEmpty;
			}
		}

		private bool ReadBuffer(string strTempBuffer)
		{
			bool bRet=true;
			long nTryCount=0;

			bool bread=false;

			try
			{
				// Here strEndRec is used as a regular-expression pattern, while the loop below
				// matches it with ArrayFind on the accumulated byte data.
				Regex oRegEx=new Regex(strEndRec);
				if(oRegEx.IsMatch(strTempBuffer))
					return true;
				

				while(!(bread))
				{
					//Read a Byte Array from USBPort.
					//USBComm library will try (based on timeout) for
					//valid IO Operation. If fails or timesout returns null
					byte[] strTempBuff=Port.GetCharUSBData(ReadPipe, nTimeOut);

					if(strTempBuff!=null && strTempBuff.Length>0)
					{
						RxByteDataUpdate(ref strTempBuff);
						bread = ArrayFind(ref RxByteData, strEndRec);
						nTryCount = 0;
					}
					else
					{
						nTryCount++;
						// Only empty reads in a row count, since data resets nTryCount; going past
						// nReadingRetray ends the loop with false, and the callers still return
						// whatever was collected.
						if(nTryCount>nReadingRetray)
						{
							bRet=false;
							break;
						}
					}

				}	

				// RxData is rebuilt as ASCII from all of RxByteData, unlike the UTF-8 decoding in
				// RecieveBuffer.
				RxData = Encoding.ASCII.GetString(RxByteData);
				return bRet;
			}
			catch(Exception ex)
			{
				string strTemp="Error: ";
				strTemp += ex.Message;
				strTemp += " Line: ";
				strTemp += ex.Source;
				return false;
			}
		}

		public override string RecieveBuffer()
		{
			// Makes one read with nTimeOut; unlike ReadBuffer, it does not look for strEndRec and
			// appends straight to RxData.
			byte[] strTempBuff = Port.GetCharUSBData(ReadPipe, nTimeOut);
			if(strTempBuff!=null)
			{
				RxData += Encoding.UTF8.GetString(strTempBuff);
				RxByteDataUpdate(ref strTempBuff);
			}			
			return RxData;
		}
	}
}
