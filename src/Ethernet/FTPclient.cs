using System;

namespace BTUtils
{
    /// <summary>
    /// The steps of an Ethernet job, reported as the operation code of ReportProgress; each
    /// takes the StatusCodes number of the same step.
    /// </summary>
    public enum ReportStep
    {
        sendingGet_DeviceId_Cmd = calravia.DrariVel.StatusCodes.checkDevice,
        requestingDevForFtp = calravia.DrariVel.StatusCodes.ftpRequest,
        waitUntilUploadProcessIsEnded = calravia.DrariVel.StatusCodes.waitingEndOperation,
        operationOk = calravia.DrariVel.StatusCodes.fileSent,
        startingConnection = calravia.DrariVel.StatusCodes.initConnection,
        connectingStbToService = calravia.DrariVel.StatusCodes.connectingAttempt,
        sendingConnectionRq = calravia.DrariVel.StatusCodes.waitingResponse,
        responseToConnectionRqOk = calravia.DrariVel.StatusCodes.connCompleted,
        authOk = calravia.DrariVel.StatusCodes.authCompleted,
        connectSTBtoFTP = calravia.DrariVel.StatusCodes.ftpConnect,
        connectedSTBtoFTPOk = calravia.DrariVel.StatusCodes.ftpConnected,
        downloadFileFromD2P = calravia.DrariVel.StatusCodes.ftpDownload,
        uploadFileToD2P = calravia.DrariVel.StatusCodes.ftpUpload,
        flashWriting = calravia.DrariVel.StatusCodes.waitingFlashWriteCompletion,
        fileBeingProcessed = calravia.DrariVel.StatusCodes.uploadingFile,
    }

    /// <summary>
    /// Moves files to and from the device's FTP server. Declared so that the library builds; the
    /// Ethernet link fills in its behaviour.
    /// </summary>
    public class FTPclient
    {
        public delegate void FTPWorkProgressPercentageHandler(int percentage);

        public event FTPWorkProgressPercentageHandler FTPWorkProgressPercentage;

        public FTPclient(string hostname, string username, string password)
        {
            throw new NotSupportedException("Ethernet link not done yet");
        }

        public Exception LastException { get; private set; }

        public bool Upload(string localFilename, string targetFilename) { throw new NotSupportedException(); }
        public bool Download(string sourceFilename, string localFilename, bool permitOverwrite) { throw new NotSupportedException(); }
        public void Close() { }
    }
}
