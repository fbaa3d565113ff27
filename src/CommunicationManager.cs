
/*
 * Internal, COM-hidden contract for a text transport: write strings, read with optional timeouts
 * and acknowledgement strings, and query ACK and NACK markers.
 */
namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal interface CommunicationManager
    {
        bool Write(string data);
        string Read();
        string Read(string[] ackStrings);
        string Read(int timeout);
        /// <summary>
        /// The trailing options default to null arrays and a zero polling interval.
        /// </summary>
        string Read(int timeout, string[] ackStrings, string[] nackStrings = null, char[] resetTimerChars = null, int pollingMaxInterval = 0);
        int GetReadDefaultTimeout();
        int GetWriteDefaultTimeout();

        string GetACK();
        string GetNACK();

        void SetFullScale(int value);
        void ResetFullScale();

        void Dispose();
    }
}
