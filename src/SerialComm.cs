/*
 * Drives a serial port through the SerialPorts library for command and reply exchanges. The
 * constructor routes the library's error and receive callbacks into Status and the shared receive
 * text, lists the available COM ports and binds the named port. OpenPort must succeed before Send
 * does anything. Outgoing strings get strCmdTerm appended and are sent as UTF-8. RxBuffer and
 * RxByteBuffer run ReadBuffer on a worker thread that polls until the end marker arrives or the
 * line goes quiet, then return the data gathered so far.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Windows.Forms;
using SerialPorts;

namespace Hardware
{
	public class SerialComm : Comm
	{
		private SerialPorts.SerialPort Port;
		
		SerialPorts.WithEvents Func;

		public System.Threading.ManualResetEvent eventReadBuf;

		public SerialComm(string strPortName)
		{
			// A name shorter than four characters makes the constructor return at once, so Port,
			// Func, RecvTimer and eventReadBuf all stay null.
			if(strPortName.Length < 4)
				return;
			
			RecvTimer = new System.Timers.Timer(); 
			RecvRate = RecvTimer.Interval.ToString(); 

			Func = new SerialPorts.WithEvents();
			Func.Error = new SerialPorts.StrnFunc(OnError);
			Func.RxChar = new SerialPorts.ByteFunc(OnRecvI);
			
			// The array has MAX_PORTS slots, but FillAvailable fills it only from the front, so
			// any unused slots at the end stay null.
			m_strAvailablePorts = new string[MAX_PORTS];
			FillAvailable(m_strAvailablePorts);
			Port = new SerialPorts.SerialPort(Func, strPortName);

			// ReadBuffer stops polling once this marker is found in a received chunk.
			strEndRec = "OK";
			
			eventReadBuf = new System.Threading.ManualResetEvent(false);
		}

		protected void Dispose(bool disposing)
		{
		}

		public override bool OpenPort()
		{
			return PortControl();
		}

		/// <summary>
		/// Returns true whenever the port is open, even if SendStr writes only part of the line;
		/// that case shows only in Status, which SendBuf sets.
		/// </summary>
		public override bool Send(string str)
		{
			bool bRet = false;
			TxStr = str + strCmdTerm;

			if(Port.IsOpen)
			{
				if(TxStr != "")
                {
					SendStr(TxStr);
                }
					
				bRet = true;
				Status = "Sent The Transmit Line.";
			}
			else
				Status = "ERROR - Cannot Send: The Serial Port Is Closed.";
			
			return bRet;
		}

		public override string ConfigFileName
		{
			get
			{
				return Port.ConfigFileName;
			}
			set
			{
				Port.ConfigFileName = value;
			}
		}

		public override bool Config()
		{
			SerialPorts.Settings Dlg = new SerialPorts.Settings(Port.ConfigFileName, Port.Cnfg, m_strAvailablePorts);
			DialogResult res = Dlg.ShowDialog();
			if(res == DialogResult.OK)
				return true;
			return false;
		}

		public override void ClosePort()
		{
			if(Port.IsOpen)
				Port.Close();
			Settings = "";
			HndShake = "";
			RecvTimer.Enabled = false;
			Status = "Selected Port Closed.";
		}

		public override void Quit()
		{
			ClosePort();
			Port = null;
		}

		/// <summary>
		/// Probes COM1 through COM{MAX_PORTS} with a separate port object and packs each name that
		/// passes Available into the array in ascending order, each with a trailing colon.
		/// </summary>
		private void FillAvailable(string[] strAvailable)
		{
			string S;
			int i = 0;
			SerialPorts.SerialPort P = new SerialPorts.SerialPort(Func, "COM20:");
			for(int PortIx=1; PortIx<=MAX_PORTS; ++PortIx)
			{
				S = "COM" + PortIx.ToString() + ":";
				if(P.Available(S))
				{
					strAvailable[i] = S;
					++i;
				}
			}
		}

		public override void RxDataUpdate(string s)
		{
			// Text is appended, never replaced, so RxData keeps growing across reads and RxCount
			// holds the running character count as a string.
			RxBytes += s.Length;
			RxString += s;
			RxCount = RxBytes.ToString();
			RxData = RxString;
		}		

		private int PortIndex
		{
			get
			{
				string Temp;

				if(Port == null)  return -1;

				Temp=Port.Cnfg.PortName;
				// Strips the "COM" prefix and the trailing colon: "COM12:" gives Substring(3, 2) =
				// "12", so the index is 12.
				return
					Convert.ToInt32(Temp.Substring(3, Temp.Length - 4), 10);
			}
		}

		public override string PortName
		{
			get
			{
				if(Port == null)  return "";
					return Port.Cnfg.PortName;
			}
		}

		bool PortControl()
		{
			bool retc = false;   //neg retc
			// If the port is already open, nothing happens and false is returned, so OpenPort
			// reports false in that case.
			if(!Port.IsOpen)
			{
				if(!Port.Open(PortIndex))
					Status = Port.Fault;
				else
				{
					Settings = PortSettings;
					HndShake = HsType;
					Status = "Selected Port Opened OK.";
					retc=true;
				}
			}
			return retc;  //true if ok
		}

		uint SendStr(string s)
		{
			uint Result = 0;
			if(s != "")
			{
				byte[] buff = Encoding.UTF8.GetBytes(s);
				Result = SendBuf(buff, buff.Length);
			}
			return Result;
		}

		public override bool SendByte(byte[] cBuffer, int nSize)
		{
			uint Result = 0;
			// Each terminator char is cast to a byte, which keeps only its low eight bits; true
			// means at least one byte was written.
			int nLengthTerm = strCmdTerm.Length;
			byte[] buff = new byte[nSize + nLengthTerm];

			for(int i=0; i < nSize; i++)
				buff[i] = cBuffer[i] ;
			
			for(int i=0; i<nLengthTerm; ++i)
				buff[nSize+i] = (byte)strCmdTerm[i];
				
			Result = SendBuf(buff, nSize + nLengthTerm);
				
			return (Result != 0);
		}

		uint SendBuf(byte[] b, int nSize)
		{
			uint i = 0;

			if(nSize > 0)
			{
				i = Port.Send(b, nSize);
				// A short write is found by comparing with the whole array length, which equals
				// nSize for both callers in this class.
				if(i != b.Length)
					Status =  Port.Fault;
			}
			return i;
		}
    
		public override string GetStatus()
		{
			return Status;
		}

		public override string PortSettings
		{
			get
			{
				// Builds a colon-separated summary: the baud enum name without its first five
				// characters, the parity initial, the data-bit count, then the stop bits as 1, 1.5
				// or 2.
				string Temp= Port.Cnfg.BaudRate.ToString().Substring(5);
				Temp+= ":" + Port.Cnfg.Parity.ToString().Substring(0, 1);
				Temp+= ":" + ((int)Port.Cnfg.DataBits).ToString();
				if(Port.Cnfg.StopBits==StopBits.StopBit_1)
					Temp+= ":1";
				else if(Port.Cnfg.StopBits==StopBits.StopBit_15)
					Temp+= ":1.5";
				else if(Port.Cnfg.StopBits==StopBits.StopBit_2)
					Temp+= ":2";

				return Temp;
			}
			set
			{
				// Expects "port,baud,databits,parity,stopbits"; with fewer than five fields
				// nothing changes, and any extra fields are ignored.
				Regex r=new Regex(",");

				string[] strSplitter=r.Split(value);
				int icnt=strSplitter.Length;

				if(icnt<5)  return;
            
				Port.Cnfg.PortName=strSplitter[0];
				Port.Cnfg.BaudRate=(LineSpeed)int.Parse(strSplitter[1]);
				Port.Cnfg.Parity=(Parity)byte.Parse(strSplitter[3]);
				Port.Cnfg.DataBits=(ByteSize)byte.Parse(strSplitter[2]);
				Port.Cnfg.StopBits=(StopBits)byte.Parse(strSplitter[4]);

				// An open port is closed and opened again so that the new settings take effect.
				if(Port.IsOpen)
				{
					Port.Close();
					OpenPort();
				}      
			}
		}

		public override string HsType
		{
			get
			{
				if(Port.Cnfg.FlowCtrl==Handshake.None)
					return "NONE";
				if(Port.Cnfg.FlowCtrl==Handshake.CtsRts)
					return "CTS/RTS";
				if(Port.Cnfg.FlowCtrl==Handshake.DsrDtr)
					return "DSR/DTR";
				if(Port.Cnfg.FlowCtrl==Handshake.XonXoff)
					return "XON/XOFF";

				return "UNKOWN";
			}
			set
			{
				string str=value.ToUpper();

				// Matching ignores case and checks only the start of the text, so "cts/rts-x"
				// selects CtsRts; text that matches nothing leaves FlowCtrl unchanged.
				if(str.IndexOf("NONE")==0)
					Port.Cnfg.FlowCtrl=Handshake.None;
				else if(str.IndexOf("CTS/RTS")==0)
					Port.Cnfg.FlowCtrl=Handshake.CtsRts;
				else if(str.IndexOf("DSR/DTR")==0)
					Port.Cnfg.FlowCtrl=Handshake.DsrDtr;
				else if(str.IndexOf("XON/XOFF")==0)
					Port.Cnfg.FlowCtrl=Handshake.XonXoff;               
			}
		}
        
		public override bool IsOpen
		{
			get
			{
				return Port.IsOpen;
			}
		}

		public override string RxBuffer()
		{
			Thread eventRdThread=new Thread(new ThreadStart(ReadBuffer));
			
			// The event must be reset before the thread starts, or a signal left over from the
			// previous read would release the wait at once.
			eventReadBuf.Reset();
			
			eventRdThread.Start();
			
			// Blocks until ReadBuffer sets the event, then waits another 100 ms and returns the
			// accumulated RxData.
			if(eventReadBuf.WaitOne())      
			{
				eventRdThread.Abort();
				eventRdThread.Join();   
				System.Threading.Thread.Sleep(100);     
			}
			else
			{
				eventRdThread.Abort();
				eventRdThread.Join();   
				System.Threading.Thread.Sleep(100);     
				RxData="";
			}
			
			return RxData;
		}

		public override byte[] RxByteBuffer()
		{
			
			try
			{
				Thread eventRdThread=new Thread(new ThreadStart(ReadBuffer));
			
				eventReadBuf.Reset();
			
				eventRdThread.Start();
			
				if(eventReadBuf.WaitOne())      
				{
					eventRdThread.Abort();
					eventRdThread.Join();   
					System.Threading.Thread.Sleep(100);     
				}
				else
				{
					eventRdThread.Abort();
					eventRdThread.Join();   
					System.Threading.Thread.Sleep(100);     
					RxData="";
				}
			
				return RxByteData;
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

		/// <summary>
		/// Polls every 50 ms. Each empty poll counts toward a limit of 20 and any data resets the
		/// count, so the loop ends after about one second of silence, or as soon as a single chunk
		/// contains strEndRec.
		/// </summary>
		void ReadBuffer()
		{
			long nTryCount=0;

			bool bread = false;

			byte[] strTempBuff = null;
			
			while(!(bread) && nTryCount < 20)
			{
				int iBytes=(int)Port.Recv(ref strTempBuff);
				if(iBytes>0)
				{
					RxByteDataUpdate(ref strTempBuff);
					bread = ArrayFind(ref strTempBuff, strEndRec);
					nTryCount = 0;
					RxDataUpdate(Encoding.UTF8.GetString(strTempBuff));
				}
				else
					nTryCount++;

				System.Threading.Thread.Sleep(50);				
			}
			
			// Releases the waiting RxBuffer or RxByteBuffer call whether or not the marker was
			// found.
			eventReadBuf.Set();
		}

		/// <summary>
		/// Makes one Recv, appends any data, pauses 50 ms and returns all the text gathered so far,
		/// not just this chunk.
		/// </summary>
		public override string RecieveBuffer()
		{
			byte[] strTempBuff = null;
			uint interval = Port.Recv(ref strTempBuff);
			if(interval > 0)
			{
				RxByteDataUpdate(ref strTempBuff);
				RxDataUpdate(Encoding.UTF8.GetString(strTempBuff));
			}
			System.Threading.Thread.Sleep(50);
			return RxData;
		}

		public override bool ReceiveMode
		{
			get
			{
				return Port.Cnfg.ReceiveMode;
			}
			set
			{
				Port.Cnfg.ReceiveMode = value;
			}
		}

		internal void  OnError(string fault)
		{
			Status = fault;
		}

		/// <summary>
		/// The library's receive callback feeds the same RxString and RxData accumulation that the
		/// polling reads use.
		/// </summary>
		internal void OnRecvI(byte[]b)
		{
			RxDataUpdate(Encoding.UTF8.GetString(b));
		}
	}
}
