/*
 * Declares the port contract: open and close the port, send a string, read back text or bytes, and
 * set a product id.
 */
namespace Hardware
{
	public interface IComm
	{
		[System.Runtime.InteropServices.DispId(1)]
		bool OpenPort();
		void ClosePort();
		[System.Runtime.InteropServices.DispId(2)]
		byte[] RxByteBuffer();
		string RecieveBuffer();
		[System.Runtime.InteropServices.DispId(4)]
		bool Send(string str);
		[System.Runtime.InteropServices.DispId(3)]
		long ProducID{set;}
		byte [] RxByteDataBuffer { get; }

	}
}
