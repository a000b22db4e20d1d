/*
 * Defines a base communication-port class whose virtual members give do-nothing defaults (false,
 * empty strings, "UNKNOWN") for opening, sending, configuring and closing, alongside shared
 * receive state held as text fields and a growing byte array. Received bytes are appended through
 * RxByteDataUpdate, and ArrayFind checks the tail of such a buffer for a terminator like the one
 * stored by SetCmdTerminator. Clear resets receive and transmit state. Timeout and retry counts
 * are plain stored values behind overridable properties. DevicesInfo groups a device's name, type,
 * communication string, device reference and initialization flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Media;


namespace Hardware
{
    public class Comm : IComm
    {

        protected const int MAX_PORTS = 32;

        protected const int RANDOM_LO = 32;

        protected const int RANDOM_HI = 127;

        protected const int RANDOM_CNT = 80;

        protected System.Timers.Timer RecvTimer;


        public string TxStr;
        public string RxCount;
        public string RxData;
        protected string Status;
        protected string Settings;
        protected string HndShake;
        protected string RecvRate;
        protected string[] m_strAvailablePorts;
        protected bool ChkRxEcho;
        protected bool ChkUpdate;
        protected string strCmdTerm;

        protected int RxBytes = 0;
        public byte[] RxByteData;
        public string RxString = "";
        public string strEndRec;

        protected int nTimeOut = 1000;
        protected int nReadingRetray = 50;
        

        /// <summary>
        /// Every string starts empty rather than null, and RxByteData starts as a zero-length array
        /// so RxByteDataUpdate can read its length on the first append.
        /// </summary>
        public Comm()
        {
            ChkRxEcho = false;
            ChkUpdate = false;
            TxStr = "";
            RxBytes = 0;
            RxString = "";
            RxCount = "0";
            RxData = "";
            RxByteData = new byte[0];
            Status = "";
            Settings = "";
            HndShake = "";
            strCmdTerm = "";
        }
        public virtual bool OpenPort()
        {
            return false;
        }
        public virtual bool Reset()
        {
            return false;
        }
        public virtual bool Send(string str)
        {
            return false;
        }
        public virtual bool SendByte(byte[] cBuffer, int nSize)
        {
            return false;
        }
        /// <summary>
        /// Resets only receive and transmit state; Settings, HndShake and the command terminator
        /// keep their values.
        /// </summary>
        public virtual void Clear()
        {
            TxStr = "";
            RxBytes = 0;
            RxString = "";
            RxCount = "0";
            RxData = "";
            RxByteData = new byte[0];
            Status = "";
        }
        public virtual bool Config()
        {
            return false;
        }
        public virtual void ClosePort()
        {
        }
        public virtual void Quit()
        {
        }

        public virtual string PortSettings
        {
            get
            {
                return "";
            }
            set
            {
            }
        }
        public virtual string HsType
        {
            get
            {
                return "UNKNOWN";
            }
            set
            {
            }
        }
        protected virtual void TxDataUpdate(string s)
        {
        }
        public virtual void RxDataUpdate(string s)
        {
        }
        public virtual string GetStatus()
        {
            return Status;
        }
        public virtual string RecieveBuffer()
        {
            return "";
        }
        /// <summary>
        /// Accepts any string and always reports success.
        /// </summary>
        public virtual bool SetCmdTerminator(string strTerm)
        {
            strCmdTerm = strTerm;
            return true;
        }

        /// <summary>
        /// Builds a new array of the combined length, copying the old data first and b after it;
        /// for example, 3 held bytes plus 2 new ones give 5 bytes, with b starting at index 3.
        /// Because the array is replaced rather than grown in place, an array returned earlier by
        /// RxByteBuffer keeps its old contents.
        /// </summary>
        protected virtual void RxByteDataUpdate(ref byte[] b)
        {
            int sRxResultGet = b.GetLength(0);
            int sRxCurGet = RxByteData.GetLength(0);

            // checked makes an overflowing total length throw OverflowException instead of
            // wrapping to a negative size.
            int sRxByteRead = checked(sRxCurGet + sRxResultGet);
            byte[] ReadingByte = new byte[sRxByteRead];
            RxByteData.CopyTo(ReadingByte, 0);
            b.CopyTo(ReadingByte, sRxCurGet);
            RxByteData = ReadingByte;
        }

        /// <summary>
        /// Matches str backwards from the end of the buffer, comparing each byte with a char code,
        /// so only characters below 256 can match; a full match anywhere in the scanned tail
        /// returns true.
        /// </summary>
        protected virtual bool ArrayFind(ref byte[] bArray, string str)
        {
            int i = 0;
            int j = str.Length;
            i = j - 1;

            // Limits the scan to the last j + 100 bytes: with 150 bytes and the two-character
            // terminator "\r\n", indices 149 down to 48 are checked.
            int k = bArray.Length - (j + 100);
            if (k < 0)
            {
                k = 0;
            }
            for (int c = bArray.Length - 1; c >= k; c--)
            {
                if (bArray[c] == str[i])
                {
                    i--;
                }
                else
                {
                    // A mismatch restarts matching at the terminator's last character, which the
                    // current byte may be, so only an unbroken run of matching bytes counts.
                    i = (bArray[c] == str[j - 1]) ? j - 2 : j - 1;
                }
                // i reaches -1 only after every terminator character has matched in sequence; for
                // bytes ending 'K','\r','\n', the '\n' brings i to 0 and the '\r' to -1.
                if (i == -1)
                {
                    return true;
                }
            }

            return false;
        }

        public virtual string CmdTerminator
        {
            get
            {
                return strCmdTerm;
            }
        }

        public virtual bool IsOpen
        {
            get
            {
                return false;
            }
        }

        public virtual string RxBuffer()
        {
                return RxData;
        }

        /// <summary>
        /// Returns the live array itself, not a copy.
        /// </summary>
        public virtual byte[] RxByteBuffer()
        {
            return RxByteData; 
        }

        public virtual byte[] RxByteDataBuffer { get { return RxByteData; } }
        public virtual string RxTempBuffer { get { return RxString; } }


        public virtual bool ReceiveMode
        {
            get { return false; }
            set { }
        }

        public virtual string ConfigFileName
        {
            get { return ""; }
            set { }
        }

        public virtual string PortName { get { return ""; } }

        public virtual long ProducID
        {
            get { return 0; }
            set { }
        }
        public virtual int TimeOut
        {
            get { return nTimeOut; }
            set { nTimeOut = value; }
        }
        public virtual int ReadingRetray
        {
            get { return nReadingRetray; }
            set { nReadingRetray = value; }
        }
    }

    public  class DevicesInfo
    {
        public string strName;
        public DeviceType eDeviceType;
        public string strComm;
        public Device DevPtr;
        public bool bInitialized;
    }
}
