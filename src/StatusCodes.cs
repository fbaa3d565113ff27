using System;

namespace calravia.DrariVel
{
    /// <summary>
    /// Passed as operationCode in ReportProgress. The numbers have gaps, for example 6 to 8, 10 and
    /// 46; never reuse a missing value, because hosts map the numbers to text.
    /// </summary>
    [System.Runtime.InteropServices.Guid("057A67B6-4225-4924-BDB9-CDBA3EBACFFF")]
    public enum StatusCodes
    {
        undefined = -1,
        initUpload = 0,
        checkDevice = 1,
        checkFirmware = 2,
        ftpRequest = 3,
        checkDeviceProperties = 4,
        tryingToConnect_usb = 5,
        /// <summary>
        /// This value, 9, is separate from deviceNotFound, 32, which is used on the other links.
        /// </summary>
        DeviceNotFound_usb = 9,
        waitingEndOperation = 11,
        initDownload = 12,
        setHourDate = 13,
        sendDownloadResultRequest = 15,
        waitIncrementalEnd = 16,
        initUpdate = 17,
        checkKernel = 18,
        checkDistr = 19,
        checkKernelProperties = 20,
        sendReqExitUpdate = 22,
        sendFile = 23,
        onlyFullUpdate = 24,
        doingDowngrade = 25,
        fileSent = 26,
        portOpenOk = 27,
        verifyingDevice = 28,
        reqExitUpdateOK = 29,
        tryingToConnect = 30,
        deviceFound = 31,
        deviceNotFound = 32,
        rebooting = 33,
        cantReboot = 34,
        rebootOk = 35,
        knownDevice = 36,
        uBootEntered = 37,
        checkDeviceType = 38,
        deviceTypeOK = 39,
        cancelMem = 40,
        cancelMemOK = 41,
        sendNewFrw = 42,
        askChecksum = 43,
        checksumOK = 44,
        memFile = 45,
        memCopyFile = 47,
        waitingReboot = 48,
        initConnection = 49,
        connectingAttempt = 50,
        waitingResponse = 51,
        connCompleted = 52,
        authCompleted = 53,
        ftpConnect = 54,
        ftpConnected = 55,
        ftpDownload = 56,
        ftpUpload = 57,
        initDownloadExtra = 72,
        startIncrementalUpdate = 73,
        startFullKernelUpdate = 74,
        startExtraDownload = 75,
        startConfDownload = 76,
        analyzingServicePack = 77,
        encodeServicePackFiles = 78,
        enableLogging = 79,
        initLoggingReading = 80,
        enableTelnet = 81,
        disableTelnet = 82,
        sendingUbootCommand = 83,
        verifyingUbootCommand = 84,
        savingEnvVariables = 85,
        startRecoveryUpdate = 86,
        checkExtra = 87,
        checkMode = 88,
        waitingFlashWriteCompletion = 89,
        askReboot = 90,
        checkingExtraFile = 91,
        encodingFile = 92,
        uploadingFile = 93,
        initRequestDeviceInfo = 94,
        executingDowngrade = 95,
        /// <summary>
        /// The YModem steps, 96 to 99, come in start and end pairs for the transfer and for the
        /// session.
        /// </summary>
        initYModemFileTransfer = 96,
        initYModemSession = 97,
        endYModemFileTransfer = 98,
        endYModemSession = 99,
    }
}
