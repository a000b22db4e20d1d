// Stand-in for the instrument maker's packet library PANGAGEFTPLib (a COM DLL that can't be had).
// It frames text as the caller sends it: whole lines ended by CRLF.
namespace PANGAGEFTPLib
{
	public class FTPPacketClass
	{
		/// <summary>
		/// packet becomes the command as one line ended by CRLF.
		/// </summary>
		public void ParseCommand(object command, ref object packet)
		{
			packet = (string)command + "\r\n";
		}

		/// <summary>
		/// lines becomes the text with its last line ended by CRLF.
		/// </summary>
		public void ParseLineforSend(object text, ref object lines)
		{
			string strText = (string)text;
			lines = strText.EndsWith("\r\n") ? strText : strText + "\r\n";
		}
	}
}
