/*
 * Declares two COM-hidden string callbacks, one here and one in the Ethernet sub-namespace.
 */
namespace calravia.DrariVel
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public delegate void AsyncDataRecievedEventHandler(string data);
}
namespace calravia.DrariVel.Ethernet
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public delegate void LogdataReceivedEventHandler(string data);
}
