using System;
using System.IO;
using System.Net;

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
    /// Moves files to and from the device's FTP server with the framework's FTP client, in
    /// binary and passive mode, one request a file. A failure returns false and is kept in
    /// LastException.
    /// </summary>
    public class FTPclient
    {
        /// <summary>The FTP port of the device, like EthernetProtocolUtility.DEFAULT_PORT.</summary>
        public static int Port = 21;

        public delegate void FTPWorkProgressPercentageHandler(int percentage);

        /// <summary>
        /// Raised with the percentage done after each block, only when a handler is attached and
        /// the length is known.
        /// </summary>
        public event FTPWorkProgressPercentageHandler FTPWorkProgressPercentage;

        private readonly string _hostname;
        private readonly NetworkCredential _credential;

        public FTPclient(string hostname, string username, string password)
        {
            _hostname = hostname;
            _credential = new NetworkCredential(username, password);
        }

        /// <summary>
        /// Set only by Download's overwrite check and by Transfer.
        /// </summary>
        public Exception LastException { get; private set; }

        public bool Upload(string localFilename, string targetFilename)
        {
            return Transfer(targetFilename, WebRequestMethods.Ftp.UploadFile, request =>
            {
                // The whole local file is written to the request stream first. GetResponse then
                // completes the upload, and a server refusal surfaces there as an exception that
                // Transfer catches.
                using (FileStream input = File.OpenRead(localFilename))
                using (Stream output = request.GetRequestStream())
                {
                    Copy(input, output, input.Length);
                }
                request.GetResponse().Close();
            });
        }

        public bool Download(string sourceFilename, string localFilename, bool permitOverwrite)
        {
            // An existing file is refused before any connection is made. The IOException names the
            // file.
            if (!permitOverwrite && File.Exists(localFilename))
            {
                LastException = new IOException(localFilename + " exists");
                return false;
            }
            return Transfer(sourceFilename, WebRequestMethods.Ftp.DownloadFile, request =>
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(localFilename))
                {
                    // When ContentLength is not positive the copy still runs, but no progress is
                    // raised.
                    Copy(input, output, response.ContentLength);
                }
            });
        }

        /// <summary>Nothing stays open between transfers.</summary>
        public void Close()
        {
        }

        private bool Transfer(string remoteFilename, string method, Action<FtpWebRequest> work)
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + _hostname + ":" + Port + "/" + remoteFilename);
                request.Method = method;
                request.Credentials = _credential;
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = false;
                // The action either finishes the whole transfer or throws, so reaching the next
                // step means success.
                work(request);
                LastException = null;
                return true;
            }
            catch (Exception ex)
            {
                // This catches every exception, including a missing local file and FTP errors.
                LastException = ex;
                return false;
            }
        }

        private void Copy(Stream input, Stream output, long length)
        {
            // A read may return fewer bytes than the buffer holds, so only the bytes read are
            // written and counted.
            byte[] buffer = new byte[8192];
            long done = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                done += read;
                if (FTPWorkProgressPercentage != null && length > 0)
                {
                    // The multiplication is done in long, so it cannot overflow before the
                    // division. For 20000 bytes read as 8192, 8192 and 3616, the reports are 40,
                    // 81 and 100.
                    FTPWorkProgressPercentage((int)(done * 100 / length));
                }
            }
        }
    }
}
