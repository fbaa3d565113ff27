/*
 * Runs device maintenance jobs over Ethernet, RS-232 serial or USB: service-pack firmware updates,
 * configuration and extra transfers, device info queries, port and USB discovery, and device log
 * streaming. Most public Begin methods refuse to start while the static running flag is set, then
 * set it, copy a positional string array into fields and run a private worker on a new thread or
 * inline. Most workers connect via InitConnection, check device status, hand the transfer to
 * per-protocol utilities and finish through EndOperation, which clears the flag, stores the result
 * and may raise an end event. Most state is static, so the last constructed instance receives
 * events, and Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using calravia.common.Logging;
using System.Threading;
using calravia.common.Exceptions;
using calravia.common.utils;
using AMS.Profile;
using System.IO;
using AvailablePort = CommStudio.Serial.AvailablePort;
using System.Runtime.InteropServices;
namespace calravia.DrariVel
{
   /// <summary>
   /// Callback shape carrying an outcome and a numeric result code. The recovery end event further
   /// down is declared with EndRecoveryUpdateHandler, so EndOperation does not invoke this type.
   /// </summary>
   public delegate void EndFirmwareUpdateRecoveryHandler(OpResult operationResult, int resultCode);

   /// <summary>
   /// With ClassInterfaceType.None, COM clients reach the object only through the IBTProtocol
   /// interface. ComSourceInterfaces exposes the events to COM sinks through IBTProtocolEvents.
   /// </summary>
   [
ClassInterface(ClassInterfaceType.None),
ComSourceInterfaces(typeof(IBTProtocolEvents)),
Guid("1D3A7B0A-6F44-45c1-B8D9-7CB43503ABEF"),
   ]
   public class ProtocolHelper : IBTProtocol
   {

      #region "PROPERTIES"

      /// <summary>
      /// Raw positional reply of the last USB/serial device query, shared by every instance because
      /// it is static. DeviceInfoIndexUSBSerial names its slots, and FindAvailableUSBDevices reads
      /// slot 6 from it as the MAC address.
      /// </summary>
      public static string[] DeviceInfoUsbSerial
      {
         get { return _deviceInfoUsbSerial; }
         set { _deviceInfoUsbSerial = value; }
      }


      #endregion




      /// <summary>
      /// Sets the shared busy flag under thisLock. Every guarded Begin method calls this right
      /// after IsRunning returns false, and EndOperation clears the flag through ResetRunning.
      /// </summary>
      private static void SetRunning()
      {
         lock (thisLock)
         {
            _running = true;
         }
      }


      /// <summary>
      /// Clears the busy flag. It is reached from EndOperation, so every completion path (success,
      /// error or abort) lets the next Begin call proceed.
      /// </summary>
      private static void ResetRunning()
      {
         lock (thisLock)
         {
            _running = false;
         }
      }

      #region "IPROTOCOL FUNCTION DEFINITIONS"

      /// <summary>
      /// Reads the static flag without taking thisLock. A true value makes each guarded Begin
      /// method return false at once, before any argument check or change of state.
      /// </summary>
      public bool IsRunning()
      {
         return _running;
      }


      #region "EVENT_DEFINITION"

      /// <summary>
      /// Relayed by _usbdrv_USBClosingStart from the USB manager's closing-start notification,
      /// passing on the manager's own argument.
      /// </summary>
      public event ResourceClosingStartEventHandler ResourceClosingStart;


      public event ResourceClosingEndEventHandler ResourceClosingEnd;


      /// <summary>
      /// Static, so a single subscription receives every line of the main log, whichever instance
      /// created it. MyLogger_OnLog forwards the level and text.
      /// </summary>
      public static event OnLogHandler OnLog;


      /// <summary>
      /// Raised through CallReportProgressSynch on the thread that runs the operation. When the
      /// operation is asynchronous, handlers therefore run on a worker thread.
      /// </summary>
      public event ReportProgressHandler ReportProgress;


      public event EndUploadConfigHandler EndUploadConfig;


      public event EndDownloadConfigHandler EndDownloadConfig;

      public event EndDownloadExtraHandler EndDownloadExtra;

      public event EndDownloadExtraHandler EndDownloadConfigAndExtra;

      public event EndFindAvailableSerialPortsHandler EndFindAvailableSerialPorts;


      public event EndFindUSBDevicesHandler EndFindUSBDevices;


      /// <summary>
      /// Unlike the other end events, this one receives the extra argument from EndOperation,
      /// wrapped in a one-element object array.
      /// </summary>
      public event EndFirmwareUpdateHandler EndFirmwareUpdate;


      public event EndFirmwareUpdateUbootHandler EndFirmwareUpdateUboot;

      public event EndRequestDeviceInfoHandler EndRequestDeviceInfo;


      public event EndExecuteUbootCommandsHandler EndExecuteUbootCommands;


      public event EndEnableLoggingHandler EndEnableLogging;

      public event EndUploadExtraHandler EndUploadExtra;

      /// <summary>
      /// Raised for ProtocolOperation.firmwareUpdateRecovery, which only
      /// BeginFirmwareUpdateRecovery produces. Recovery rewrites started inside a firmware update
      /// are reported through EndFirmwareUpdate instead.
      /// </summary>
      public event EndRecoveryUpdateHandler EndRecoveryUpdate;

      public event EndFirmwareUpdateFullEthHandler EndFirmwareUpdateFullEth;

      #endregion




      #endregion






      /// <summary>
      /// Selects the transport for InitConnection and for every per-protocol switch. Each Begin
      /// method sets it before its worker runs; the initial Undefined matches no case anywhere.
      /// </summary>
      private Protocol _currentProtocol = Protocol.Undefined;
      /// <summary>
      /// Kind of transfer in progress. FindAvailableUSBDevices treats undefined as meaning it was
      /// started on its own and must raise its own end. Any other value means it is running inside
      /// InitConnection and must throw instead.
      /// </summary>
      private CommonProtocolUtility.TransferType _transferType = CommonProtocolUtility.TransferType.undefined;

      private RS232Manager _serialConnection;
      /// <summary>
      /// Serial port range handed to the RS232 utility. Each serial Begin method parses both ends
      /// from its arguments.
      /// </summary>
      private int _startPort;
      private int _endPort;
      private string[] _availablePorts;
      private EthernetManager _ethdrv;
      private string _hostIPAddress;
      /// <summary>
      /// Password given to the Ethernet utility before connecting. InitConnection, UpdateFrwFullEth
      /// and EnableLogging each copy it into the utility's static PwdOPEN.
      /// </summary>
      private string _pwdOpen;
      private USBManager _usbdrv;
      private string _macAddress;
      /// <summary>
      /// MACs collected by the last USB enumeration, in the order the devices answered.
      /// InitConnection matches _macAddress against this list, and GetUSBDevices returns it
      /// unchanged.
      /// </summary>
      private string[] _availableDevices;
      private string _frwFile;
      private string _frwPwd;
      /// <summary>
      /// Command lines for ExecuteUbootCommands, taken whole from the third inner array given to
      /// BeginExecuteUbootCommands.
      /// </summary>
      private string[] _ubootCommands;
      /// <summary>
      /// Static copies of firmware, PIC and extra identifiers reported by the device. They are read
      /// and written only through the internal properties further down.
      /// </summary>
      private static string _firmwareVersionFromDevice;
      private static string _firmwareReleaseFromDevice;
      private static string _firmwareBuildFromDevice;
      private static string _picVersionFromDevice;
      private static string _extraIDFromDevice;
      private static string _extraVersionFromDevice;
      private static string _extraReleaseFromDevice;
      private static string _extraBuildFromDevice;
      private static int _extraSizeFromDevice;
      private static string _logFolder;
      private static bool _kernelLogging;
      /// <summary>
      /// Set by DisableLogging and exposed through DisableLoggingPending. No method here sets it
      /// back to false.
      /// </summary>
      private static bool _disableLoggingPending;
      /// <summary>
      /// Makes DeviceLoggingLauncher start device log streaming only once after Init. Init clears
      /// it, and the launcher's finally block sets it on the first call whatever that call did.
      /// </summary>
      private static bool _enableLoggingCalled;
      private static int _maximumConfZipSize;
      /// <summary>
      /// Filled by RequestInfo and RequestExtraInfo from the query reply. The extra-info reply
      /// replaces the system-info reply, so the slots reflect whichever request ran last.
      /// </summary>
      private static string[] _deviceInfoUsbSerial;
      /// <summary>
      /// Authentication result of the last Ethernet DoAuthentication. GetDeviceInfo and
      /// GetRawDeviceInfo read it when the current protocol is Ethernet, and RequestExtraInfo
      /// stores per-directory extra info into it.
      /// </summary>
      private static DeviceInfo _deviceInfoEth;
      /// <summary>
      /// Set by the constructor. Static helpers such as EndOperation and CallReportProgressSynch
      /// raise events on this instance, so an instance must exist before any operation reports
      /// progress or ends.
      /// </summary>
      private static ProtocolHelper _protocolHelper;
      /// <summary>
      /// Result of the most recent EndOperation, returned by GetOperationResult. Each completion
      /// overwrites all four fields together.
      /// </summary>
      private static ProtocolOperation _op;
      private static OpResult _operationResult;
      private static int _resultCode;
      private static object _arg;
      private BTFileInfo _lastUploadedFile;
      private CommunicationManager _lastCommunicationManager;
      /// <summary>
      /// Main log, created by CreateLogFile during Init. Every Log and LogException helper writes
      /// through it, so Init must run before anything that logs.
      /// </summary>
      internal static calravia.common.ProtocolLogging.Logger MyLogger;
      /// <summary>
      /// Separate log that receives the device's own output while streaming. The remoted branch of
      /// CreateLogFile creates it, choosing the name from _kernelLogging.
      /// </summary>
      private static calravia.common.ProtocolLogging.Logger _myRemotedLogger;


      internal static ProtocolHelper.DeviceStatus CurDeviceStatus = ProtocolHelper.DeviceStatus.undefined;


      /// <summary>
      /// Each worker's catch block reads this through CancellationPending to report Aborted instead
      /// of Error, and WaitEndOperation checks it between sleeps. Each worker's finally block
      /// resets it to false.
      /// </summary>
      private static bool _cancellationPending = false;


      /// <summary>
      /// Shared configuration written by Init, SetFtpPasswords and SetDeviceParams. It is read
      /// through GenAttributes and the TmpFolder properties.
      /// </summary>
      private static GeneralAttributes _confAttributes = new GeneralAttributes();


      /// <summary>
      /// While false, CheckIfCurrentOperationIsAllowed refuses full firmware transfers to a device
      /// in extra_corrupted status.
      /// </summary>
      private static bool _ignoreExtraCorruptedError = false;

      /// <summary>
      /// When true, CheckIfCurrentOperationIsAllowed skips every status rule. Init clears it.
      /// BeginFirmwareUpdate sets it only when the optional force argument is present, and the
      /// value then holds for later operations.
      /// </summary>
      private static bool _forceMode = false;

      /// <summary>
      /// Starts empty; GetLastValidSerialPort returns it unchanged.
      /// </summary>
      internal static string _lastValidSerialPort = string.Empty;

      #region "REMOTING_THREAD_MANAGEMENT"

      /// <summary>
      /// Guards writes to _running; IsRunning reads the flag without taking it.
      /// </summary>
      static object thisLock = new object();

      private static bool _running = false;


      /// <summary>
      /// hashtable contenente i crc e name dei file trovati in sp (del tipo UBootFirmware)
      /// </summary>
      private static System.Collections.Hashtable _htSpFilesCrc = null;


      #region "COMMANDS LOCK"


      /// <summary>
      /// determina se i callbacks sono abilitati o meno
      /// </summary>
      private static bool _callBacksEnabled = true;

      #endregion


      #endregion




      /// <summary>
      /// Slot positions in the raw USB/serial reply. Positions 2, 5, 6 and 12 have no name here,
      /// and FindAvailableUSBDevices reads slot 6 as the MAC address.
      /// </summary>
      public enum DeviceInfoIndexUSBSerial
      {
         fwV = 0,
         fwR = 1,
         fwB = 3,
         picVersion = 4,
         deviceStatus = 7,
         extraID = 8,
         extraV = 9,
         extraR = 10,
         extraB = 11,
         extraCorrupted = 13,
         extraSize = 14
      }


      /// <summary>
      /// Public selector for GetDeviceInfo. The values are not array positions: for USB/serial they
      /// go through DeviceInfoIndexUSBSerial, so fwB (2) reads slot 3 and deviceStatus (3) reads
      /// slot 7.
      /// </summary>
      public enum DeviceInfos
      {
         fwV = 0,
         fwR = 1,
         fwB = 2,
         deviceStatus = 3,
         extraCorrupted = 4,
         picVersion = 5,
         extraV = 6,
         extraR = 7,
         extraB = 8,
         extraID = 9,
         extraSize = 10
      }


      /// <summary>
      /// Device states that decide which operations CheckIfCurrentOperationIsAllowed lets through.
      /// The Ethernet readers report the status as its integer text, so recovery becomes "1".
      /// </summary>
      public enum DeviceStatus
      {
         undefined = -1,
         normal = 0,
         recovery = 1,
         recovery_corrupted = 2,
         extra_corrupted = 3,
         normal_fwNotUpdatable = 4
      }


      /// <summary>
      /// Operation identities that EndOperation uses to pick the end event and stores for
      /// GetOperationResult. undefined and requestExtraInfo have no event, so their outcome is
      /// available only through GetOperationResult.
      /// </summary>
      public enum ProtocolOperation
      {
         undefined = 0,
         uploadConfig = 1,
         uploadExtra = 2,
         downloadConfig = 3,
         downloadExtra = 4,
         findAvailableSerialPorts = 5,
         findUSBDevices = 6,
         firmwareUpdateFull = 7,
         firmwareUpdateUboot = 8,
         requestDeviceInfo = 9,
         enableLogging = 10,
         executeUBootCommands = 11,
         firmwareUpdateRecovery = 12,
         firmwareUpdateFullEth = 13,
         requestExtraInfo = 14
      }

      #region "CONSTRUCTORS"

      /// <summary>
      /// Stores this instance in the static _protocolHelper. Constructing a second object redirects
      /// every event to the newer one.
      /// </summary>
      public ProtocolHelper()
      {
         _protocolHelper = this;
      }



      #endregion




      /// <summary>
      /// Parameterless overload that sets nothing and returns 0. The logger, managers and
      /// attributes stay unset until the full overload runs.
      /// </summary>
      public int Init()
      {
         return 0;
      }


      /// <summary>
      /// Full setup: records folders and credentials, checks three USB/serial timing values against
      /// fixed ranges, creates the main logger and the three connection managers, and wires the USB
      /// closing events. Returns 0 on success. It must come before any Begin method, because
      /// workers log through MyLogger and connect through the managers created here.
      /// </summary>
      public int Init(
         string projectTmpFolder,
         string projectTmpFrwFolder,
         string managedFirmwareVersion,
         string defaultPwd,
         string deviceCodeEthOpen,
         string deviceCodeUSB,
         string USER_FTP_UPL, string PWD_FTP_UPL,
         string USER_FTP_DWL, string PWD_FTP_DWL,
         string USER_FTP_UPDFW, string PWD_FTP_UPDFW,
         string USER_FTP_CONF_RECOVERY, string PWD_FTP_CONF_RECOVERY,
         string USER_FTP_UPDATE_RECOVERY, string PWD_FTP_UPDATE_RECOVERY,
         string logFolder,
         int logLevel,
         int usbSerialTransferResultTimeoutFactor,
         int usbSerialDefaultReadTimeout,
         int usbSerialTxDelay,
         int serialOpenPortRetry,
         int serialOpenPortDelayOnRetry,
         string[] usbVIDPIDS)
      {
         // Any exception in setup, including logger or manager creation, is reported as
         // errorDuringInit.
         int retVal = 0;

         try
         {
            _logFolder = logFolder;

            // log enable logging calls
            _enableLoggingCalled = false;
            // Clears any test override left by an earlier firmware-update call, so status checks
            // apply again after re-initialisation.
            _forceMode = false;

            //
            // log file creation
            //
            CreateLogFile(logFolder, logLevel);

            // MyLogger exists only after the CreateLogFile call just above, so no logging line may
            // move above that call.
            MyLogger.Log("-----------------------------------------------");
            MyLogger.Log("DrariVel v. {0}", GeneralAttributes.SoftwareVersion);
            MyLogger.Log("-----------------------------------------------");
            MyLogger.Log("[ProtocolHelper][Init] file di log creato - inizializzazione variabili... ");


            //
            // variables initilization
            //
            GenAttributes.TmpFolder = projectTmpFolder;
            MyLogger.Log("[ProtocolHelper][Init] projectTmpFolder={0} ", GenAttributes.TmpFolder);

            GenAttributes.TmpFrwFolder = projectTmpFrwFolder;
            MyLogger.Log("[ProtocolHelper][Init] projectTmpFrwFolder={0} ", GenAttributes.TmpFrwFolder);

            GenAttributes.ManagedFirmwareVersion = managedFirmwareVersion;
            MyLogger.Log("[ProtocolHelper][Init] ConfAttributes.ManagedFirmwareVersion={0} ", GenAttributes.ManagedFirmwareVersion);

            // The default password is stored but, unlike the neighbouring settings, not written to
            // the log. OpenServicePack uses it to open the inner firmware archive.
            GenAttributes.DefaultPwd = defaultPwd;

            GenAttributes.DeviceCodeEthOpen = deviceCodeEthOpen;
            MyLogger.Log("[ProtocolHelper][Init] ConfAttributes.DeviceCodeEthOpen={0} ", GenAttributes.DeviceCodeEthOpen);

            GenAttributes.DeviceCodeSerialUSB = deviceCodeUSB;
            MyLogger.Log("[ProtocolHelper][Init] ConfAttributes.DeviceCodeUSB={0} ", GenAttributes.DeviceCodeSerialUSB);

            // Credentials are copied without logging; SetFtpPasswords can replace them later.
            GenAttributes.PWD_FTP_DWL = PWD_FTP_DWL;
            GenAttributes.USER_FTP_DWL = USER_FTP_DWL;
            GenAttributes.PWD_FTP_UPDFW = PWD_FTP_UPDFW;
            GenAttributes.USER_FTP_UPDFW = USER_FTP_UPDFW;
            GenAttributes.PWD_FTP_UPL = PWD_FTP_UPL;
            GenAttributes.USER_FTP_UPL = USER_FTP_UPL;
            GenAttributes.PWD_FTP_CONF_RECOVERY = PWD_FTP_CONF_RECOVERY;
            GenAttributes.USER_FTP_CONF_RECOVERY = USER_FTP_CONF_RECOVERY;
            GenAttributes.PWD_FTP_UPDATE_RECOVERY = PWD_FTP_UPDATE_RECOVERY;
            GenAttributes.USER_FTP_UPDATE_RECOVERY = USER_FTP_UPDATE_RECOVERY;

            // configure timeout, if a valid value is passed use it
            if (usbSerialTransferResultTimeoutFactor >= 12 && usbSerialTransferResultTimeoutFactor <= 100)
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialTransferResultTimeoutFactor' = {0}", usbSerialTransferResultTimeoutFactor);
               // Accepted range is 12 to 100 inclusive. Both 12 and 100 are kept, while 11 or 101
               // leave the attribute untouched; the log line names 12 as the default.
               GenAttributes.UsbSerialTransferResultTimeoutFactor = usbSerialTransferResultTimeoutFactor;
            }
            else
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialTransferResultTimeoutFactor' non valido ({0}), utilizzo default=12", usbSerialTransferResultTimeoutFactor);
            }

            // configure default read timeout, if a valid value is passed use it
            if (usbSerialDefaultReadTimeout >= 5000 && usbSerialDefaultReadTimeout <= 120000)
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialDefaultReadTimeout' = {0} ms", usbSerialDefaultReadTimeout);
               // Accepted range is 5000 to 120000 ms. A value such as 3000 is rejected and the
               // attribute keeps what it held.
               GenAttributes.UsbSerialDefaultReadTimeout = usbSerialDefaultReadTimeout;
            }
            else
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialDefaultReadTimeout' ({0}) non valido, utilizzo default=5000", usbSerialDefaultReadTimeout);
            }

            // configure tx delay after each character is sent on USB-serial, if a valid value is passed use it
            if (usbSerialTxDelay >= 0 && usbSerialTxDelay <= 5000)
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialTxDelay' = {0}", usbSerialTxDelay);
               // 0 to 5000 is accepted, so 0 turns the per-character delay off; negative values
               // are rejected.
               GenAttributes.UsbSerialTxDelay = usbSerialTxDelay;
            }
            else
            {
               MyLogger.Log("[ProtocolHelper][Init] 'usbSerialTxDelay' ({0}) non valido, utilizzo default=0", usbSerialTxDelay);
            }


            //
            //  serial communication configuration
            //
            MyLogger.Log("[ProtocolHelper][Init] 'serialOpenPortRetry' = {0}", serialOpenPortRetry);
            // Retry count and delay are stored without the range checks applied above.
            GenAttributes.SerialOpenPortRetry = serialOpenPortRetry;
            MyLogger.Log("[ProtocolHelper][Init] 'serialOpenPortDelayOnRetry' = {0} ms", serialOpenPortDelayOnRetry);
            GenAttributes.SerialOpenPortDelayOnRetry = serialOpenPortDelayOnRetry;

            // usb supported vid and pids
            GenAttributes.SupportedVidAndPids = usbVIDPIDS;

            //
            // protocol resources initialization
            //
            InitResourceManagers();

            // unassigning all USB events, this should be *UN*necessary
            UnassignUSBEventHandlers();
            // assigning all USB events handlers needed 
            AssignUSBEventHandlers();

         }
         catch (System.Exception)
         {
            // Only the code is returned and the exception is not logged. Log lines written before
            // the failure remain if the logger had already been created.
            retVal = (int)ErrorCodes.errorDuringInit;
         }

         return retVal;
      }


      /// <summary>
      /// imposta le credenziali ftp
      /// </summary>
      /// <param name="PWD_FTP_DWL"></param>
      /// <param name="USER_FTP_DWL"></param>
      /// <param name="PWD_FTP_UPL"></param>
      /// <param name="USER_FTP_UPL"></param>
      /// <param name="PWD_FTP_UPDFW"></param>
      /// <param name="USER_FTP_UPDFW"></param>
      /// <param name="PWD_FTP_CONF_RECOVERY"></param>
      /// <param name="USER_FTP_CONF_RECOVERY"></param>
      /// <param name="PWD_FTP_UPDATE_RECOVERY"></param>
      /// <param name="USER_FTP_UPDATE_RECOVERY"></param>
      public void SetFtpPasswords(string PWD_FTP_DWL, string USER_FTP_DWL, string PWD_FTP_UPL, string USER_FTP_UPL, string PWD_FTP_UPDFW, string USER_FTP_UPDFW, string PWD_FTP_CONF_RECOVERY, string USER_FTP_CONF_RECOVERY, string PWD_FTP_UPDATE_RECOVERY, string USER_FTP_UPDATE_RECOVERY)
      {
         // Replaces all ten credentials at once with no validation. A null argument overwrites the
         // stored value as well.
         GenAttributes.PWD_FTP_DWL = PWD_FTP_DWL;
         GenAttributes.USER_FTP_DWL = USER_FTP_DWL;
         GenAttributes.PWD_FTP_UPL = PWD_FTP_UPL;
         GenAttributes.USER_FTP_UPL = USER_FTP_UPL;
         GenAttributes.PWD_FTP_UPDFW = PWD_FTP_UPDFW;
         GenAttributes.USER_FTP_UPDFW = USER_FTP_UPDFW;
         GenAttributes.PWD_FTP_CONF_RECOVERY = PWD_FTP_CONF_RECOVERY;
         GenAttributes.USER_FTP_CONF_RECOVERY = USER_FTP_CONF_RECOVERY;
         GenAttributes.PWD_FTP_UPDATE_RECOVERY = PWD_FTP_UPDATE_RECOVERY;
         GenAttributes.USER_FTP_UPDATE_RECOVERY = USER_FTP_UPDATE_RECOVERY;
      }


      /// <summary>
      /// imposta i parametri relativi al dispositivo
      /// </summary>
      /// <param name="managedFirmwareVersion"></param>
      /// <param name="deviceCodeEthOpen"></param>
      /// <param name="deviceCodeUSB"></param>
      /// <param name="usbSerialTransferResultTimeoutFactor"></param>
      /// <param name="usbSerialDefaultReadTimeout"></param>
      /// <param name="usbSerialTxDelay"></param>
      /// <param name="serialOpenPortRetry"></param>
      /// <param name="serialOpenPortDelayOnRetry"></param>
      /// <param name="usbVIDPIDS"></param>
      public void SetDeviceParams(string managedFirmwareVersion,
         string deviceCodeEthOpen,
         string deviceCodeUSB,
         int usbSerialTransferResultTimeoutFactor,
         int usbSerialDefaultReadTimeout,
         int usbSerialTxDelay,
         int serialOpenPortRetry,
         int serialOpenPortDelayOnRetry,
         string[] usbVIDPIDS)
      {
         // Assigns every value directly, without the range checks Init applies. A read timeout of
         // 1000 ms, for example, is accepted here but rejected by Init.
         GenAttributes.ManagedFirmwareVersion = managedFirmwareVersion;
         GenAttributes.DeviceCodeEthOpen = deviceCodeEthOpen;
         GenAttributes.DeviceCodeSerialUSB = deviceCodeUSB;
         GenAttributes.UsbSerialTransferResultTimeoutFactor = usbSerialTransferResultTimeoutFactor;
         GenAttributes.UsbSerialDefaultReadTimeout = usbSerialDefaultReadTimeout;
         GenAttributes.UsbSerialTxDelay = usbSerialTxDelay;
         GenAttributes.SerialOpenPortRetry = serialOpenPortRetry;
         GenAttributes.SerialOpenPortDelayOnRetry = serialOpenPortDelayOnRetry;
         GenAttributes.SupportedVidAndPids = usbVIDPIDS;
      }


      /// <summary>
      /// Creates one manager per transport. InitConnection hands one of them to the worker, and
      /// DisposeProtocolManagers releases all three.
      /// </summary>
      private void InitResourceManagers()
      {
         //
         // USB management object
         //
         _usbdrv = new USBManager();

         //
         // Serial connection object
         //
         _serialConnection = new RS232Manager();

         //
         // Ethernet connection object
         //
         _ethdrv = new EthernetManager();
      }


      /// <summary>
      /// Subscribes the relays that turn the USB manager's closing notifications into this object's
      /// ResourceClosingStart and ResourceClosingEnd events.
      /// </summary>
      private void AssignUSBEventHandlers()
      {
         this._usbdrv.USBClosingStart += new Jungo.btusb_lib.StartUSBCloseEventHanlder(_usbdrv_USBClosingStart);
         this._usbdrv.USBClosingEnd += new Jungo.btusb_lib.EndUSBCloseEventHanlder(_usbdrv_USBClosingEnd);
      }


      /// <summary>
      /// Removing a handler that was never added is a no-op for .NET events. The null check covers
      /// the case where no manager was created.
      /// </summary>
      private void UnassignUSBEventHandlers()
      {
         if (this._usbdrv != null)
         {
            this._usbdrv.USBClosingStart -= new Jungo.btusb_lib.StartUSBCloseEventHanlder(_usbdrv_USBClosingStart);
            this._usbdrv.USBClosingEnd -= new Jungo.btusb_lib.EndUSBCloseEventHanlder(_usbdrv_USBClosingEnd);
         }
      }


      /// <summary>
      /// Forwards only when there is a subscriber; the handler runs on whatever thread the USB
      /// manager raises its event on.
      /// </summary>
      private void _usbdrv_USBClosingStart(object arg)
      {
         if (this.ResourceClosingStart != null)
         {
            this.ResourceClosingStart(arg);
         }
      }


      private void _usbdrv_USBClosingEnd(object arg)
      {
         if (this.ResourceClosingEnd != null)
         {
            this.ResourceClosingEnd(arg);
         }
      }


      /// <summary>
      /// Public shutdown. CloseProtocolResources swallows every exception, so this call returns
      /// normally.
      /// </summary>
      public void Close()
      {
         CloseProtocolResources();
      }


      /// <summary>
      /// These device-reported values are static, so they outlive any one instance and are shared
      /// by all instances.
      /// </summary>
      internal static string FirmwareVersionFromDevice
      {
         get { return _firmwareVersionFromDevice; }
         set { _firmwareVersionFromDevice = value; }
      }


      internal static string FirmwareReleaseFromDevice
      {
         get { return _firmwareReleaseFromDevice; }
         set { _firmwareReleaseFromDevice = value; }
      }


      internal static string FirmwareBuildFromDevice
      {
         get { return _firmwareBuildFromDevice; }
         set { _firmwareBuildFromDevice = value; }
      }


      internal static string PicVersionFromDevice
      {
         get { return _picVersionFromDevice; }
         set { _picVersionFromDevice = value; }
      }


      internal static string ExtraIdFromDevice
      {
         get { return _extraIDFromDevice; }
         set { _extraIDFromDevice = value; }
      }


      internal static string ExtraVersionFromDevice
      {
         get { return _extraVersionFromDevice; }
         set { _extraVersionFromDevice = value; }
      }

      
      internal static string ExtraReleaseFromDevice
      {
         get { return _extraReleaseFromDevice; }
         set { _extraReleaseFromDevice = value; }
      }


      internal static string ExtraBuildFromDevice
      {
         get { return _extraBuildFromDevice; }
         set { _extraBuildFromDevice = value; }
      }


      internal static int ExtraSizeFromDevice
      {
         get { return _extraSizeFromDevice; }
         set { _extraSizeFromDevice = value; }
      }


      /// <summary>
      /// Static holder; only these accessors read or write it.
      /// </summary>
      internal static int MaximumConfZipSize
      {
         get { return _maximumConfZipSize; }
         set { _maximumConfZipSize = value; }
      }


      #region "PROPERTIES"

      /// <summary>
      /// Working folder for service-pack extraction. OpenServicePack clears and refills it, and the
      /// Ethernet firmware paths read their files from it.
      /// </summary>
      internal static string TmpFrwFolder
      {
         get { return _confAttributes.TmpFrwFolder; }
      }


      /// <summary>
      /// Working folder for configuration and extra transfers.
      /// </summary>
      internal static string TmpFolder
      {
         get { return _confAttributes.TmpFolder; }
      }


      /// <summary>
      /// Read-only view of the cancellation flag; workers check it to report Aborted instead of
      /// Error.
      /// </summary>
      internal static bool CancellationPending
      {
         get { return _cancellationPending; }
      }

      #endregion


      /// <summary>
      /// The single shared attribute object, returned by reference, so callers change the live
      /// configuration.
      /// </summary>
      internal static GeneralAttributes GenAttributes
      {
         get { return _confAttributes; }
      }


      internal static bool DisableLoggingPending
      {
         get { return _disableLoggingPending; }
         set { _disableLoggingPending = value; }
      }


      #region "PRIVATE METHODS"

      /// <summary>
      /// Raises ReportProgress synchronously on the current thread. Status-only reports and
      /// StartWait calls pass -1 as the percentage, and arg carries text such as a file name.
      /// </summary>
      internal static void CallReportProgressSynch(OpType operationType, int percentage, int operationCode = 0, string arg = "")
      {
         if (_protocolHelper.ReportProgress != null)
         {
            _protocolHelper.ReportProgress(operationType, percentage, operationCode, arg);
         }
      }

      #endregion


      /// <summary>
      /// Completes an operation with asynch true, so an end event is raised if callbacks are
      /// enabled.
      /// </summary>
      internal static void EndOperation(ProtocolOperation op, OpResult operationResult, int resultCode, object arg)
      {
         EndOperation(op, operationResult, resultCode, arg, true);
      }


      /// <summary>
      /// Single completion point for every operation. It releases the busy flag, records the result
      /// for GetOperationResult and, only when callbacks are enabled and asynch is true, raises the
      /// matching end event with BeginInvoke. That runs the handler on a thread-pool thread and
      /// returns at once. Synchronous callers pass false and read the result through
      /// GetOperationResult.
      /// </summary>
      internal static void EndOperation(ProtocolOperation op, OpResult operationResult, int resultCode, object arg, bool asynch)
      {
         // Because the flag is cleared first, a new Begin call can be accepted as soon as this
         // line has run.
         ResetRunning();
         SetMethodResult(op, operationResult, resultCode, arg);

         if (_callBacksEnabled && asynch)
         {
            switch (op)
            {
               case ProtocolOperation.downloadConfig:
                  if (_protocolHelper.EndDownloadConfig != null)
                  {
                     _protocolHelper.EndDownloadConfig.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.downloadExtra:
                  if (_protocolHelper.EndDownloadExtra != null)
                  {
                     _protocolHelper.EndDownloadExtra.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.findAvailableSerialPorts:
                  if (_protocolHelper.EndFindAvailableSerialPorts != null)
                  {
                     _protocolHelper.EndFindAvailableSerialPorts.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.findUSBDevices:
                  if (_protocolHelper.EndFindUSBDevices != null)
                  {
                     _protocolHelper.EndFindUSBDevices.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               // Only this case forwards arg, wrapped in a one-element array. A firmware update
               // ending with FwUpdateHasStarted, for example, passes that flag as element 0.
               case ProtocolOperation.firmwareUpdateFull:
                  if (_protocolHelper.EndFirmwareUpdate != null)
                  {
                     _protocolHelper.EndFirmwareUpdate.BeginInvoke((OpResult)operationResult, resultCode, new object[] { arg }, null, null);
                  }
                  break;
               case ProtocolOperation.firmwareUpdateUboot:
                  if (_protocolHelper.EndFirmwareUpdateUboot != null)
                  {
                     _protocolHelper.EndFirmwareUpdateUboot.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.requestDeviceInfo:
                  if (_protocolHelper.EndRequestDeviceInfo != null)
                  {
                     _protocolHelper.EndRequestDeviceInfo.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.uploadConfig:
                  if (_protocolHelper.EndUploadConfig != null)
                  {
                     _protocolHelper.EndUploadConfig.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.enableLogging:
                  if (_protocolHelper.EndEnableLogging != null)
                  {
                     _protocolHelper.EndEnableLogging.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.executeUBootCommands:
                  if (_protocolHelper.EndExecuteUbootCommands != null)
                  {
                     _protocolHelper.EndExecuteUbootCommands.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.uploadExtra:
                  if (_protocolHelper.EndUploadExtra != null)
                  {
                     _protocolHelper.EndUploadExtra.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
               case ProtocolOperation.firmwareUpdateRecovery:
                  if (_protocolHelper.EndRecoveryUpdate != null)
                  {
                     _protocolHelper.EndRecoveryUpdate.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;

               case ProtocolOperation.firmwareUpdateFullEth:
                  if (_protocolHelper.EndFirmwareUpdateFullEth != null)
                  {
                     _protocolHelper.EndFirmwareUpdateFullEth.BeginInvoke((OpResult)operationResult, resultCode, null, null);
                  }
                  break;
            }
         }
      }


      /// <summary>
      /// Overwrites all four result fields together; the next EndOperation replaces them.
      /// </summary>
      private static void SetMethodResult(ProtocolOperation op, OpResult operationResult, int resultCode, object arg)
      {
         _op = op;
         _operationResult = operationResult;
         _resultCode = resultCode;
         _arg = arg;
      }


      /// <summary>
      /// Only sets the pending flag. DeviceLoggingLauncher calls this for Ethernet and then pauses
      /// two seconds.
      /// </summary>
      public void DisableLogging()
      {
         ProtocolHelper.Log("[ProtocolHelper][DisableLogging]");

         _disableLoggingPending = true;
      }



      /// <summary>
      /// Returns what the last EndOperation stored, whichever operation that was. Read it after
      /// completion, since a new operation overwrites these values.
      /// </summary>
      public void GetOperationResult(
         out OpResult operationResult,
         out int resultCode,
         out object arg)
      {
         operationResult = _operationResult;
         resultCode = _resultCode;
         arg = _arg;
      }





      /// <summary>
      /// Starts a firmware update from a service pack. It returns false only when another operation
      /// is running; every other path, bad arguments included, returns true and reports through
      /// EndOperation. noCheckMode 0 sets neither check flag, 1 sets NoCheckMode, and 2 or more
      /// sets both.
      /// </summary>
      public bool BeginFirmwareUpdate(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               // Minimum lengths cover the required fields: six for Ethernet and serial, and five
               // for USB, where one MAC replaces two fields. Any other protocol value passes
               // without a check.
               case Protocol.Ethernet: if (protocolArgs.Length < 6) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 6) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 5) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            // Reports invalidArguments with the update-started flag as arg, then returns true
            // because the request was handled.
            EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Error, (int)ErrorCodes.invalidArguments, CommonProtocolUtility.FwUpdateHasStarted );
            return true;
         }

         // Defaults that apply when the optional trailing arguments are absent: run asynchronously
         // and open the service pack before updating.
         bool asynch = true;
         bool openSp = true;

         try
         {
            ThreadStart doUpdateFirmware = null;

            _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_incremental;
            _currentProtocol = communicationProtocol;
            int noCheckMode = 0;
            bool encodeContent = true;

            int index = -1;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:

                  // Ethernet layout: host IP, open password, service pack path, service pack
                  // password, noCheckMode, downgrade flag, then optional asynch, force and
                  // open-pack flags, each true only for "1". For example, {ip, pwd, sp, spPwd,
                  // "2", "true"} sets both no-check flags and allows a downgrade.
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  // A non-numeric noCheckMode leaves the static check flags as an earlier
                  // operation left them.
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  else
                  {
                     ProtocolHelper.Log("[ProtocolHelper][BeginFirmwareUpdate] NoCheckMode NON specificato");
                  }
                  // Ethernet sends the files as they are, so OpenServicePack skips UU-encoding and
                  // the CRC tables.
                  encodeContent = false;
                  // Downgrade is allowed for "TRUE" in any letter case or for "1". "true" and "1"
                  // allow it; "yes" and "0" do not.
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  // Each optional flag is read only when the array is long enough. Trailing flags
                  // can be omitted, but giving a later flag requires all earlier ones.
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     _forceMode = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     openSp = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.Serial:
                  // The serial layout starts with the first and last port numbers. Int32.Parse
                  // throws on non-numeric text, and the catch below reports that as genericError.
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     _forceMode = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     openSp = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.USB:
                  // The USB layout starts with the device MAC, which InitConnection later matches
                  // against the enumerated devices.
                  _macAddress = protocolArgs[++index];
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     _forceMode = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     openSp = protocolArgs[++index] == "1";
                  }
                  break;
            }

            Log("[ProtocolHelper][BeginFirmwareUpdate] esecuzione sincrona? {0}", !asynch);

            if (asynch)
            {
               if (doUpdateFirmware == null)
               {
                  // The delegate captures encodeContent, asynch and openSp as parsed above, and
                  // reads _frwFile and _frwPwd when the thread runs.
                  doUpdateFirmware = delegate() { UpdateFirmware(_frwFile, _frwPwd, encodeContent, UpdateFirmwareInitMode.WorkingMode, asynch, openSp); };
               }
               Thread UpdateFirmwareThread = new Thread(doUpdateFirmware);
               UpdateFirmwareThread.Start();
            }
            else
            {
               // Synchronous run: UpdateFirmware finishes on the caller's thread with asynch
               // false, so no end event fires and the outcome comes from GetOperationResult.
               UpdateFirmware(_frwFile, _frwPwd, encodeContent, UpdateFirmwareInitMode.WorkingMode, asynch, openSp);
            }
         }
         catch (System.Exception)
         {
            // Covers parsing and thread-start failures. UpdateFirmware catches its own exceptions,
            // so errors inside it do not reach this handler.
            EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Error, (int)ErrorCodes.genericError, CommonProtocolUtility.FwUpdateHasStarted, asynch);
         }
         return true;
      }






      /// <summary>
      /// Starts a bootloader firmware update, always over serial. Layout: port, service pack path,
      /// password, noCheckMode, then optional force-bootloader flag, asynch flag and flash memory
      /// size.
      /// </summary>
      public bool BeginFirmwareUpdateUBoot(ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         // Fewer than four arguments ends with invalidArguments and returns true.
         if (protocolArgs == null || protocolArgs.Length < 4)
         {
            EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Error, (int)ErrorCodes.invalidArguments, CommonProtocolUtility.FwUpdateHasStarted);
            return true;
         }

         try
         {
            ThreadStart doUpdateUBoot = null;

            int index = -1;
            _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader;
            _currentProtocol = Protocol.Serial;
            bool asynch = true;
            bool forceBootloaderMode = true;
            // index is not advanced between these two reads, so both ports take the first element
            // and the file path comes from the second.
            _startPort = Int32.Parse(protocolArgs[++index]);
            _endPort = Int32.Parse(protocolArgs[index]);
            _frwFile = protocolArgs[++index];
            _frwPwd = protocolArgs[++index];
            int noCheckMode = 0;
            if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
            {
               CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
               CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
            }
            if (protocolArgs.Length > index + 1)
            {
               // Defaults to true. Once the argument is given, only "1" keeps it true; any other
               // text selects the already-in-bootloader mode.
               forceBootloaderMode = protocolArgs[++index].Equals("1") ? true : false;
            }
            if (protocolArgs.Length > index + 1)
            {
               asynch = protocolArgs[++index] == "1";
            }
            if (protocolArgs.Length > index + 1)
            {
               // TryParse writes its out value even when it fails. "64" therefore gives 64, while
               // non-numeric text gives 0 rather than the 32 set above.
               int flashMem = 32;
               Int32.TryParse(protocolArgs[++index], out flashMem);
               CommonProtocolUtility.FlashMem = flashMem;
            }

            if (asynch)
            {
               if (doUpdateUBoot == null)
               {
                  // The thread passes true for asynch and for opening the pack; the parsed flag
                  // only chooses the mode.
                  doUpdateUBoot = delegate() { UpdateFirmware(_frwFile, _frwPwd, true, forceBootloaderMode ? UpdateFirmwareInitMode.ForceEnterInBootloaderMode : UpdateFirmwareInitMode.DeviceAlreadyInBootloaderMode, true, true); };
               }
               Thread updateFirmwareBootloaderThread = new Thread(doUpdateUBoot);
               updateFirmwareBootloaderThread.Start();
            }
            else
            {
               UpdateFirmware(_frwFile, _frwPwd, true, forceBootloaderMode ? UpdateFirmwareInitMode.ForceEnterInBootloaderMode : UpdateFirmwareInitMode.DeviceAlreadyInBootloaderMode, asynch, true);
            }
         }
         catch (System.Exception)
         {
            // Uses the overload with asynch true, so a parse failure raises EndFirmwareUpdateUboot
            // even when synchronous execution was requested.
            EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Error, (int)ErrorCodes.genericError, CommonProtocolUtility.FwUpdateHasStarted);
         }

         return true;
      }


      /// <summary>
      /// Worker for both firmware entry points. Bootloader modes go straight to
      /// UpdateFrwFull_Bootloader. Working mode opens the pack if asked, runs UpdateFrwLauncher
      /// and, when the device refuses for a status reason, retries along a path chosen by the
      /// BTException code. Each outcome ends one operation here, and the Ethernet full path
      /// additionally ends its own.
      /// </summary>
      private void UpdateFirmware(string servicePackPath, string servicePackPwd, bool encodeContent, UpdateFirmwareInitMode firmwareInitMode, bool asynch, bool openServicePack)
      {
         try
         {
            Log("-------------------------------------------------------------");
            Log("[ProtocolHelper][UpdateFirmware]");
            Log("-------------------------------------------------------------");

            // Both ForceEnterInBootloaderMode and DeviceAlreadyInBootloaderMode take this branch.
            // The flag passed on says whether the device must first be stopped into the
            // bootloader.
            if (firmwareInitMode != UpdateFirmwareInitMode.WorkingMode)
            {
               Log("[ProtocolHelper][UpdateFirmware] aggiornamento uboot ...");

               // updating uBoot only
               UpdateFrwFull_Bootloader(servicePackPath, servicePackPwd, openServicePack, firmwareInitMode == UpdateFirmwareInitMode.ForceEnterInBootloaderMode);

               // Bootloader success is reported as firmwareUpdateUboot, which raises
               // EndFirmwareUpdateUboot when asynch is true.
               EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Success, 0, null, asynch);

               Log("[ProtocolHelper][UpdateFirmware] ... ok");
            }
            else
            {
               if (openServicePack)
               {
                  Log("[ProtocolHelper][UpdateFirmware] apertura firmware ...");

                  // Fills the temporary firmware folder and, when encodeContent is set, the CRC
                  // and encoded-content tables used by the USB/serial transfer.
                  OpenServicePack(servicePackPath, servicePackPwd, encodeContent);

                  Log("[ProtocolHelper][UpdateFirmware] ... ok");
               }

               Log("[ProtocolHelper][UpdateFirmware] aggiornamento non uboot ...");

               // updating normal fw
               try
               {
                  // proceed with update
                  UpdateFrwLauncher(asynch);
               }
               catch (BTException e)
               {
                  // upgrade in recovery mode is required
                  if (e.ErrorCode == (int)ErrorCodes.operationNotAllowedInRecoveryCorruptedMode)
                  {
                     // recovery_corrupted status: the recovery image is rewritten from the pack
                     // already extracted, after a 30-second wait. It runs as an internal call, so
                     // failures come back here as exceptions.
                     Log("[ProtocolHelper][UpdateFirmware] passaggio ad aggiornamento recovery...");
                     // proceed with update
                     UpdateFrwRecovery(false /* no service pack open required, it is already loaded */, true, true);
                  }
                  // full upgrade is required
                  else if (e.ErrorCode == (int)ErrorCodes.operationNotAllowedInRecoveryMode)
                  {
                     // recovery status: a full update runs over the current transport. Passing
                     // true makes the callee wait 30 seconds first.
                     Log("[ProtocolHelper][UpdateFirmware] passaggio ad aggiornamento completo...");
                     if (_currentProtocol == Protocol.Ethernet)
                     {
                        UpdateFrwFullEth(true, asynch);
                     }
                     else
                     {
                        // proceed with update
                        UpdateFrwFullUSBSerial(true, asynch);
                     }
                  }
                  else if (e.ErrorCode == (int)ErrorCodes.operationNotAllowedInExtraCorruptedMode)
                  {
                     // extra_corrupted status: waits 30 seconds, then rethrows so the outer catch
                     // reports the corrupted-extra code.
                     WaitEndOperation();
                     throw e;
                  }
                  // recovery + normal regular update
                  else if (e.ErrorCode == (int)ErrorCodes.firstPartitionNotUpdatableInNormalMode)
                  {
                     Log("[ProtocolHelper][UpdateFirmware] start gestione stato *firstPartitionNotUpdatableInNormalMode* ");

                     // reboot in recovery mode
                     Log("[ProtocolHelper][UpdateFirmware] riavvio del dispositivo in modalità recovery...");
                     // firstPartitionNotUpdatableInNormalMode: the device is rebooted into
                     // recovery and given 120 seconds, then the normal launcher runs again from
                     // the recovery partition.
                     RestartDeviceInRecoveryMode();

                     Log("[ProtocolHelper][UpdateFirmware] attesa reboot...");
                     WaitEndOperation(120000);

                     // update frw from recovery
                     Log("[ProtocolHelper][UpdateFirmware] aggiornamento firmware da partizione di recovery...");
                     UpdateFrwLauncher(asynch);

                     Log("[ProtocolHelper][UpdateFirmware] end gestione stato *firstPartitionNotUpdatableInNormalMode* ");

                  }
                  // rethrowing current exception
                  else
                  {
                     // Any other code goes to the outer catch unchanged.
                     throw;
                  }
               }
               // fw updated with success
               Log("[ProtocolHelper][UpdateFirmware] fine aggiornamento OK");
               // Reached once the first attempt or any fallback succeeds; passes the
               // update-started flag to EndFirmwareUpdate.
               EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Success, 0, CommonProtocolUtility.FwUpdateHasStarted, asynch);
            }
         }
         catch (System.Exception e)
         {
            // True for either bootloader mode, so a failure is reported against the same operation
            // that would have reported success.
            bool forceBootloaderMode = firmwareInitMode == UpdateFirmwareInitMode.DeviceAlreadyInBootloaderMode || firmwareInitMode == UpdateFirmwareInitMode.ForceEnterInBootloaderMode;
            Log("[ProtocolHelper][UpdateFirmware] fine aggiornamento KO");
            LogException("[ProtocolHelper][UpdateFirmware]", e);
            // A pending cancellation turns any failure into Aborted with code 0. Otherwise
            // BTException codes pass through and other exceptions become genericError.
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  if (forceBootloaderMode)
                  {
                     EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
                  }
                  else
                  {
                     EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
                  }
               }
               else
               {
                  if (forceBootloaderMode)
                  {
                     // For a non-BT failure in bootloader mode the stack trace is stored as arg
                     // for GetOperationResult; EndFirmwareUpdateUboot does not receive it.
                     EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Error, (int)ErrorCodes.genericError, e.StackTrace, asynch);
                  }
                  else
                  {
                     EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
                  }
               }
            }
            else
            {
               if (forceBootloaderMode)
               {
                  EndOperation(ProtocolOperation.firmwareUpdateUboot, OpResult.Aborted, 0, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.firmwareUpdateFull, OpResult.Aborted, 0, CommonProtocolUtility.FwUpdateHasStarted, asynch);
               }
            }
         }
         finally
         {
            // Clears cancellation whatever the outcome, so a cancel request does not carry into
            // the next operation.
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Opens a connection for the current transport, passing undefined as the operation, and asks
      /// the device to restart into recovery. The caller then waits for the reboot.
      /// </summary>
      private void RestartDeviceInRecoveryMode()
      {
         Log("[RestartDeviceInRecoveryMode] InitConnection ... ");
         CommunicationManager communicationManager = null;
         InitConnection(ProtocolOperation.undefined, out communicationManager);
         Log("[RestartDeviceInRecoveryMode] InitConnection ... OK");

         switch (_currentProtocol)
         {
            case Protocol.Serial:
            case Protocol.USB:
               USBSerialProtocolUtility.RestartDeviceInRecoveryMode(communicationManager);
               break;
            case Protocol.Ethernet: Ethernet.EthernetProtocolUtility.RestartDeviceInRecoveryMode(communicationManager);
               break;
         }
      }


      /// <summary>
      /// CRC of each extracted firmware file, keyed by its full path in the temporary folder. Every
      /// OpenServicePack call rebuilds it, and CloseProtocolResources drops it.
      /// </summary>
      public static System.Collections.Hashtable HtSpFilesCrc
      {
         get { return _htSpFilesCrc; }
      }


      /// <summary>
      /// UU-encoded text of each firmware file, keyed by the path of its _UUEncoded file.
      /// </summary>
      private static System.Collections.Hashtable _htSpFilesContent = null;


      /// <summary>
      /// hashtable contenente i contenuti uuencodati dei file in sp
      /// </summary>
      public static System.Collections.Hashtable HtSpFilesContent
      {
         get { return _htSpFilesContent; }
      }


      /// <summary>
      /// Extracts and validates a service pack. It empties both tables, unpacks the outer archive,
      /// scans the info file for the version line, unpacks the inner zip with the default password
      /// and reads kernel versions. It then checks content and update type and, when encodeContent
      /// is set, encodes and CRC-tags five files. BTException codes pass through; other failures
      /// inside the main block become unknownError.
      /// </summary>
      public static void OpenServicePack(string file, string pwd, bool encodeContent)
      {
         // cancella eventuali riferimenti a sp aperti precedentemente

         if (_htSpFilesCrc != null)
         {
            // Reuses the existing table objects, so anyone holding a reference sees them empty
            // rather than stale.
            _htSpFilesCrc.Clear();
         }
         else
         {
            _htSpFilesCrc = new System.Collections.Hashtable();
         }

         if (_htSpFilesContent != null)
         {
            _htSpFilesContent.Clear();
         }
         else
         {
            _htSpFilesContent = new System.Collections.Hashtable();
         }

         // The tables are emptied before this check, so even a rejected call discards the previous
         // pack's data.
         if (String.IsNullOrEmpty(file))
         {
            throw new BTException((int)ErrorCodes.servicePackFilenameNotValid, "");
         }

         CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.analyzingServicePack, "");
         CallReportProgressSynch(OpType.StartWait, -1, -1, "");

         // 1st level decompress
         try
         {
            // Clearing the folder before unpacking keeps files of an earlier pack from mixing with
            // this one.
            CreateTmpFrwFolder(true);
            BTUtil.UnzipAll(file, pwd, TmpFrwFolder);
         }
         catch (BTException e)
         {
            LogException("[ProtocolHelper][OpenFirmware] 1", e);
            // Only a BTException from the unzip is mapped here, to servicePackVerError. This block
            // sits outside the main handler below, so other exception types leave the method
            // unchanged.
            throw new BTException((int)ErrorCodes.servicePackVerError, "");
         }


         // Without the info file the pack is rejected as invalid data before any version is read.
         if (!File.Exists(Path.Combine(TmpFrwFolder, CommonProtocolUtility.InfoFirmwareFilename)))
         {
            throw new BTException((int)ErrorCodes.unvalidServicePackData, "");
         }

         try
         {
            string innerfrwfile = string.Empty;
            // A pack with no version line must not pass with the version of the pack before.
            CommonProtocolUtility.FrwVersionSP = string.Empty;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Path.Combine(TmpFrwFolder, CommonProtocolUtility.InfoFirmwareFilename)))
            {
               string buffer;
               do
               {
                  // Reads to the end of the file. If several lines carry the version tag, the last
                  // value is kept.
                  buffer = reader.ReadLine();
                  if (buffer != null)
                  {
                     if (buffer.Contains("[FW_VER]"))
                     {
                        // The version starts at character 9, one past the 8-character tag, and its
                        // first six characters are split into pairs: "[FW_VER]=010203" gives
                        // "01.02.03". A shorter value makes Substring throw, which ends as
                        // unknownError.
                        string fwver = buffer.Substring(9);
                        CommonProtocolUtility.FrwVersionSP = fwver.Substring(0, 2) + "." + fwver.Substring(2, 2) + "." + fwver.Substring(4, 2);

                        // check sp_version
                        if (!CommonProtocolUtility.NoCheckMode)
                        {
                           // Unless NoCheckMode is set, the major part ("01" in the example) must
                           // equal the managed firmware version at version precision, or
                           // fwVersionTooOld is raised.
                           if (CommonProtocolUtility.CompareVersions(ProtocolHelper.GenAttributes.ManagedFirmwareVersion, (CommonProtocolUtility.FrwVersionSP).Split('.')[0], CommonProtocolUtility.PrecisionRequired.v) != CommonProtocolUtility.CheckResult.eq)
                           {
                              throw new BTException((int)ErrorCodes.fwVersionTooOld, "");
                           }
                        }
                     }
                  }
               }
               while (buffer != null);

               //
               // version controls
               //
               if (CommonProtocolUtility.FrwVersionSP == string.Empty)
               {
                  throw new BTException((int)ErrorCodes.servicePackVerError, "");
               }

               // find firmware
               string[] files = System.IO.Directory.GetFiles(TmpFrwFolder);
               // Takes the first path containing ".zip", in whatever order Directory.GetFiles
               // returns; .NET does not guarantee that order.
               foreach (string file1 in files)
               {
                  if (file1.Contains(".zip"))
                  {
                     innerfrwfile = file1;
                     break;
                  }
               }

               // check if the firmware is found
               if (innerfrwfile == string.Empty)
               {
                  throw new BTException((int)ErrorCodes.unvalidServicePackData, "");
               }               
            }

            // second level decompression
            try
            {
               // The inner archive opens with the configured default password and unpacks into the
               // same folder, beside the outer pack's files.
               BTUtil.UnzipAll(innerfrwfile, ProtocolHelper.GenAttributes.DefaultPwd, TmpFrwFolder, false);
            }
            catch (BTException e)
            {
               LogException("[ProtocolHelper][OpenFirmware] 2", e);
               throw new BTException((int)ErrorCodes.servicePackVerError, "");
            }

            // legge file info e ricava:
            // 1. versione kernel
            Ini iniRelFile = new Ini(TmpFrwFolder + "\\" + CommonProtocolUtility.InfoRelFirmwareFilename);
            {
               // Joins three values per ini section with dots. KERNEL1=2, KERNEL2=6 and KERNEL3=21
               // under KERNEL_BTPXA give "2.6.21"; the ETLINUX section is built the same way.
               string sp_kernelBti = string.Empty;
               string sp_kernelEtl = string.Empty;
               for (int i = 1; i <= 3; i++)
               {
                  sp_kernelBti = sp_kernelBti + iniRelFile.GetValue("KERNEL_BTPXA", "KERNEL" + i.ToString()) + (i < 3 ? "." : string.Empty);
                  sp_kernelEtl = sp_kernelEtl + iniRelFile.GetValue("ETLINUX", "ETLINUX" + i.ToString()) + (i < 3 ? "." : string.Empty);
               }
               CommonProtocolUtility.KernelVersionSP = sp_kernelBti;
               CommonProtocolUtility.EtlinuxVersionSP = sp_kernelEtl;
            }

            // 3. verifica contenuto sp
            CommonProtocolUtility.ValidateFrwContent();

            // 4. verifica impegnativita' upgrade: full, incremental, etc ...
            CommonProtocolUtility.EvalFirmwareUpdateType();


            #region "readforcrc"
            // 2. per ogni file di cui fare l'update, uuencode + calcolo crc
            if (encodeContent)
            {
               // Content validation and update-type evaluation have already run, so encoding is
               // done only for packs that passed them.
               CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.encodeServicePackFiles, "");

               string encoding;
               string fileToUU;
               string fileToUUEncoded;
               uint posix_crc;
               System.IO.StreamReader reader;

               //
               // Bootloader
               //
               fileToUU = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_Uboot_0);
               // Each of the five blocks follows the same steps. It writes name_UUEncoded beside
               // the file, stores the raw file's POSIX CRC under the raw path, then stores the
               // encoded text under the encoded path.
               fileToUUEncoded = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_Uboot_0 + "_UUEncoded");

               // uuencoding
               new TextCodec.UUEncode().EncodeToFile(fileToUU, fileToUUEncoded);

               // crc
               posix_crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fileToUU);
               // Removing before adding avoids Hashtable's duplicate-key exception if two
               // file-name constants resolve to the same path.
               if (_htSpFilesCrc.ContainsKey(fileToUU))
               {
                  _htSpFilesCrc.Remove(fileToUU);
               }
               _htSpFilesCrc.Add(fileToUU, posix_crc);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunta in hashtable CRC per file {0} => {1}", fileToUU, posix_crc);

               // lettura contenuto
               using (reader = new System.IO.StreamReader(fileToUUEncoded))
               {
                  // The whole encoded file is held in memory as a single string.
                  encoding = reader.ReadToEnd();
               }
               if (_htSpFilesContent.ContainsKey(fileToUUEncoded))
               {
                  _htSpFilesContent.Remove(fileToUUEncoded);
               }
               _htSpFilesContent.Add(fileToUUEncoded, encoding);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunto in hashtable stream per file {0}", fileToUUEncoded);

               //
               // Kernel and FS #1
               //
               fileToUU = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_1);
               // Second file, same steps as the bootloader block.
               fileToUUEncoded = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_1 + "_UUEncoded");

               // uuencoding
               new TextCodec.UUEncode().EncodeToFile(fileToUU, fileToUUEncoded);

               // crc
               posix_crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fileToUU);
               if (_htSpFilesCrc.ContainsKey(fileToUU))
               {
                  _htSpFilesCrc.Remove(fileToUU);
               }
               _htSpFilesCrc.Add(fileToUU, posix_crc);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunta in hashtable CRC per file {0} => {1}", fileToUU, posix_crc);

               // lettura contenuto
               using (reader = new System.IO.StreamReader(fileToUUEncoded))
               {
                  encoding = reader.ReadToEnd();
               }
               if (_htSpFilesContent.ContainsKey(fileToUUEncoded))
               {
                  _htSpFilesContent.Remove(fileToUUEncoded);
               }
               _htSpFilesContent.Add(fileToUUEncoded, encoding);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunto in hashtable stream per file {0}", fileToUUEncoded);

               //
               // Kernel and FS #2
               //
               fileToUU = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2);
               // Third file, same steps.
               fileToUUEncoded = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2 + "_UUEncoded");

               // uuencoding
               new TextCodec.UUEncode().EncodeToFile(fileToUU, fileToUUEncoded);

               // crc
               posix_crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fileToUU);
               if (_htSpFilesCrc.ContainsKey(fileToUU))
               {
                  _htSpFilesCrc.Remove(fileToUU);
               }
               _htSpFilesCrc.Add(fileToUU, posix_crc);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunta in hashtable CRC per file {0} => {1}", fileToUU, posix_crc);

               // lettura contenuto
               using (reader = new System.IO.StreamReader(fileToUUEncoded))
               {
                  encoding = reader.ReadToEnd();
               }
               if (_htSpFilesContent.ContainsKey(fileToUUEncoded))
               {
                  _htSpFilesContent.Remove(fileToUUEncoded);
               }
               _htSpFilesContent.Add(fileToUUEncoded, encoding);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunto in hashtable stream per file {0}", fileToUUEncoded);

               //
               // RecoveryKernel 0
               //
               fileToUU = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_0_inServicePack);
               // Fourth file: the recovery kernel image under its name inside the service pack.
               fileToUUEncoded = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_0_inServicePack + "_UUEncoded");

               // uuencoding
               new TextCodec.UUEncode().EncodeToFile(fileToUU, fileToUUEncoded);

               // crc
               posix_crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fileToUU);
               if (_htSpFilesCrc.ContainsKey(fileToUU))
               {
                  _htSpFilesCrc.Remove(fileToUU);
               }
               _htSpFilesCrc.Add(fileToUU, posix_crc);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunta in hashtable CRC per file {0} => {1}", fileToUU, posix_crc);

               // lettura contenuto
               using (reader = new System.IO.StreamReader(fileToUUEncoded))
               {
                  encoding = reader.ReadToEnd();
               }
               if (_htSpFilesContent.ContainsKey(fileToUUEncoded))
               {
                  _htSpFilesContent.Remove(fileToUUEncoded);
               }
               _htSpFilesContent.Add(fileToUUEncoded, encoding);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunto in hashtable stream per file {0}", fileToUUEncoded);

               //
               // RecoveryKernel and FS #1
               //            
               fileToUU = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_1);
               // Fifth file, same steps.
               fileToUUEncoded = Path.Combine(TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_1 + "_UUEncoded");

               // uuencoding
               new TextCodec.UUEncode().EncodeToFile(fileToUU, fileToUUEncoded);

               // crc
               posix_crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fileToUU);
               if (_htSpFilesCrc.ContainsKey(fileToUU))
               {
                  _htSpFilesCrc.Remove(fileToUU);
               }
               _htSpFilesCrc.Add(fileToUU, posix_crc);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunta in hashtable CRC per file {0} => {1}", fileToUU, posix_crc);

               // lettura contenuto
               using (reader = new System.IO.StreamReader(fileToUUEncoded))
               {
                  encoding = reader.ReadToEnd();
               }
               if (_htSpFilesContent.ContainsKey(fileToUUEncoded))
               {
                  _htSpFilesContent.Remove(fileToUUEncoded);
               }
               _htSpFilesContent.Add(fileToUUEncoded, encoding);

               ProtocolHelper.Log("[ProtocolHelper][OpenFirmware] aggiunto in hashtable stream per file {0}", fileToUUEncoded);
            }
            #endregion "readforcrc"
         }
         catch (System.Exception e)
         {
            // Logs the exception, keeps BTException codes and turns anything else, such as an I/O
            // failure during encoding, into unknownError.
            LogException("[ProtocolHelper][OpenFirmware]", e);
            if (e is BTException)
            {
               throw;
            }
            else
            {
               throw new BTException((int)ErrorCodes.unknownError, "");
            }
         }
      }


      /// <summary>
      /// Opens the pack only to report its versions and update type. As side effects it sets the
      /// static no-check flags and leaves the temporary folder and tables filled.
      /// </summary>
      public ServicePackInfo GetSPInfo(string spPath, string pwd, int noCheckMode)
      {
         CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
         CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;

         ServicePackInfo info = new ServicePackInfo();
         try
         {
            OpenServicePack(spPath, pwd, true);
         }
         catch (System.Exception e)
         {
            if (e is BTException)
            {
               // Failures come back as an ErrorCode on the returned object instead of an
               // exception, and the version fields are not assigned.
               info.ErrorCode = (ErrorCodes)((BTException)e).ErrorCode;
            }
            else
            {
               info.ErrorCode = ErrorCodes.servicePackVerError;
            }
            return info;
         }
         // These values come from the static fields that OpenServicePack has just written.
         info.FrwVersion = CommonProtocolUtility.FrwVersionSP;
         info.KernelVersion = CommonProtocolUtility.KernelVersionSP;
         info.EtlinuxVersion = CommonProtocolUtility.EtlinuxVersionSP;
         info.UpdateType = CommonProtocolUtility.FirmwareUpdateType.ToString();
         return info;
      }

      #region "PRIMARY OPERATION"


      /// <summary>
      /// Runs an update once the pack is open. It may first rewrite recovery, then takes the
      /// Ethernet or USB/serial full path. Non-BT exceptions are wrapped as genericError, so
      /// callers can switch on ErrorCode.
      /// </summary>
      private void UpdateFrwLauncher(bool asynch)
      {
         try
         {
            // Reset on every attempt, including the retry after a recovery reboot.
            CommonProtocolUtility.FwUpdateHasStarted = false;

            // When ForceRecovery is set, recovery is rewritten first as an internal call without
            // reopening the pack, and 30 seconds pass before the main update.
            if (CommonProtocolUtility.ForceRecovery)
            {
               UpdateFrwRecovery(false, false, true);
               WaitEndOperation();
            }

            if (_currentProtocol == Protocol.Ethernet)
            {
               UpdateFrwFullEth(false, asynch);
            }
            else
            {
               UpdateFrwFullUSBSerial(false, asynch);
            }
         }
         catch (System.Exception e)
         {
            if (e is BTException)
            {
               throw;
            }
            else
            {
               // The stack trace becomes the exception message.
               throw new BTException((int)ErrorCodes.genericError, e.StackTrace);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Throws a BTException when the device status forbids the transfer type, otherwise returns;
      /// both outcomes are logged. UpdateFirmware turns several of these codes into fallback paths.
      /// </summary>
      internal static void CheckIfCurrentOperationIsAllowed(ProtocolHelper.DeviceStatus deviceStatus, CommonProtocolUtility.TransferType op, string currentExtraDir, string corruptedExtraDirs)
      {
         MyLogger.Log("--------------------------------------------------------------------------------");
         MyLogger.Log("[CheckIfCurrentOperationIsAllowed] current device status = " + deviceStatus.ToString());
         MyLogger.Log("[CheckIfCurrentOperationIsAllowed] current operation     = " + op.ToString());

         // test only
         if (_forceMode)
         {
            MyLogger.Log("[CheckIfCurrentOperationIsAllowed] FORCE mode enabled -> operation allowed");
            return;
         }

         try
         {
            // Statuses with no case here, such as undefined, allow every operation.
            switch (deviceStatus)
            {
               //
               // only fw update is allowed in recovery mode. The operation is normally allowed
               // because it's checked (inside CheckDeviceInfo method) that working mode is
               // "full" or "incremental". Nevertheless, to be totally sure that no operations
               // but firmware update are performed, the "default" label is
               // used
               //
               case DeviceStatus.recovery:
                  // recovery status: only full bootloader, kernel or Ethernet updates and system
                  // info requests pass. Anything else, such as an incremental update, raises
                  // operationNotAllowedInRecoveryMode, which UpdateFirmware answers with a full
                  // update.
                  switch (op)
                  {
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                     case CommonProtocolUtility.TransferType.requestSystemInfo:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                        break;
                     default:
                        throw new BTException((int)ErrorCodes.operationNotAllowedInRecoveryMode, "");
                  }
                  break;


               //
               // a recovery update is required
               //
               case DeviceStatus.recovery_corrupted:
                  // recovery_corrupted status: configuration upload, extra upload, system info and
                  // recovery update pass. Any other operation raises the code that UpdateFirmware
                  // answers with a recovery rewrite.
                  switch (op)
                  {
                     case CommonProtocolUtility.TransferType.uploadConfiguration:
                     case CommonProtocolUtility.TransferType.requestSystemInfo:
                     case CommonProtocolUtility.TransferType.uploadExtra:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                        break;
                     default:
                        throw new BTException((int)ErrorCodes.operationNotAllowedInRecoveryCorruptedMode, "");
                  }
                  break;


               //
               // regular operation: only extras operations are not allowed
               // unless operations are on the extras that are not corrupted
               // only during firmware update it is allowed to continue in
               // any case, but a warning message has to be shown
               //
               case DeviceStatus.extra_corrupted:
                  switch (op)
                  {
                     case CommonProtocolUtility.TransferType.uploadConfiguration:
                     case CommonProtocolUtility.TransferType.downloadConfiguration:
                     case CommonProtocolUtility.TransferType.requestSystemInfo:
                     case CommonProtocolUtility.TransferType.downloadExtra:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                        break;
                     case CommonProtocolUtility.TransferType.uploadExtra:
                        // Corrupted directories arrive separated by '#'. "a#b" gives {"a","b"}, so
                        // uploading extra "b" is refused while "c" passes.
                        List<string> corruptedDirs = new List<string>(corruptedExtraDirs.Split('#'));
                        if (corruptedDirs.Contains(currentExtraDir))
                        {
                           throw new BTException((int)ErrorCodes.operationNotAllowedInExtraCorruptedMode);
                        }
                        break;
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                        ProtocolHelper.Log("[CheckIfCurrentOperationIsAllowed] fw update in 'extra_corrupted' status => continue? {0}", _ignoreExtraCorruptedError);
                        // Full firmware transfers to a device with corrupted extras pass only when
                        // _ignoreExtraCorruptedError is true.
                        if (!_ignoreExtraCorruptedError)
                        {
                           throw new BTException((int)ErrorCodes.operationNotAllowedInExtraCorruptedMode);
                        }
                        break;
                     default:
                        throw new BTException((int)ErrorCodes.operationNotAllowedInExtraCorruptedMode, "");
                  }
                  break;


               //
               // a full upgrade through serial is required, kernel update only is not allowed,
               // through ethernet the operation can be performed regularly.
               // can the fw update be enough to have a "normal" device state
               //
               case DeviceStatus.normal_fwNotUpdatable:
                  switch (op)
                  {
                     case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                     case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                        // normal_fwNotUpdatable status: every firmware transfer raises
                        // firstPartitionNotUpdatableInNormalMode, which UpdateFirmware answers by
                        // rebooting into recovery. Other operations pass.
                        throw new BTException((int)ErrorCodes.firstPartitionNotUpdatableInNormalMode, "");
                     default:
                        break;
                  }
                  break;


               case DeviceStatus.normal:
                  break;

            }
         }
         catch (System.Exception)
         {
            MyLogger.Log("[CheckIfCurrentOperationIsAllowed] -> WARNING: operation NOT allowed in current state");
            MyLogger.Log("--------------------------------------------------------------------------------");
            // Rethrows the original exception after logging, so its code reaches the caller
            // unchanged.
            throw;
         }
         MyLogger.Log("[CheckIfCurrentOperationIsAllowed] operation allowed in current state!");
         MyLogger.Log("--------------------------------------------------------------------------------");
      }


      /// <summary>
      /// USB/serial full-update path: optional 30-second wait, device log start, connection, then
      /// the kernel update. With Ethernet as the protocol it connects but transfers nothing.
      /// </summary>
      private void UpdateFrwFullUSBSerial(bool waitCurrentOperationEnd, bool asynch)
      {
         MyLogger.Log("[ProtocolHelper][UpdateFrwFullUSBSerial]");

         //
         // orderly operation abort
         //
         if (waitCurrentOperationEnd)
         {
            WaitEndOperation();
         }

         // Starts device log streaming if this is the first launcher call since Init and the log
         // level asks for it.
         DeviceLoggingLauncher();

         // START Updating
         CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.startFullKernelUpdate, "");
         CommunicationManager communicationManager = null;
         InitConnection(ProtocolOperation.firmwareUpdateFull, out communicationManager);

         switch (_currentProtocol)
         {
            case Protocol.Serial:
            case Protocol.USB:
               UpdateFrwFull_Kernel(communicationManager);
               break;
            case Protocol.Ethernet:
               break;
         }
      }


      /// <summary>
      /// Default wait of 30 seconds, with the wait message.
      /// </summary>
      public void WaitEndOperation()
      {
         WaitEndOperation(30000);
      }

      public void WaitEndOperation(int time)
      {
         WaitEndOperation(time, true);
      }


      /// <summary>
      /// Blocking pause that keeps the UI informed. It reports an optional wait status and a
      /// StartWait, then sleeps in 250 ms slices until the time has passed, checking for
      /// cancellation after each slice.
      /// </summary>
      public void WaitEndOperation(int time, bool reportMsg)
      {
         MyLogger.Log("[ProtocolHelper][WaitEndOperation] start  -> wait for {0} ms", time);
         // REPORT WAIT MESSAGE
         if (reportMsg)
         {
            CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.wait, "");
         }
         CallReportProgressSynch(OpType.StartWait, -1, -1, "");

         double ticks = 0;
         DateTime dt = System.DateTime.Now;
         do
         {
            System.Threading.Thread.Sleep(250);
            // Elapsed time is measured from the start, not counted in slices. For 30000 ms about
            // 120 slices run, and the loop ends at the first check at or past 30000.
            ticks = (System.DateTime.Now - dt).TotalMilliseconds;
            if (CancellationPending)
            {
               // A pending cancellation ends the wait within one slice by raising abortedOp, which
               // the operation's catch reports as Aborted.
               throw new BTException((int)ErrorCodes.abortedOp, "");
            }
         }
         while (ticks < time);
         MyLogger.Log("[ProtocolHelper][WaitEndOperation] end");
      }


      /// <summary>
      /// Checks the device against the pack's firmware version, then hands the transfer to the
      /// USB/serial utility.
      /// </summary>
      private void UpdateFrwFull_Kernel(CommunicationManager communicationManager)
      {
         _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel;

         DeviceLoggingLauncher();
         CallReportProgressSynch(OpType.ReportStatusAndPercentage, 30, (int)StatusCodes.checkDevice, "");
         // Expected values are the USB device code, the pack version and the target MAC. The
         // result is cast to CheckResult below.
         object deviceInfo = CheckDeviceInfo(communicationManager, _transferType, new string[] { ProtocolHelper.GenAttributes.DeviceCodeSerialUSB, CommonProtocolUtility.FrwVersionSP, _macAddress });
         // With either no-check flag set the result is not inspected, so a downgrade goes ahead
         // without DowngradeAllowed.
         if (!CommonProtocolUtility.NoCheckMode && !CommonProtocolUtility.NoCheckPlusMode)
         {
            CommonProtocolUtility.CheckResult retCheck = (CommonProtocolUtility.CheckResult)deviceInfo;
            if (retCheck == CommonProtocolUtility.CheckResult.eq_downgrade)
            {
               if (!CommonProtocolUtility.DowngradeAllowed)
               {
                  throw new BTException((int)ErrorCodes.downgradeNotAllowed, "");
               }
            }
         }
         USBSerialProtocolUtility.UpdateFrwFull_Kernel(communicationManager);
      }


      /// <summary>
      /// Bootloader update over a dedicated serial manager created for this call and disposed in
      /// the finally block whatever the outcome.
      /// </summary>
      private void UpdateFrwFull_Bootloader(string servicePackPath, string servicePackPwd, bool openServicePack, bool forceEnterBootloader)
      {
         _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader;

         CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.startFullKernelUpdate, "");
         CallReportProgressSynch(OpType.StartWait, -1, -1, "");
         object ret;
         SAXCommManager communicationManager = null;

         try
         {

            communicationManager = new SAXCommManager();



            // Looks for the device on the configured port range; failure raises
            // criticalErrorInUboot.
            if (!RS232ProtocolUtility.InitFirstCommForFwUpdateFull_Bootloader(communicationManager, _startPort, _endPort))
            {
               ProtocolHelper.Log("[ProtocolHelper][UpdateFrwFull_Bootloader] impossibile inizializzare l'aggiornamento totale da uboot");
               throw new BTException((int)ErrorCodes.criticalErrorInUboot, "");
            }

            if (forceEnterBootloader)
            {
               CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.stop, "60");
               CallReportProgressSynch(OpType.StartWait, -1, -1, "");
               // Force mode first waits for the bootloader to start (the "60" status text goes to
               // the progress handler). It then sends the stop that keeps the device in the
               // bootloader, reporting 15, 20 and 25 percent along the way.
               UBootProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, UBootProtocolUtility.DeviceCheckType.waitUbootInitialization, null, 1, out ret);
               CallReportProgressSynch(OpType.ReportStatusAndPercentage, 15, (int)StatusCodes.deviceAskForStop, "");
               CallReportProgressSynch(OpType.ReportStatusAndPercentage, 20, (int)StatusCodes.sendStop, "");
               CallReportProgressSynch(OpType.StartWait, -1, -1, "");
               UBootProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, UBootProtocolUtility.DeviceCheckType.sendStop, null, 5, out ret);
               CallReportProgressSynch(OpType.ReportStatusAndPercentage, 25, (int)StatusCodes.stop_ack, "");
               ProtocolHelper.Log("[ProtocolHelper][UpdateFrwBootloader] >>>>>> Device in modalità U-Boot");
            }

            // The transfer itself; the pack path and password are passed through so the utility
            // can open the pack when asked.
            UBootProtocolUtility.UpdateFrwBootloader(servicePackPath, servicePackPwd, openServicePack, communicationManager);
         }
         finally
         {
            ProtocolHelper.Log("[ProtocolHelper][UpdateFrwFull_Bootloader] chiusura risorse SAXComm");
            communicationManager.Dispose();
            communicationManager = null;
         }
      }


      #region "TMP_FOLDER_MANAGEMENT"

      /// <summary>
      /// Clears the folder first if asked, then makes sure it exists.
      /// </summary>
      private static void CreateTmpFrwFolder(bool removeContentIfExists)
      {
         if (removeContentIfExists)
         {
            ClearTmpFrwFolder();
         }
         BTUtil.CreateFolder(TmpFrwFolder);
      }


      /// <summary>
      /// Any failure to clear, of any type, becomes cantCancelTmpDir.
      /// </summary>
      private static void ClearTmpFrwFolder()
      {
         try
         {
            BTUtil.ClearFolder(TmpFrwFolder, BTUtil.DeleteOptions.deleteAll);
         }
         catch
         {
            throw new BTException((int)ErrorCodes.cantCancelTmpDir, "");
         }
      }


      /// <summary>
      /// Same as CreateTmpFrwFolder, for the general working folder.
      /// </summary>
      private static void CreateTmpFolder(bool removeContentIfExists)
      {
         if (removeContentIfExists)
         {
            ClearTmpFolder();
         }
         BTUtil.CreateFolder(TmpFolder);
      }


      private static void ClearTmpFolder()
      {
         try
         {
            BTUtil.ClearFolder(TmpFolder, BTUtil.DeleteOptions.deleteAll);
         }
         catch
         {
            throw new BTException((int)ErrorCodes.cantCancelTmpDir, "");
         }
      }

      #endregion

      #endregion

      /// <summary>
      /// Runs bootloader shell commands over serial on a new thread. The array is jagged: [0][0] is
      /// a machine id, [1][0] the port, and [2] the command lines. Returns true when arguments are
      /// rejected, and false both when busy and after the worker has started.
      /// </summary>
      public bool BeginExecuteUbootCommands(ref string[][] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         if (protocolArgs == null || protocolArgs.Length < 3)
         {
            EndOperation(ProtocolOperation.executeUBootCommands, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         try
         {
            _transferType = CommonProtocolUtility.TransferType.undefined;
            _currentProtocol = Protocol.Serial;
            // Only the first element of each of the first two inner arrays is read.
            CommonProtocolUtility.Sp_machine = protocolArgs[0][0];
            _startPort = Int32.Parse(protocolArgs[1][0]);
            // Both ends of the port range come from the same element, so the range is that single
            // port number.
            _endPort = Int32.Parse(protocolArgs[1][0]);
            _ubootCommands = protocolArgs[2];

            ThreadStart executeUbootCommandsThreadStart = new ThreadStart(ExecuteUbootCommands);
            Thread executeUbootCommands = new Thread(executeUbootCommandsThreadStart);
            executeUbootCommands.Start();
         }
         catch (System.Exception e)
         {
            EndOperation(ProtocolOperation.executeUBootCommands, OpResult.Error, (int)ErrorCodes.genericError, e.StackTrace);
         }
         return false;
      }


      /// <summary>
      /// Connects to the bootloader, waits for it to initialise, sends the commands and ends with
      /// success or the mapped failure. End events fire because the short EndOperation overload is
      /// used.
      /// </summary>
      private void ExecuteUbootCommands()
      {
         try
         {
            CallReportProgressSynch(OpType.StartWait, -1, -1, "");
            Log("[ProtocolHelper][ExecuteUbootCommands] init communication . . .");
            // Uses the shared _serialConnection, unlike UpdateFrwFull_Bootloader, which creates
            // its own manager.
            if (!RS232ProtocolUtility.InitFirstCommForFwUpdateFull_Bootloader(_serialConnection, _startPort, _endPort))
            {
               throw new BTException((int)ErrorCodes.criticalErrorInUboot, "");
            }
            Log("[ProtocolHelper][ExecuteUbootCommands] ok");
            object res;
            UBootProtocolUtility.QueryDevice(_serialConnection, CommonProtocolUtility.TransferType.undefined, UBootProtocolUtility.DeviceCheckType.waitUbootInitialization, null, 1, out res);
            UBootProtocolUtility.ExecuteUbootCommands(_serialConnection, _ubootCommands);
            EndOperation(ProtocolOperation.executeUBootCommands, OpResult.Success, (int)ErrorCodes.noError, null);
         }
         catch (System.Exception e)
         {
            Log("[ProtocolHelper][ExecuteUbootCommands] fine aggiornamento KO");
            LogException("[ProtocolHelper][ExecuteUbootCommands]", e);
            int errorCode = (int)ErrorCodes.genericError;
            OpResult opResult = OpResult.Error;
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  errorCode = ((BTException)e).ErrorCode;
               }
               else
               {
                  errorCode = (int)ErrorCodes.genericError;
               }
            }
            else
            {
               // A cancellation reports Aborted with noError as the code.
               errorCode = (int)ErrorCodes.noError;
               opResult = OpResult.Aborted;
            }
            EndOperation(ProtocolOperation.executeUBootCommands, opResult, errorCode, null);
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Fetches the device configuration into the temporary folder. Layouts: Ethernet {ip,
      /// password, noCheckMode, asynch?}, serial {first port, last port, noCheckMode, asynch?}, USB
      /// {mac, noCheckMode, asynch?}.
      /// </summary>
      public bool BeginUploadConfig(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         //
         // prevent a new thread to call this method if a previous one is already running
         //
         if (IsRunning()) { return false; }
         SetRunning();        

         //
         // entering in valid/invalid situations
         //
         bool hasError = false;
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Ethernet: if (protocolArgs.Length < 3) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 3) hasError = true; break;
               // USB needs one field less, because a MAC replaces the two port numbers.
               case Protocol.USB: if (protocolArgs.Length < 2) hasError = true; break;
            }
         }

         //
         // errors management
         //
         if (hasError)
         {
            EndOperation(ProtocolOperation.uploadConfig, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         _transferType = CommonProtocolUtility.TransferType.uploadConfiguration;

         bool asynch = true;
         int noCheckMode;
         int index = -1;
         try
         {
            ThreadStart doUploadConfig = null;

            // variable arguments array management
            _currentProtocol = communicationProtocol;
            noCheckMode = 0;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }

                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }

                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }

                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
            }

            if (asynch)
            {
               if (doUploadConfig == null)
               {
                  // The closure captures asynch, so the worker knows to raise the end event.
                  doUploadConfig = delegate() { UploadConfiguration(asynch); };
               }
               Thread uploadConfigThread = new Thread(doUploadConfig);
               uploadConfigThread.Start();
            }
            else
            {
               UploadConfiguration(asynch);
            }
         }
         catch (System.Exception e)
         {
            ProtocolHelper.MyLogger.LogException("[ProtocolHelper][BeginUploadConfig]", e);
            string innerExceptionCode = string.Empty;
            if (e is BTException)
            {
               int exception = ((BTException)e).ErrorCode;
            }
            else
            {
               innerExceptionCode = e.StackTrace;
            }
            // Setup failures always report genericError; for non-BT exceptions the stack trace
            // goes into the stored arg.
            EndOperation(ProtocolOperation.uploadConfig, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, asynch);
         }
         return true;
      }






      /// <summary>
      /// Worker: starts device logging, connects, then checks the device (USB/serial) or
      /// authenticates (Ethernet) before fetching the configuration into TmpFolder. The outcome
      /// goes through EndOperation, with cancellation mapped to Aborted.
      /// </summary>
      private void UploadConfiguration(bool asynch)
      {
         try
         {
            Log("-------------------------------------------------------------");
            Log("[ProtocolHelper][UploadConfiguration]");
            Log("-------------------------------------------------------------");

            DeviceLoggingLauncher();

            // START Updating
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.zipping, "");
            CommunicationManager communicationManager = null;
            InitConnection(ProtocolOperation.uploadConfig, out communicationManager);

            List<string> filesToUpload;
            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  // The string array binds to the params object[] overload as the argument array
                  // itself, so its three elements fill the three placeholders.
                  ProtocolHelper.Log("[ProtocolHelper][UploadConfiguration][debug] start CheckDeviceInfo: params={0},{1},{2}", new string[] { GenAttributes.DeviceCodeSerialUSB, GenAttributes.ManagedFirmwareVersion, _macAddress });
                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40, (int)StatusCodes.checkDevice, "");
                  CheckDeviceInfo(communicationManager, CommonProtocolUtility.TransferType.uploadConfiguration, new string[] { GenAttributes.DeviceCodeSerialUSB, GenAttributes.ManagedFirmwareVersion, _macAddress });
                  ProtocolHelper.Log("[ProtocolHelper][UploadConfiguration][debug] end CheckDeviceInfo");
                  break;
               case Protocol.Ethernet:
                  // The Ethernet authentication result is kept in _deviceInfoEth and handed to the
                  // file transfer below.
                  _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.uploadConfiguration);
                  break;
            }

            try
            {
               switch (_currentProtocol)
               {
                  case Protocol.Serial:
                  case Protocol.USB:
                     ProtocolHelper.Log("[ProtocolHelper][UploadConfiguration][debug] start UploadFile");
                     // The USB/serial utility writes into TmpFolder. The Ethernet branch first
                     // makes sure the folder exists, then names the target file ZipConfFileName.
                     USBSerialProtocolUtility.UploadFile(communicationManager, TmpFolder);
                     ProtocolHelper.Log("[ProtocolHelper][UploadConfiguration][debug] end UploadFile");
                     break;
                  case Protocol.Ethernet:
                     filesToUpload = new List<string>();
                     CreateTmpFolder(false);
                     filesToUpload.Add(Path.Combine(GenAttributes.TmpFolder, CommonProtocolUtility.ZipConfFileName));
                     Ethernet.EthernetProtocolUtility.DoFileTransfer(CommonProtocolUtility.TransferType.uploadConfiguration, string.Empty, filesToUpload, _deviceInfoEth);
                     break;
               }
            }
            catch (System.Exception e)
            {
               MyLogger.LogException("[ProtocolHelper][UploadConfiguration]", e);
               throw;
            }

            // Reached only if both the check and the transfer returned normally.
            EndOperation(ProtocolOperation.uploadConfig, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.uploadConfig, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.uploadConfig, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.uploadConfig, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Sends a configuration file to the device. Layouts: Ethernet {ip, password, dir, name, file
      /// password, date-time command, noCheckMode, asynch?}. Serial is the same with two ports in
      /// place of ip and password, and USB puts the MAC in front instead.
      /// </summary>
      public bool BeginDownloadConfig(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               // Seven required fields for Ethernet and serial, six for USB.
               case Protocol.Ethernet: if (protocolArgs.Length < 7) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 7) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 6) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            EndOperation(ProtocolOperation.downloadConfig, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         bool asynch = true;
         int index = -1;
         try
         {
            ThreadStart doDownloadConfig = null;
            string fileToDownloadDir = string.Empty;
            string fileToDownloadName = string.Empty;
            string fileToDownloadPwd = string.Empty;
            string dateTimeCmd = string.Empty;

            try
            {
               _transferType = CommonProtocolUtility.TransferType.downloadConfiguration;
               _currentProtocol = communicationProtocol;
               int noCheckMode = 0;
               switch (communicationProtocol)
               {
                  case Protocol.Ethernet:
                     _hostIPAddress = protocolArgs[++index];
                     _pwdOpen = protocolArgs[++index];
                     fileToDownloadDir = protocolArgs[++index];
                     fileToDownloadName = protocolArgs[++index];
                     fileToDownloadPwd = protocolArgs[++index];
                     dateTimeCmd = protocolArgs[++index];
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }

                     if (protocolArgs.Length > index + 1)
                     {
                        asynch = protocolArgs[++index] == "1";
                     }
                     break;
                  case Protocol.Serial:
                     _startPort = Int32.Parse(protocolArgs[++index]);
                     _endPort = Int32.Parse(protocolArgs[++index]);
                     fileToDownloadDir = protocolArgs[++index];
                     fileToDownloadName = protocolArgs[++index];
                     fileToDownloadPwd = protocolArgs[++index];
                     dateTimeCmd = protocolArgs[++index];
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }

                     if (protocolArgs.Length > index + 1)
                     {
                        asynch = protocolArgs[++index] == "1";
                     }
                     break;
                  case Protocol.USB:
                     _macAddress = protocolArgs[++index];
                     fileToDownloadDir = protocolArgs[++index];
                     fileToDownloadName = protocolArgs[++index];
                     fileToDownloadPwd = protocolArgs[++index];
                     dateTimeCmd = protocolArgs[++index];
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }

                     if (protocolArgs.Length > index + 1)
                     {
                        asynch = protocolArgs[++index] == "1";
                     }
                     break;
               }
            }
            catch (System.Exception)
            {
               // Any parsing fault, such as a non-numeric port, becomes parsingError, although the
               // outer handler below reports genericError whatever the code.
               throw new BTException((int)ErrorCodes.parsingError);
            }

            if (asynch)
            {
               if (doDownloadConfig == null)
               {
                  // The delegate captures the parsed locals and builds the file path from
                  // directory and name when the thread runs.
                  doDownloadConfig = delegate() { DownloadConfiguration(Path.Combine(fileToDownloadDir, fileToDownloadName), fileToDownloadPwd, dateTimeCmd, asynch); };
               }
               Thread downloadConfigThread = new Thread(doDownloadConfig);
               downloadConfigThread.Start();
            }
            else
            {
               DownloadConfiguration(Path.Combine(fileToDownloadDir, fileToDownloadName), fileToDownloadPwd, dateTimeCmd, asynch);
            }
         }
         catch (System.Exception e)
         {
            string innerExceptionCode = string.Empty;
            if (e is BTException)
            {
               int exception = ((BTException)e).ErrorCode;
            }
            else
            {
               innerExceptionCode = e.StackTrace;
            }
            // Passes false, so setup failures raise no end event and the result is available only
            // through GetOperationResult.
            EndOperation(ProtocolOperation.downloadConfig, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, false);
         }
         return true;
      }


      /// <summary>
      /// Worker: checks that the local file exists, connects, checks the device or authenticates,
      /// lets the device check the configuration size, then transfers the file together with the
      /// date-time command.
      /// </summary>
      private void DownloadConfiguration(string fileName, string filePwd, string dateTimeCmd, bool asynch)
      {
         try
         {
            // logging file managing
            DeviceLoggingLauncher();

            Log("--------------------------------------------------------------------------------------------");
            Log("[ProtocolHelper][DownloadConfiguration] file to download: {0}", fileName);
            Log("--------------------------------------------------------------------------------------------");
            // A nonexistent file raises fileNotFound, with the path as the message, before any
            // connection is opened.
            if (!System.IO.File.Exists(fileName))
            {
               throw new BTException((int)ErrorCodes.fileNotFound, fileName );
            }

            Log("[ProtocolHelper][DownloadConfiguration] file2Download: {0}", fileName);

            // START Downloading
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.tryingToConnect, "");
            CommunicationManager communicationManager = null;
            InitConnection(ProtocolOperation.downloadConfig, out communicationManager );
            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40, (int)StatusCodes.checkDevice, "");
                  CheckDeviceInfo(communicationManager, CommonProtocolUtility.TransferType.downloadConfiguration, new string[] { GenAttributes.DeviceCodeSerialUSB, GenAttributes.ManagedFirmwareVersion, _macAddress });
                  break;
               case Protocol.Ethernet:
                  _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.downloadConfiguration);
                  break;
            }

            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  // The size check runs before the transfer, so any error it raises stops the
                  // operation before data is sent.
                  USBSerialProtocolUtility.CheckConfSize(communicationManager, CommonProtocolUtility.TransferType.downloadConfiguration, fileName);
                  break;
               case Protocol.Ethernet:
                  List<string> filesToDownload = new List<string>();
                  filesToDownload.Add(fileName);
                  Ethernet.EthernetProtocolUtility.CheckConfSize(communicationManager, CommonProtocolUtility.TransferType.downloadConfiguration, fileName );
                  break;
            }

            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  USBSerialProtocolUtility.DownloadFile(communicationManager, fileName, dateTimeCmd);
                  break;
               case Protocol.Ethernet:
                  List<string> filesToDownload = new List<string>();
                  filesToDownload.Add(fileName);
                  Ethernet.EthernetProtocolUtility.DoFileTransfer(CommonProtocolUtility.TransferType.downloadConfiguration, dateTimeCmd, filesToDownload, _deviceInfoEth);
                  break;
            }

            EndOperation(ProtocolOperation.downloadConfig, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.downloadConfig, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.downloadConfig, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.downloadConfig, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Uses noDeviceFound as the code for a failed USB initialisation.
      /// </summary>
      private bool InitConnection(ProtocolOperation op, out CommunicationManager communicationManager )
      {
         return InitConnection(op, out communicationManager, ErrorCodes.noDeviceFound);
      }


      /// <summary>
      /// Opens the transport chosen by _currentProtocol and returns its manager through the out
      /// parameter. The method always returns true and signals failure only by BTException. It also
      /// stores the manager in _lastCommunicationManager.
      /// </summary>
      private bool InitConnection(ProtocolOperation op, out CommunicationManager communicationManager, ErrorCodes errToRaise)
      {
         Log("[ProtocolHelper][InitConnection]");
         communicationManager = null;
         switch (_currentProtocol)
         {
            case Protocol.Ethernet:
               // The Ethernet utility is static, so the password, host and default port set here
               // replace whatever an earlier call left, including the telnet endpoint set by
               // EnableLogging.
               communicationManager = _ethdrv;
               Ethernet.EthernetProtocolUtility.PwdOPEN = _pwdOpen;
               Ethernet.EthernetProtocolUtility.HostIpAddress = _hostIPAddress;
               Ethernet.EthernetProtocolUtility.HostPort = Ethernet.EthernetProtocolUtility.DEFAULT_PORT;
               Ethernet.EthernetProtocolUtility.Connect(_ethdrv);
               break;
            case Protocol.Serial:
               communicationManager = _serialConnection;
               try
               {
                  // Scans _startPort to _endPort. During a full firmware update a failure becomes
                  // canUpdateWithSerialUboot; other operations rethrow the original.
                  RS232ProtocolUtility.InitFirstCommForOperation(op, _serialConnection, _startPort, _endPort );
               }
               catch (BTException)
               {
                  if (op == ProtocolOperation.firmwareUpdateFull)
                  {
                     throw new BTException((int)ErrorCodes.canUpdateWithSerialUboot);
                  }
                  else
                  {
                     throw;
                  }
               }
               break;
            case Protocol.USB:
               // Enumerates USB devices again first. _transferType is already set when this runs,
               // so a failed enumeration throws instead of ending an operation.
               FindAvailableUSBDevices();
               bool macFound = false;
               for (int i = 0; i < _availableDevices.Length; i++)
               {
                  if (_availableDevices[i] == _macAddress)
                  {
                     // Selects the device at the position where the MAC was found in the list.
                     _usbdrv.SelectUSBDevice(i);
                     macFound = true;
                     break;
                  }
               }
               if (!macFound)
               {
                  ProtocolHelper.Log("[ProtocolHelper][InitConnection] mac address non trovato fra i dispositivi rilevati: {0}", _macAddress);
                  throw new BTException((int)ErrorCodes.noMatchingMacAddress, "");
               }
               communicationManager = _usbdrv;
               // A failed initialisation raises the code chosen by the caller; recovery updates
               // pass canUpdateWithSerialUboot.
               if (!USBProtocolUtility.InitUSB(op, _usbdrv))
               {
                  ProtocolHelper.Log("[ProtocolHelper][InitConnection] impossibile inizializzare la connessione");
                  throw new BTException((int)errToRaise, "");
               }
               break;
         }
         _lastCommunicationManager = communicationManager;
         return true;
      }


      public string GetLastValidSerialPort()
      {
         return _lastValidSerialPort;
      }


      /// <summary>
      /// Enumerates serial ports on a new thread. The result is read with GetSerialPorts after
      /// completion.
      /// </summary>
      public bool BeginFindAvailableSerialPorts()
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         try
         {
            _transferType = CommonProtocolUtility.TransferType.undefined;
            ThreadStart findAvailableSerialPortsThreadStart = new ThreadStart(FindAvailableSerialPorts);
            Thread findAvailableSerialPorts = new Thread(findAvailableSerialPortsThreadStart);
            findAvailableSerialPorts.Start();
         }
         catch (System.Exception)
         {
            EndOperation(ProtocolOperation.findAvailableSerialPorts, OpResult.Error, (int)ErrorCodes.genericError, null);
         }
         return true;
      }


      /// <summary>
      /// Worker: stores the enumeration in _availablePorts and reports success only if at least one
      /// port was found.
      /// </summary>
      private void FindAvailableSerialPorts()
      {
         try
         {
            _availablePorts = RS232ProtocolUtility.EnumSerialPorts(_serialConnection);
            // An empty port list is treated as the cantFindComPorts error.
            if (_availablePorts != null && _availablePorts.Length > 0)
            {
               EndOperation(ProtocolOperation.findAvailableSerialPorts, OpResult.Success, (int)ErrorCodes.noError, null);
            }
            else
            {
               throw new BTException((int)ErrorCodes.cantFindComPorts, "");
            }
         }
         catch (System.Exception e)
         {
            if (!CancellationPending)
            {
               // Compares the exact runtime type, so a subclass of BTException is reported as
               // genericError instead of by its code.
               if (e.GetType() == typeof(BTException))
               {
                  EndOperation(ProtocolOperation.findAvailableSerialPorts, OpResult.Error, ((BTException)e).ErrorCode, null);
               }
               else
               {
                  EndOperation(ProtocolOperation.findAvailableSerialPorts, OpResult.Error, (int)ErrorCodes.genericError, null);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.findAvailableSerialPorts, OpResult.Aborted, 0, null);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Returns the array from the last enumeration, or null before any enumeration has run.
      /// </summary>
      public string[] GetSerialPorts()
      {
         return _availablePorts;
      }


      /// <summary>
      /// Enumerates USB devices and reads each device's MAC on a new thread. protocolArgs[0] is
      /// noCheckMode; further elements are ignored.
      /// </summary>
      public bool BeginFindUSBDevices(ref string[] protocolArgs)
      {
         try
         {
            if (IsRunning())
            {
               return false;
            }
            SetRunning();

            bool hasError = false;

            // A null array still reaches the Length test below, and the NullReferenceException
            // lands in the catch, giving genericError instead of invalidArguments.
            if (protocolArgs == null)
            {
               hasError = true;
            }
            if (protocolArgs.Length < 1)
            {
               hasError = true;
            }
            if (hasError)
            {
               EndOperation(ProtocolOperation.findUSBDevices, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
               return true;
            }
            int noCheckMode = 0;
            // Non-numeric text leaves the static check flags unchanged.
            if (Int32.TryParse(protocolArgs[0], out noCheckMode))
            {
               CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
               CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
            }
            // Setting undefined here tells FindAvailableUSBDevices that it is standalone and must
            // end its own operation.
            _transferType = CommonProtocolUtility.TransferType.undefined;
            ThreadStart findAvailableUSBDevicesThreadStart = new ThreadStart(FindAvailableUSBDevices);
            Thread findAvailableUSBDevices = new Thread(findAvailableUSBDevicesThreadStart);
            findAvailableUSBDevices.Start();
         }
         catch (System.Exception)
         {
            EndOperation(ProtocolOperation.findUSBDevices, OpResult.Error, (int)ErrorCodes.genericError, null);
         }
         return true;
      }


      /// <summary>
      /// Selects each connected device in turn, queries it and keeps every non-empty MAC in
      /// _availableDevices. Run standalone, it ends the findUSBDevices operation; inside
      /// InitConnection it throws instead, so the enclosing operation reports the failure.
      /// </summary>
      private void FindAvailableUSBDevices()
      {

         MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] begin");
         try
         {
            string[] foundDevices = _usbdrv.EnumConnectedDevices();
            List<string> macAddresses = new List<string>();
            if (foundDevices == null || foundDevices.Length == 0)
            {
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] nessun dispositivo rilevato 1");
               throw new BTException((int)ErrorCodes.noDeviceDetected, "");
            }
            MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] nr dispositivi rilevati: " + foundDevices.Length);

            for (int i = 0; i < foundDevices.Length; i++)
            {
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] selezione dispositivo #{0}...", i);
               this._usbdrv.SelectUSBDevice(i); //...     NullReferenceException generata da un device "strano" che non risponde 
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] selezione dispositivo #{0}... OK", i);
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] RequestMacAddress dispositivo #{0}...", i);
               string readMacAddress = string.Empty;
               RequestMacAddress();
               // Slot 6 of the shared reply array. This method does not assign that array, so the
               // value is whatever it holds once RequestMacAddress returns.
               readMacAddress = DeviceInfoUsbSerial[6];
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] RequestMacAddress dispositivo #{0}... OK", i);
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] rilevato dispositivo con macAdddress={0}", readMacAddress);
               // Devices that give an empty MAC are left out, so _availableDevices can be shorter
               // than the device count.
               if (readMacAddress != string.Empty)
                  macAddresses.Add(readMacAddress);
            }
            if (macAddresses.Count == 0)
            {
               MyLogger.Log("[ProtocolHelper][FindAvailableUSBDevices][debug] nessun dispositivo rilevato 2");
               throw new BTException((int)ErrorCodes.noDeviceDetected, "");
            }
            _availableDevices = macAddresses.ToArray();
            // Success is reported only when standalone; inside InitConnection the caller continues
            // with the list.
            if (_transferType == CommonProtocolUtility.TransferType.undefined)
            {
               EndOperation(ProtocolOperation.findUSBDevices, OpResult.Success, (int)ErrorCodes.noError, null);
            }
         }
         catch (System.Exception e)
         {
            MyLogger.LogException("[ProtocolHelper][FindAvailableUSBDevices]", e);
            if (!CancellationPending)
            {
               // Inside another operation, any failure is rethrown as criticalErrorInUboot,
               // replacing the original code.
               if (_transferType != CommonProtocolUtility.TransferType.undefined)
                  {
                  ProtocolHelper.Log("[ProtocolHelper][FindAvailableUSBDevices] impossibile rilevare i dispositivi USB collegati");
                  throw new BTException((int)ErrorCodes.criticalErrorInUboot, "");
               }
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.findUSBDevices, OpResult.Error, ((BTException)e).ErrorCode, null);
               }
               else
               {
                  EndOperation(ProtocolOperation.findUSBDevices, OpResult.Error, (int)ErrorCodes.genericError, null);
               }
            }
            else
            {
               // A cancellation inside another operation becomes abortedOp for that operation's
               // handler.
               if (_transferType != CommonProtocolUtility.TransferType.undefined)
               {
                  throw new BTException((int)ErrorCodes.abortedOp, "");
               }
               EndOperation(ProtocolOperation.findUSBDevices, OpResult.Aborted, 0, null);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Prepares the selected USB device for an info request and runs a system-info query; this
      /// method discards the reply value.
      /// </summary>
      private void RequestMacAddress()
      {
         try
         {
            CommunicationManager communicationManager = _usbdrv;
            if (!USBProtocolUtility.InitUSBForRequestInfo(_usbdrv))
            {
               ProtocolHelper.Log("[ProtocolHelper][RequestMacAddress] impossibile inizializzare la richiesta informazioni dispositivo - 0");
               throw new BTException((int)ErrorCodes.criticalErrorInUboot, "");
            }
            // Expected values are the USB device code, the managed firmware version and
            // _macAddress.
            CheckDeviceInfo(communicationManager, CommonProtocolUtility.TransferType.requestSystemInfo, new string[] { GenAttributes.DeviceCodeSerialUSB, GenAttributes.ManagedFirmwareVersion, _macAddress });
         }
         catch (BTException)
         {
            throw;
         }
      }


      /// <summary>
      /// Result of the last enumeration, or null before any.
      /// </summary>
      public string[] GetUSBDevices()
      {
         return _availableDevices;
      }


      /// <summary>
      /// Tear-down: detaches the log relay, disposes all three managers, then empties and drops
      /// both service-pack tables. Every exception is swallowed.
      /// </summary>
      internal void CloseProtocolResources()
      {
         try
         {
            try
            {
               MyLogger.OnLog -= new calravia.common.Logging.OnLogHandler(MyLogger_OnLog);
            }
            catch (System.Exception)
            {
            }
            DisposeProtocolManagers();
            if (_htSpFilesCrc != null)
            {
               _htSpFilesCrc.Clear();
               _htSpFilesCrc = null;
            }
            if (_htSpFilesContent != null)
            {
               _htSpFilesContent.Clear();
               _htSpFilesContent = null;
            }
         }
         catch
         {
         }
      }


      /// <summary>
      /// Each manager is disposed and set to null, so a second call does nothing. Init must run
      /// again before another operation.
      /// </summary>
      private void DisposeProtocolManagers()
      {
         if (_serialConnection != null)
         {
            _serialConnection.Dispose();
            _serialConnection = null;
         }
         if (_usbdrv != null)
         {
            _usbdrv.Dispose();
            _usbdrv = null;
         }
         if (_ethdrv != null)
         {
            _ethdrv.Dispose();
            _ethdrv = null;
         }
      }


      /// <summary>
      /// Reads device status and versions. Layouts: Ethernet {ip, password, asynch?, noCheckMode?},
      /// serial {first port, last port, asynch?, noCheckMode?}, USB {mac, asynch?, noCheckMode?}.
      /// Here asynch comes before noCheckMode, unlike in most other Begin methods.
      /// </summary>
      public bool BeginRequestDeviceInfo(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         ProtocolHelper.Log("[ProtocolHelper][BeginRequestDeviceInfo]");

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Ethernet: if (protocolArgs.Length < 2) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 2) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 1) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            ProtocolHelper.Log("[ProtocolHelper][BeginRequestDeviceInfo] parametri non validi");
            EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         bool asynch = true;
         int index = -1;
         bool extendedInfo = false;
         try
         {
            ThreadStart doRequestInfo = null;

            // environment setting
            _transferType = CommonProtocolUtility.TransferType.requestSystemInfo;
            _currentProtocol = communicationProtocol;
            int noCheckMode = 0;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
            }

            ProtocolHelper.Log("[ProtocolHelper][BeginRequestDeviceInfo] start RequestInfo....");

            if (asynch)
            {
               if (doRequestInfo == null)
               {
                  // extendedInfo is false on every path through this method.
                  doRequestInfo = delegate() { RequestInfo(asynch, extendedInfo); };
               }
               Thread RequestInfoThread = new Thread(doRequestInfo);
               RequestInfoThread.Start();
            }
            else
            {
               RequestInfo(asynch, extendedInfo);
            }
         }
         catch (System.Exception e)
         {
            ProtocolHelper.MyLogger.LogException("[ProtocolHelper][BeginRequestDeviceInfo]", e);
            string innerExceptionCode = string.Empty;
            if (e is BTException)
            {
               int exception = ((BTException)e).ErrorCode;
            }
            else
            {
               innerExceptionCode = e.StackTrace;
            }
            // Passes false, so setup failures raise no end event.
            EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, false);
         }
         return true;
      }


      /// <summary>
      /// Worker: connects, then stores either the USB/serial reply array in _deviceInfoUsbSerial or
      /// the Ethernet authentication result in _deviceInfoEth. GetDeviceInfo and GetRawDeviceInfo
      /// read them afterwards.
      /// </summary>
      private void RequestInfo(bool asynch, bool extended)
      {
         Log("-------------------------------------------------------------");
         Log("[ProtocolHelper][RequestInfo]");
         Log("-------------------------------------------------------------");
         try
         {
            object deviceInfo;
            CommonProtocolUtility.TransferType ops = CommonProtocolUtility.TransferType.requestSystemInfo;
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 0, (int)StatusCodes.initRequestDeviceInfo, "");
            CallReportProgressSynch(OpType.StartWait, 0, 0, "");
            CommunicationManager communicationManager = null;
            InitConnection(ProtocolOperation.requestDeviceInfo, out communicationManager );
            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  deviceInfo = CheckDeviceInfo(communicationManager, ops, new string[] { GenAttributes.DeviceCodeSerialUSB, GenAttributes.ManagedFirmwareVersion, _macAddress });
                  // The as-cast yields null when the reply is not a string array, and
                  // GetDeviceInfo then returns null for every field.
                  _deviceInfoUsbSerial = deviceInfo as string[];
                  break;
               case Protocol.Ethernet:
                  _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(ops);
                  break;
            }
            EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            ProtocolHelper.MyLogger.LogException("[ProtocolHelper][RequestInfo]", e);
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Error, (int)ErrorCodes.genericError, e.StackTrace, asynch);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.requestDeviceInfo, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }




      /// <summary>
      /// Overload that passes no extra query arguments.
      /// </summary>
      private object CheckDeviceInfo(CommunicationManager communicationManager, CommonProtocolUtility.TransferType trType, string[] expected)
      {
         return CheckDeviceInfo(communicationManager, trType, null, expected);
      }


      /// <summary>
      /// Maps the transfer type to a query kind, runs the USB/serial device query and returns
      /// whatever the query produced. Callers here treat that as a reply array or as a CheckResult.
      /// </summary>
      private object CheckDeviceInfo(CommunicationManager communicationManager, CommonProtocolUtility.TransferType trType, string[] args, string[] expected)
      {
         ProtocolHelper.Log("[ProtocolHelper][CheckDeviceInfo] start");

         USBSerialProtocolUtility.DeviceCheckType dct = USBSerialProtocolUtility.DeviceCheckType.undefined;
         object retValue;

         // Standalone system and extra info requests each get their own kind, and extra transfers
         // get the in-session extra kind. Every other type, uploads and firmware updates included,
         // falls to the in-session system check.
         switch (trType)
         {
            case CommonProtocolUtility.TransferType.requestSystemInfo:
               dct = USBSerialProtocolUtility.DeviceCheckType.requestSystemInfoStandalone;
               break;
            case CommonProtocolUtility.TransferType.requestExtraInfo:
               dct = USBSerialProtocolUtility.DeviceCheckType.requestExtraInfoStandalone;
               break;
            case CommonProtocolUtility.TransferType.downloadExtra:
            case CommonProtocolUtility.TransferType.uploadExtra:
               dct = USBSerialProtocolUtility.DeviceCheckType.requestExtraInfoInSession;
               break;
            default:
               dct = USBSerialProtocolUtility.DeviceCheckType.requestSystemInfoInSession;
               break;
         }

         USBSerialProtocolUtility.QueryDevice(communicationManager, trType, dct, expected, args, 3, out retValue);

         return retValue;
      }


      /// <summary>
      /// For Ethernet, returns four strings: the three dot-separated firmware parts and the numeric
      /// status. FwVersion "2.10.5" in recovery gives {"2","10","5","1"}. Otherwise returns the raw
      /// USB/serial array itself. A version with fewer than three parts throws, is logged, and
      /// yields null.
      /// </summary>
      public string[] GetRawDeviceInfo()
      {
         try
         {
            if (_currentProtocol == Protocol.Ethernet)
            {
               if (_deviceInfoEth == null)
               {
                  return null;
               }
               return new string[] {
                  _deviceInfoEth.FwVersion.Split('.')[0],
                  _deviceInfoEth.FwVersion.Split('.')[1],
                  _deviceInfoEth.FwVersion.Split('.')[2],
                  ((int)_deviceInfoEth.DeviceStatus).ToString() };
            }
            return _deviceInfoUsbSerial;
         }
         catch (System.Exception e)
         {
            MyLogger.LogException("[ProtocolHelper][GetRawDeviceInfo]", e);
         }
         return null;
      }


      public string GetDeviceInfo(DeviceInfos info)
      {
         return GetDeviceInfo(info, null);
      }


      /// <summary>
      /// Returns one field for the current protocol, or null if nothing has been read yet or the
      /// lookup fails. For Ethernet extra fields, arg names the extra directory.
      /// </summary>
      public string GetDeviceInfo(DeviceInfos info, object arg)
      {
         string empty = string.Empty;
         try
         {
            switch (_currentProtocol)
            {
               case Protocol.Ethernet:
                  if (_deviceInfoEth != null)
                  {
                     switch (info)
                     {
                        case DeviceInfos.fwV: return _deviceInfoEth.FwVersion.Split('.')[0];
                        case DeviceInfos.fwR: return _deviceInfoEth.FwVersion.Split('.')[1];
                        case DeviceInfos.fwB: return _deviceInfoEth.FwVersion.Split('.')[2];
                        // The status as integer text, matching the DeviceStatus values.
                        case DeviceInfos.deviceStatus: return ((int)_deviceInfoEth.DeviceStatus).ToString();
                        case DeviceInfos.extraCorrupted: return _deviceInfoEth.CorruptedExtraDirs;
                        // The PIC version is not available over Ethernet, so a fixed placeholder
                        // text is returned.
                        case DeviceInfos.picVersion: return "N.A.";
                        case DeviceInfos.extraV:
                           if (_deviceInfoEth.ExtraInfos == null || _deviceInfoEth.ExtraInfos.Count == 0)
                           {
                              return string.Empty;
                           }
                           empty = string.Empty;
                           try
                           {
                              // Looks up the extra info stored under the directory given in arg. A
                              // failed lookup or a non-string arg is swallowed and gives an empty
                              // string.
                              empty = ((ExtraXmlInfo)_deviceInfoEth.ExtraInfos[(string)arg]).Ver_V;
                           }
                           catch
                           {
                           }
                           return empty;
                        case DeviceInfos.extraR:
                           if (_deviceInfoEth.ExtraInfos == null || _deviceInfoEth.ExtraInfos.Count == 0)
                           {
                              return string.Empty;
                           }
                           empty = string.Empty;
                           try
                           {
                              empty = ((ExtraXmlInfo)_deviceInfoEth.ExtraInfos[(string)arg]).Ver_R;
                           }
                           catch
                           {
                           }
                           return empty;
                        case DeviceInfos.extraB:
                           if (_deviceInfoEth.ExtraInfos == null || _deviceInfoEth.ExtraInfos.Count == 0)
                           {
                              return string.Empty;
                           }
                           empty = string.Empty;
                           try
                           {
                              empty = ((ExtraXmlInfo)_deviceInfoEth.ExtraInfos[(string)arg]).Ver_B;
                           }
                           catch
                           {
                           }
                           return empty;
                        case DeviceInfos.extraID:
                           if (_deviceInfoEth.ExtraInfos == null || _deviceInfoEth.ExtraInfos.Count == 0)
                           {
                              return string.Empty;
                           }
                           empty = string.Empty;
                           try
                           {
                              empty = ((ExtraXmlInfo)_deviceInfoEth.ExtraInfos[(string)arg]).Id;
                           }
                           catch
                           {
                           }
                           return empty;
                        // Extra size is not reported over Ethernet and is always empty.
                        case DeviceInfos.extraSize:
                           empty = string.Empty;
                           return empty;
                        default:
                           return null;
                     }
                  }
                  // Reached when no Ethernet info has been read yet, and falls through to the null
                  // return.
                  break;
               case Protocol.Serial:
               case Protocol.USB:
                  if (_deviceInfoUsbSerial == null)
                  {
                     return null;
                  }
                  switch (info)
                  {
                     // USB/serial fields are read by slot through DeviceInfoIndexUSBSerial. A
                     // reply shorter than the slot throws, is logged, and returns null.
                     case DeviceInfos.fwV: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.fwV];
                     case DeviceInfos.fwR: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.fwR];
                     case DeviceInfos.fwB: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.fwB];
                     case DeviceInfos.deviceStatus: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.deviceStatus];
                     case DeviceInfos.extraCorrupted: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraCorrupted];
                     case DeviceInfos.picVersion: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.picVersion];
                     case DeviceInfos.extraV: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraV];
                     case DeviceInfos.extraR: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraR];
                     case DeviceInfos.extraB: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraB];
                     case DeviceInfos.extraID: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraID];
                     case DeviceInfos.extraSize: return _deviceInfoUsbSerial[(int)DeviceInfoIndexUSBSerial.extraSize];
                     default: return null;
                  }
            }
         }
         catch (System.Exception e)
         {
            MyLogger.LogException("[ProtocolHelper][GetDeviceInfo]", e);
         }
         return null;
      }


      /// <summary>
      /// Queries one extra directory. Layouts: Ethernet {ip, password, dir, asynch?, noCheckMode?},
      /// serial {first port, last port, dir, asynch?, noCheckMode?}, USB {mac, dir, asynch?,
      /// noCheckMode?}.
      /// </summary>
      public bool BeginRequestExtraInfo(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         ProtocolHelper.Log("[ProtocolHelper][BeginRequestExtraInfo]");

         ProtocolOperation op = ProtocolOperation.requestExtraInfo;
         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Ethernet: if (protocolArgs.Length < 3) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 3) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 2) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            ProtocolHelper.Log("[ProtocolHelper][BeginRequestExtraInfo] parametri non validi");
            EndOperation(op, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         bool asynch = true;
         int index = -1;
         string dir = null;
         try
         {
            ThreadStart doRequestExtraInfo = null;

            // environment setting
            _transferType = CommonProtocolUtility.TransferType.requestExtraInfo;
            _currentProtocol = communicationProtocol;
            int noCheckMode;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  dir = protocolArgs[++index];
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  dir = protocolArgs[++index];
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  dir = protocolArgs[++index];
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                     {
                        CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                        CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                     }
                  }
                  break;
            }

            ProtocolHelper.Log("[ProtocolHelper][BeginRequestExtraInfo] start RequestExtraInfo....");

            if (asynch)
            {
               if (doRequestExtraInfo == null)
               {
                  doRequestExtraInfo = delegate() { RequestExtraInfo(asynch, dir); };
               }
               Thread requestExtraInfoThread = new Thread(doRequestExtraInfo);
               requestExtraInfoThread.Start();
            }
            else
            {
               RequestExtraInfo(asynch, dir);
            }
         }
         catch (System.Exception e)
         {
            ProtocolHelper.MyLogger.LogException("[ProtocolHelper][BeginRequestExtraInfo]", e);
            string innerExceptionCode = string.Empty;
            if (!(e is BTException))
            {
               innerExceptionCode = e.StackTrace;
            }
            EndOperation(op, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, false);
         }
         return true;
      }


      /// <summary>
      /// Worker: connects, then for USB/serial runs the extra-info query with the directory as
      /// argument and replaces _deviceInfoUsbSerial with the reply. For Ethernet it authenticates
      /// again and stores the directory's extra info in the result.
      /// </summary>
      private void RequestExtraInfo(bool asynch, string dir)
      {
         Log("-------------------------------------------------------------");
         Log("[ProtocolHelper][RequestExtraInfo] Dir: {0}", dir);
         Log("-------------------------------------------------------------");
         ProtocolOperation op = ProtocolOperation.requestExtraInfo;
         try
         {
            object deviceInfo;
            CommonProtocolUtility.TransferType ops = CommonProtocolUtility.TransferType.requestExtraInfo;
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 0, (int)StatusCodes.initRequestDeviceInfo, "");
            CallReportProgressSynch(OpType.StartWait, 0, 0, "");
            CommunicationManager communicationManager = null;
            InitConnection(op, out communicationManager);
            switch (_currentProtocol)
            {
               case Protocol.Ethernet:
                  // Authentication runs before the extra query, and its result becomes
                  // _deviceInfoEth.
                  _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(ops);
                  break;
            }

            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  // Only the USB device code is expected; the directory is passed as the query
                  // argument.
                  deviceInfo = CheckDeviceInfo(communicationManager, ops, new string[] { dir }, new string[] { GenAttributes.DeviceCodeSerialUSB });
                  _deviceInfoUsbSerial = deviceInfo as string[];
                  break;
               case Protocol.Ethernet:
                  ExtraXmlInfo extraInfo = Ethernet.EthernetProtocolUtility.RequestExtraInfo(communicationManager, dir);
                  if (extraInfo != null)
                  {
                     // A null reply stores nothing for this directory.
                     _deviceInfoEth.SetExtraInfo(dir, extraInfo);
                  }
                  break;
            }
            EndOperation(op, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            ProtocolHelper.MyLogger.LogException("[ProtocolHelper][RequestExtraInfo]", e);
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(op, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(op, OpResult.Error, (int)ErrorCodes.genericError, e.StackTrace, asynch);
               }
            }
            else
            {
               EndOperation(op, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Called at the start of most workers; only the first call after Init can start streaming.
      /// Later calls return early, and for Ethernet they also raise the disable request and pause
      /// two seconds. Streaming needs log level 2 or higher and a USB or serial link, and level 3
      /// asks for kernel messages.
      /// </summary>
      public void DeviceLoggingLauncher()
      {
         try
         {
            if (_enableLoggingCalled)
            {
               if (_currentProtocol == Protocol.Ethernet)
               {
                  DisableLogging();
                  Thread.Sleep(2000);
               }
               return;
            }

            if (GetLogLevel() >= 2 && _currentProtocol != Protocol.Ethernet)
            {
               string[] loggingArgs = null;
               switch (_currentProtocol)
               {
                  case Protocol.USB:
                     // USB args are {mac, kernel flag} and serial args {first port, last port,
                     // kernel flag}, matching BeginEnableLogging's layout. The flag is "1" only at
                     // level 3.
                     loggingArgs = new string[] { _macAddress, GetLogLevel() == 3 ? "1" : "0" };
                     break;
                  case Protocol.Serial:
                     loggingArgs = new string[] { _startPort.ToString(), _endPort.ToString(), GetLogLevel() == 3 ? "1" : "0" };
                     break;
                  default:
                     return;
               }
               // BeginEnableLogging returns once the device log is streaming on a thread of its
               // own. Its end clears the running flag, which the calling operation takes back.
               BeginEnableLogging(_currentProtocol, ref loggingArgs);
               SetRunning();
            }
         }
         finally
         {
            // Set even when nothing was started, so a change of log level after the first
            // operation has no effect until Init runs again.
            _enableLoggingCalled = true;
         }
      }


      /// <summary>
      /// Starts device log streaming synchronously. It skips the busy check because
      /// DeviceLoggingLauncher calls it while another operation holds the flag. Layouts: serial
      /// {first port, last port, kernel flag}, USB {mac, kernel flag}.
      /// </summary>
      public bool BeginEnableLogging(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         ProtocolHelper.Log("[ProtocolHelper][BeginEnableLogging]");

         bool asynch = false;
         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               // Ethernet is always rejected as invalid arguments.
               case Protocol.Ethernet: hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 3) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 2) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            EndOperation(ProtocolOperation.enableLogging, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         try
         {
            _transferType = CommonProtocolUtility.TransferType.enableLogging;
            _currentProtocol = communicationProtocol;
            int kernelLogging;
            switch (communicationProtocol)
            {
               case Protocol.Serial:
                  // Uses fixed positions rather than a running index. Kernel logging is on for any
                  // number of 1 or more.
                  _startPort = Int32.Parse(protocolArgs[0]);
                  _endPort = Int32.Parse(protocolArgs[1]);
                  if (Int32.TryParse(protocolArgs[2], out kernelLogging))
                  {
                     _kernelLogging = kernelLogging >= 1;
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[0];
                  if (Int32.TryParse(protocolArgs[1], out kernelLogging))
                  {
                     _kernelLogging = kernelLogging >= 1;
                  }
                  break;
            }

            ProtocolHelper.Log("[ProtocolHelper][BeginEnableLogging] start EnableLogging....");
            EnableLogging(asynch);
            ProtocolHelper.Log("[ProtocolHelper][BeginEnableLogging] end EnableLogging");
         }
         catch (System.Exception e)
         {
            string innerExceptionCode = string.Empty;
            if (!(e is BTException))
            {
               innerExceptionCode = e.StackTrace;
            }
            EndOperation(ProtocolOperation.enableLogging, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, false);
         }
         return true;
      }


      /// <summary>
      /// Enables telnet on the device over USB/serial, then connects to the telnet port at the IP
      /// the device reports. It starts either a file tail or kernel message capture, opens the
      /// device log and relays received data into it.
      /// </summary>
      private void EnableLogging(bool asynch)
      {
         Log("[ProtocolHelper][EnableLogging]");
         try
         {
            object deviceInfo;
            CommunicationManager communicationManager;
            // The connection uses the current protocol, and the device query that follows returns
            // the device's IP as element 0.
            InitConnection(ProtocolOperation.enableLogging, out communicationManager);
            CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.enableLogging, "");
            CallReportProgressSynch(OpType.StartWait, 0, 0, "");

            Log("[ProtocolHelper][EnableLogging] enableLogging 1 - start");
            USBSerialProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.enableLogging, USBSerialProtocolUtility.DeviceCheckType.enableTelnet, null, 1, out deviceInfo);
            Log("[ProtocolHelper][EnableLogging] enableLogging 2 - end");
            string deviceIpAddress = ((string[])deviceInfo)[0];
            string unusedInfo = ((string[])deviceInfo)[1];
            CallReportProgressSynch(OpType.StartWait, 0, 0, "");

            // telnet connection to the device
            Ethernet.EthernetProtocolUtility.PwdOPEN = _pwdOpen;
            // The static Ethernet endpoint is switched to the device IP and the telnet port.
            // InitConnection and UpdateFrwFullEth set it back for later Ethernet operations.
            Ethernet.EthernetProtocolUtility.HostIpAddress = deviceIpAddress;
            Ethernet.EthernetProtocolUtility.HostPort = Ethernet.EthernetProtocolUtility.TELNET_PORT;
            Log("[ProtocolHelper][EnableLogging] enableLogging Connect - start");
            Ethernet.EthernetProtocolUtility.Connect(true, _ethdrv, false);
            Log("[ProtocolHelper][EnableLogging] enableLogging Connect - end");

            Log("[ProtocolHelper][EnableLogging] enableLogging sendReturn");
            Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendReturn, null, null, 1, out deviceInfo);
            Log("[ProtocolHelper][EnableLogging] enableLogging sendBashCmd");
            Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendBashCmd, null, null, 1, out deviceInfo);
            // Without kernel logging, three commands set up a log file and tail it; with kernel
            // logging, one kernel command is sent. The same flag decides the device log's name in
            // CreateLogFile.
            if (!_kernelLogging)
            {
               Log("[ProtocolHelper][EnableLogging] enableLogging sendDirCmd");
               Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendDirCmd, null, null, 1, out deviceInfo);
               Log("[ProtocolHelper][EnableLogging] enableLogging sendCreateLogFileCmd");
               Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendCreateLogFileCmd, null, null, 1, out deviceInfo);
               Log("[ProtocolHelper][EnableLogging] enableLogging sendTailCmd");
               Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendTailCmd, null, null, 1, out deviceInfo);
            }
            else
            {
               Log("[ProtocolHelper][EnableLogging] enableLogging sendKernelCmd");
               Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.sendKernelCmd, null, null, 1, out deviceInfo);
            }
            CallReportProgressSynch(OpType.StartWait, 0, 0, "");

            // device log file
            CreateLogFile(_logFolder, 1, true);
            // Each piece of data from the telnet stream goes to DeviceLogReceived and then into
            // the device log.
            Ethernet.EthernetProtocolUtility.LogdataReceived += new Ethernet.LogdataReceivedEventHandler(DeviceLogReceived);
            Log("[ProtocolHelper][EnableLogging] enableLogging readForLogging");
            Ethernet.EthernetProtocolUtility.QueryDevice(_ethdrv, CommonProtocolUtility.TransferType.enableLogging, Ethernet.EthernetProtocolUtility.DeviceCheckType.readForLogging, null, null, 1, out deviceInfo);
            Log("[ProtocolHelper][EnableLogging] enableLogging END");
            // Uses the overload with asynch true, so EndEnableLogging fires with Aborted even
            // though BeginEnableLogging passed false.
            EndOperation(ProtocolOperation.enableLogging, OpResult.Aborted, 0, null);
         }
         catch (System.Exception e)
         {
            Log("[ProtocolHelper][BeginEnableLogging] ERROR: " + e.Message);
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.enableLogging, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.enableLogging, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
               }
            }
            else
            {
               this.EndEnableLogging(OpResult.Aborted, 0);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Relays data from the Ethernet utility's log event into the device log.
      /// </summary>
      private void DeviceLogReceived(string data)
      {
         LogDevice(data);
      }


      /// <summary>
      /// Installs one extra package. Ethernet layout: {ip, password, folder, name, package
      /// password, restart flag, noCheckMode, asynch?, check-ID?}. Serial uses two ports in place
      /// of ip and password, and USB uses the MAC.
      /// </summary>
      public bool BeginDownloadExtra(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Serial: if (protocolArgs.Length < 7) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 6) hasError = true; break;
               case Protocol.Ethernet: if (protocolArgs.Length < 7) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            EndOperation(ProtocolOperation.downloadExtra, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         bool asynch = true;
         string extraFolder = string.Empty;
         string extraName = string.Empty;
         string extraPwd = string.Empty;
         bool restartApp = false;
         bool checkExtraID = false;
         try
         {
            ThreadStart doDownloadExtra = null;
            int index = -1;

            _transferType = CommonProtocolUtility.TransferType.downloadExtra;
            _currentProtocol = communicationProtocol;
            int noCheckMode;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  extraFolder = protocolArgs[++index];
                  extraName = protocolArgs[++index];
                  extraPwd = protocolArgs[++index];
                  restartApp = protocolArgs[++index] == "1";
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     checkExtraID = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  extraFolder = protocolArgs[++index];
                  extraName = protocolArgs[++index];
                  extraPwd = protocolArgs[++index];
                  restartApp = protocolArgs[++index] == "1";
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     checkExtraID = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  extraFolder = protocolArgs[++index];
                  extraName = protocolArgs[++index];
                  extraPwd = protocolArgs[++index];
                  restartApp = protocolArgs[++index] == "1";
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     checkExtraID = protocolArgs[++index] == "1";
                  }
                  break;
            }

            // The single package is wrapped in a one-element list, because DownloadExtra loops
            // over files.
            BTFileInfo extraFileInfo = new BTFileInfo(extraFolder, extraName, extraPwd, true);
            List<BTFileInfo> extraFilesToDownload = new List<BTFileInfo>();
            extraFilesToDownload.Add(extraFileInfo);

            if (asynch)
            {
               if (doDownloadExtra == null)
               {
                  doDownloadExtra = delegate() { DownloadExtra(extraFilesToDownload, restartApp, asynch, checkExtraID); };
               }
               Thread downloadExtraThread = new Thread(doDownloadExtra);
               downloadExtraThread.Start();
            }
            else
            {
               DownloadExtra(extraFilesToDownload, restartApp, asynch, checkExtraID);
            }
         }
         catch (System.Exception e)
         {
            string innerExceptionCode = string.Empty;
            if (!(e is BTException))
            {
               innerExceptionCode = e.StackTrace;
            }
            // Passes false, so setup failures raise no end event.
            EndOperation(ProtocolOperation.downloadExtra, OpResult.Error, (int)ErrorCodes.genericError, innerExceptionCode, false);
         }
         return true;
      }


      /// <summary>
      /// For each file marked as extra, it checks the file exists and reads its descriptor. It then
      /// UU-encodes the file for USB/serial, connects, compares against the device and sends the
      /// file unless the device reports no download required. After the loop, device applications
      /// restart once if requested.
      /// </summary>
      private void DownloadExtra(List<BTFileInfo> filesToDownload, bool restartApps, bool asynch, bool checkID)
      {
         try
         {
            DeviceLoggingLauncher();

            string fileName;
            object deviceInfo;
            CommonProtocolUtility.TransferType ops = CommonProtocolUtility.TransferType.downloadExtra;
            CommunicationManager communicationManager = null;
            foreach (BTFileInfo fileInfo in filesToDownload)
            {
               // Entries not marked as extra are passed over.
               if (fileInfo.IsExtra)
               {
                  fileName = Path.Combine(fileInfo.Folder, fileInfo.Name);
                  Log("--------------------------------------------------------------------------------------------");
                  Log("[ProtocolHelper][DownloadExtra] file to download: {0}", fileName);
                  Log("--------------------------------------------------------------------------------------------");
                  if (!File.Exists(fileName))
                  {
                     Log("[ProtocolHelper][DownloadExtra] file not found: {0}", fileName);
                     throw new BTException((int)ErrorCodes.fileNotFound, fileName);
                  }

                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 0, (int)StatusCodes.checkingExtraFile, fileInfo.Name);
                  CallReportProgressSynch(OpType.StartWait, 0, 0, "");
                  Log("[ProtocolHelper][DownloadExtra] GetExtraXmlInfo...");
                  // Reads the descriptor from the package using its password, with TmpFolder as
                  // working space. It supplies the version, directory and id used below.
                  ExtraXmlInfo extraInfo = ExtraFileManager.GetExtraXmlInfo(TmpFolder, fileInfo.Pwd, fileName);
                  Log("[ProtocolHelper][DownloadExtra] GetExtraXmlInfo OK");

                  // encoding
                  Log("[ProtocolHelper][DownloadExtra] encoding file...");
                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 0, (int)StatusCodes.encodingFile, "");
                  CallReportProgressSynch(OpType.StartWait, 0, 0, "");
                  switch (_currentProtocol)
                  {
                     case Protocol.Serial:
                     case Protocol.USB:
                        Log("[ProtocolHelper][DownloadExtra] start encode...");
                        // A stale encoded copy is deleted first, so the encoder writes a fresh
                        // file beside the package.
                        if (File.Exists(fileName + "_UUEncoded"))
                        {
                           BTUtil.SafeDeleteFile(fileName + "_UUEncoded");
                        }
                        new TextCodec.UUEncode().EncodeToFile(fileName, fileName + "_UUEncoded");
                        Log("[ProtocolHelper][DownloadExtra] end encode");
                        break;
                  }

                  // START Downloading
                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.initDownloadExtra, "");
                  // A new connection is opened for each file in the list.
                  InitConnection(ProtocolOperation.downloadExtra, out communicationManager);
                  bool skipDownload = false;
                  switch (_currentProtocol)
                  {
                     case Protocol.Serial:
                     case Protocol.USB:
                        CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40, (int)StatusCodes.checkDevice, "");
                        string[] expected;
                        if (checkID)
                        {
                           Log("[ProtocolHelper][DownloadExtra] check ID enabled");
                           // Expected values are the device code, package version and MAC, then
                           // the package id when checkID is set, and the managed firmware version
                           // last. With ID checking, that last value moves one position later.
                           expected = new string[] { GenAttributes.DeviceCodeSerialUSB, extraInfo.Ver, _macAddress, extraInfo.Id, GenAttributes.ManagedFirmwareVersion };
                        }
                        else
                        {
                           Log("[ProtocolHelper][DownloadExtra] check ID disabled");
                           expected = new string[] { GenAttributes.DeviceCodeSerialUSB, extraInfo.Ver, _macAddress, GenAttributes.ManagedFirmwareVersion };
                        }
                        deviceInfo = CheckDeviceInfo(communicationManager, ops, new string[] { extraInfo.Dir }, expected);
                        // Only a CheckResult of noDownloadRequired skips the transfer; any other
                        // reply, null included, sends the file.
                        if (deviceInfo != null && deviceInfo is CommonProtocolUtility.CheckResult)
                        {
                           skipDownload = (CommonProtocolUtility.CheckResult)deviceInfo == CommonProtocolUtility.CheckResult.noDownloadRequired;
                        }
                        Log("[ProtocolHelper][DownloadExtra] retVal: {0} - skipDownload: {1}", deviceInfo, skipDownload);
                        break;
                     case Protocol.Ethernet:
                        _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.downloadExtra);
                        break;
                  }

                  switch (_currentProtocol)
                  {
                     case Protocol.Serial:
                     case Protocol.USB:
                        if (!skipDownload)
                        {
                           Log("[ProtocolHelper][DownloadExtra] download file");
                           USBSerialProtocolUtility.DownloadFileExtra(communicationManager, fileName, fileInfo.Pwd);
                        }
                        else
                        {
                           Log("[ProtocolHelper][DownloadExtra] *** download file {0} SKIPPED ***", fileInfo.Name);
                        }
                        break;
                     case Protocol.Ethernet:
                        // Corrupted directories come from the authentication result, separated by
                        // '#'.
                        List<string> corruptedDirs = new List<string>(_deviceInfoEth.CorruptedExtraDirs.Split('#'));
                        try
                        {
                           string[] args = new string[] { extraInfo.Dir };
                           string[] expectedVersions;
                           if (checkID)
                           {
                              expectedVersions = new string[] { extraInfo.Ver_V, extraInfo.Ver_R, extraInfo.Ver_B, extraInfo.Dir, extraInfo.Id };
                           }
                           else
                           {
                              expectedVersions = new string[] { extraInfo.Ver_V, extraInfo.Ver_R, extraInfo.Ver_B, extraInfo.Dir };
                           }
                           // Compares the device's extra version parts, plus the id when checkID
                           // is set, with the package's values. A BTException from this query is
                           // handled just below.
                           Ethernet.EthernetProtocolUtility.QueryDevice(communicationManager, ops, Ethernet.EthernetProtocolUtility.DeviceCheckType.extraVersion, expectedVersions, args, 3, out deviceInfo);
                           if (deviceInfo != null && deviceInfo is CommonProtocolUtility.CheckResult)
                           {
                              skipDownload = (CommonProtocolUtility.CheckResult)deviceInfo == CommonProtocolUtility.CheckResult.noDownloadRequired;
                           }
                        }
                        catch (BTException)
                        {
                           // a corrupted extra is skipped
                           if (corruptedDirs.Contains(extraInfo.Dir))
                           {
                              // If the failing directory is one the device already lists as
                              // corrupted, the file is skipped and the loop moves on without a
                              // transfer.
                              continue;
                           }
                           throw;
                        }
                        if (!skipDownload)
                        {
                           List<string> filesToTransfer = new List<string>();
                           filesToTransfer.Add(fileName);
                           Ethernet.EthernetProtocolUtility.DoFileTransfer(ops, string.Empty, filesToTransfer, _deviceInfoEth);
                        }
                        else
                        {
                           Log("[ProtocolHelper][DownloadExtra] *** download file {0} SKIPPED ***", fileInfo.Name);
                        }
                        break;
                  }
               }
            }

            // The restart uses the connection from the last file processed.
            if (restartApps)
            {
               switch (_currentProtocol)
               {
                  case Protocol.Serial:
                  case Protocol.USB:
                     USBSerialProtocolUtility.RestartApp(ops, communicationManager);
                     break;
                  case Protocol.Ethernet:
                     Ethernet.EthernetProtocolUtility.RestartApp(ops, communicationManager);
                     break;
               }
            }

            EndOperation(ProtocolOperation.downloadExtra, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.downloadExtra, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.downloadExtra, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.downloadExtra, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Fetches one extra package from the device. Layouts: Ethernet {ip, password, dir, version,
      /// noCheckMode, asynch?}; serial uses two ports in place of ip and password, and USB uses the
      /// MAC.
      /// </summary>
      public bool BeginUploadExtra(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Ethernet: if (protocolArgs.Length < 5) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 5) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 4) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            EndOperation(ProtocolOperation.uploadExtra, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         string extraDir = string.Empty;
         string extraVersion = string.Empty;
         try
         {
            ThreadStart doUploadExtra = null;
            int index = -1;

            _transferType = CommonProtocolUtility.TransferType.uploadExtra;
            _currentProtocol = communicationProtocol;
            int noCheckMode = 0;
            bool asynch = true;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  extraDir = protocolArgs[++index];
                  extraVersion = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  extraDir = protocolArgs[++index];
                  extraVersion = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  extraDir = protocolArgs[++index];
                  extraVersion = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
            }

            // The descriptor carries only the given directory and version; UploadExtra loops over
            // the list.
            List<ExtraXmlInfo> extraDescriptorList = new List<ExtraXmlInfo>();
            ExtraXmlInfo extraDescriptor = new ExtraXmlInfo();
            extraDescriptor.Dir = extraDir;
            extraDescriptor.Ver = extraVersion;
            extraDescriptorList.Add(extraDescriptor);

            if (asynch)
            {
               if (doUploadExtra == null)
               {
                  doUploadExtra = delegate() { UploadExtra(extraDescriptorList, asynch); };
               }
               Thread uploadExtraThread = new Thread(doUploadExtra);
               uploadExtraThread.Start();
            }
            else
            {
               UploadExtra(extraDescriptorList, asynch);
            }
         }
         catch (System.Exception)
         {
            // Uses the overload with asynch true, so the failure raises EndUploadExtra.
            EndOperation(ProtocolOperation.uploadExtra, OpResult.Error, (int)ErrorCodes.genericError, null);
         }
         return true;
      }


      /// <summary>
      /// File info of the package UploadExtra fetched most recently: folder, stored name and the
      /// descriptor read from it.
      /// </summary>
      public BTFileInfo LastUploadedFileInfo
      {
         get { return _lastUploadedFile; }
         set { _lastUploadedFile = value; }
      }


      /// <summary>
      /// For each descriptor, it connects, checks or authenticates, and fetches the package into
      /// TmpFolder under the common extra file name. It then renames the file after its own
      /// descriptor and records it in LastUploadedFileInfo.
      /// </summary>
      private void UploadExtra(List<ExtraXmlInfo> extraDescriptorList, bool asynch)
      {
         try
         {
            Log("-------------------------------------------------------------");
            Log("[ProtocolHelper][UploadExtra] Dir: {0}", extraDescriptorList[0].Dir);
            Log("-------------------------------------------------------------");

            DeviceLoggingLauncher();

            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.zipping, "");
            object deviceInfo;
            CommunicationManager communicationManager = null;
            foreach (ExtraXmlInfo extraDescriptor in extraDescriptorList)
            {
               InitConnection(ProtocolOperation.uploadExtra, out communicationManager);
               switch (_currentProtocol)
               {
                  case Protocol.Serial:
                  case Protocol.USB:
                     CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40, (int)StatusCodes.checkDevice, "");
                     // Expected values are the device code, the requested version and the MAC; the
                     // directory is the query argument.
                     deviceInfo = CheckDeviceInfo(communicationManager, CommonProtocolUtility.TransferType.uploadExtra, new string[] { extraDescriptor.Dir }, new string[] { GenAttributes.DeviceCodeSerialUSB, extraDescriptor.Ver, _macAddress });
                     break;
                  case Protocol.Ethernet:
                     _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.uploadExtra, extraDescriptor.Dir);
                     break;
               }

               // Makes sure TmpFolder exists, without clearing it.
               CreateTmpFolder(false);
               switch (_currentProtocol)
               {
                  case Protocol.Serial:
                  case Protocol.USB:
                     USBSerialProtocolUtility.UploadFile(communicationManager, TmpFolder, true);
                     break;
                  case Protocol.Ethernet:
                     Ethernet.EthernetProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.uploadExtra, Ethernet.EthernetProtocolUtility.DeviceCheckType.extraVersion, new string[] { extraDescriptor.Ver_V, extraDescriptor.Ver_R }, new string[] { extraDescriptor.Dir }, 3, out deviceInfo);
                     List<string> filesToUpload = new List<string>();
                     filesToUpload.Add(Path.Combine(TmpFolder, CommonProtocolUtility.XtzExtraFileName));
                     Ethernet.EthernetProtocolUtility.DoFileTransfer(CommonProtocolUtility.TransferType.uploadExtra, string.Empty, filesToUpload, _deviceInfoEth);
                     break;
               }

               // rename the uploaded file after its descriptor
               try
               {
                  // The fetched file is opened with a fixed password to read its descriptor, and
                  // that descriptor decides the final name.
                  ExtraXmlInfo uploadedInfo = ExtraFileManager.GetExtraXmlInfo(TmpFolder, "EXTRA_FILE_PASSWORD", Path.Combine(TmpFolder, CommonProtocolUtility.XtzExtraFileName));
                  string uploadedFileName = ExtraFileManager.GetFileName(uploadedInfo);
                  BTUtil.SafeDeleteFile(Path.Combine(TmpFolder, uploadedFileName));
                  // An older file with the same name is deleted first, because File.Move throws
                  // when the destination exists.
                  File.Move(Path.Combine(TmpFolder, CommonProtocolUtility.XtzExtraFileName), Path.Combine(TmpFolder, uploadedFileName));
                  BTFileInfo uploadedFile = new BTFileInfo(TmpFolder, uploadedFileName, "EXTRA_FILE_PASSWORD", true);
                  uploadedFile.ExtraXmlInfo = uploadedInfo;
                  uploadedFile.Folder = TmpFolder;
                  uploadedFile.Name = uploadedFileName;
                  LastUploadedFileInfo = uploadedFile;
               }
               catch (System.Exception e)
               {
                  MyLogger.LogException("[UploadExtra]", e);
                  throw;
               }
            }

            EndOperation(ProtocolOperation.uploadExtra, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         catch (System.Exception e)
         {
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.uploadExtra, OpResult.Error, ((BTException)e).ErrorCode, null, asynch);
               }
               else
               {
                  EndOperation(ProtocolOperation.uploadExtra, OpResult.Error, (int)ErrorCodes.genericError, null, asynch);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.uploadExtra, OpResult.Aborted, 0, null, asynch);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Rewrites the recovery image from a service pack. Layouts match the firmware update up to
      /// the downgrade flag: Ethernet {ip, password, pack, pack password, noCheckMode, downgrade,
      /// asynch?}; serial uses two ports and USB the MAC.
      /// </summary>
      public bool BeginFirmwareUpdateRecovery(Protocol communicationProtocol, ref string[] protocolArgs)
      {
         if (IsRunning())
         {
            return false;
         }
         SetRunning();

         bool hasError = false;

         // entering in valid/invalid situations
         if (protocolArgs == null)
         {
            hasError = true;
         }
         else
         {
            switch (communicationProtocol)
            {
               case Protocol.Ethernet: if (protocolArgs.Length < 6) hasError = true; break;
               case Protocol.Serial: if (protocolArgs.Length < 6) hasError = true; break;
               case Protocol.USB: if (protocolArgs.Length < 5) hasError = true; break;
            }
         }

         // errors management
         if (hasError)
         {
            EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Error, (int)ErrorCodes.invalidArguments, null);
            return true;
         }

         try
         {
            ThreadStart doUpdateRecovery = null;

            _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_recovery;
            _currentProtocol = communicationProtocol;
            int noCheckMode = 0;
            bool asynch = true;
            int index = -1;
            switch (communicationProtocol)
            {
               case Protocol.Ethernet:
                  _hostIPAddress = protocolArgs[++index];
                  _pwdOpen = protocolArgs[++index];
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.Serial:
                  _startPort = Int32.Parse(protocolArgs[++index]);
                  _endPort = Int32.Parse(protocolArgs[++index]);
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
               case Protocol.USB:
                  _macAddress = protocolArgs[++index];
                  _frwFile = protocolArgs[++index];
                  _frwPwd = protocolArgs[++index];
                  if (Int32.TryParse(protocolArgs[++index], out noCheckMode))
                  {
                     CommonProtocolUtility.NoCheckMode = noCheckMode >= 1;
                     CommonProtocolUtility.NoCheckPlusMode = noCheckMode > 1;
                  }
                  CommonProtocolUtility.DowngradeAllowed = ((protocolArgs[++index].ToUpper() == "TRUE") || (protocolArgs[index] == "1"));
                  if (protocolArgs.Length > index + 1)
                  {
                     asynch = protocolArgs[++index] == "1";
                  }
                  break;
            }

            if (asynch)
            {
               if (doUpdateRecovery == null)
               {
                  // Opens the pack itself, skips the wait, and is not an internal call, so it ends
                  // its own operation.
                  doUpdateRecovery = delegate() { UpdateFrwRecovery(true, false, false); };
               }
               Thread updateRecoveryThread = new Thread(doUpdateRecovery);
               updateRecoveryThread.Start();
            }
            else
            {
               UpdateFrwRecovery(true, false, false);
            }
         }
         catch (System.Exception)
         {
            EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Error, (int)ErrorCodes.genericError, null);
         }
         return true;
      }


      /// <summary>
      /// Recovery update worker. As an internal call from UpdateFirmware or UpdateFrwLauncher it
      /// rethrows failures and ends nothing, leaving reporting to the caller. Standalone, it ends
      /// firmwareUpdateRecovery itself.
      /// </summary>
      private void UpdateFrwRecovery(bool openServicePack, bool waitCurrentOperationEnd, bool internalCall)
      {
         try
         {
            MyLogger.Log("[ProtocolHelper][UpdateFrw_Recovery]");

            if (waitCurrentOperationEnd)
            {
               WaitEndOperation();
            }

            DeviceLoggingLauncher();

            if (openServicePack)
            {
               // Encoding is needed only for USB/serial, so Ethernet opens the pack without
               // building the CRC and content tables.
               OpenServicePack(_frwFile, _frwPwd, _currentProtocol != Protocol.Ethernet);
            }
            else
            {
               MyLogger.Log("[ProtocolHelper][UpdateFrw_Recovery] skip sp open");
            }

            // START Updating
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.startFullKernelUpdate, "");
            object deviceInfo;
            CommunicationManager communicationManager = null;
            // A USB initialisation failure here reports canUpdateWithSerialUboot instead of
            // noDeviceFound.
            InitConnection(ProtocolOperation.firmwareUpdateRecovery, out communicationManager, ErrorCodes.canUpdateWithSerialUboot);
            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  _transferType = CommonProtocolUtility.TransferType.firmwareUpdate_recovery;
                  CallReportProgressSynch(OpType.ReportStatusAndPercentage, 30, (int)StatusCodes.checkDevice, "");
                  // The device must match the USB device code, the pack version and the MAC.
                  // Unless a no-check flag is set, a downgrade result needs DowngradeAllowed.
                  deviceInfo = CheckDeviceInfo(communicationManager, CommonProtocolUtility.TransferType.firmwareUpdate_recovery, new string[] { GenAttributes.DeviceCodeSerialUSB, CommonProtocolUtility.FrwVersionSP, _macAddress });
                  if (!CommonProtocolUtility.NoCheckMode && !CommonProtocolUtility.NoCheckPlusMode)
                  {
                     CommonProtocolUtility.CheckResult retCheck = (CommonProtocolUtility.CheckResult)deviceInfo;
                     if (retCheck == CommonProtocolUtility.CheckResult.eq_downgrade)
                     {
                        if (!CommonProtocolUtility.DowngradeAllowed)
                        {
                           throw new BTException((int)ErrorCodes.downgradeNotAllowed, "");
                        }
                        // Only reports that a downgrade is going ahead; the transfer follows.
                        CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.executingDowngrade, "");
                     }
                  }
                  break;
               case Protocol.Ethernet:
                  _deviceInfoEth = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.firmwareUpdate_recovery);
                  break;
            }

            switch (_currentProtocol)
            {
               case Protocol.Serial:
               case Protocol.USB:
                  USBSerialProtocolUtility.UpdateFrw_Recovery(communicationManager);
                  break;
               case Protocol.Ethernet:
                  Ethernet.EthernetProtocolUtility.UpdateFrw_Recovery(communicationManager, TmpFrwFolder, _deviceInfoEth);
                  break;
            }

            // An internal call returns normally on success and the caller continues its own flow.
            if (!internalCall)
            {
               EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Success, (int)ErrorCodes.noError, null);
            }
         }
         catch (System.Exception e)
         {
            if (internalCall)
            {
               throw;
            }
            if (!CancellationPending)
            {
               if (e is BTException)
               {
                  EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Error, ((BTException)e).ErrorCode, null);
               }
               else
               {
                  EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Error, (int)ErrorCodes.genericError, null);
               }
            }
            else
            {
               EndOperation(ProtocolOperation.firmwareUpdateRecovery, OpResult.Aborted, 0, null);
            }
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      /// <summary>
      /// Full Ethernet update: optional 30-second wait, device log check, connect and authenticate,
      /// then send the bootloader file and two kernel files from the firmware folder. It pauses
      /// five seconds, asks for a reboot and ends firmwareUpdateFullEth. There is no catch here, so
      /// failures reach the caller's handler.
      /// </summary>
      private void UpdateFrwFullEth(bool waitCurrentOperationEnd, bool asynch)
      {
         try
         {
            if (waitCurrentOperationEnd)
            {
               WaitEndOperation();
            }

            DeviceLoggingLauncher();

            // START Updating
            CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.startFullKernelUpdate, "");
            object deviceInfo;
            // Connects directly rather than through InitConnection, resetting the default port and
            // the host IP taken from the arguments.
            CommunicationManager communicationManager = _ethdrv;
            Ethernet.EthernetProtocolUtility.PwdOPEN = _pwdOpen;
            Ethernet.EthernetProtocolUtility.HostIpAddress = _hostIPAddress;
            Ethernet.EthernetProtocolUtility.HostPort = Ethernet.EthernetProtocolUtility.DEFAULT_PORT;
            Ethernet.EthernetProtocolUtility.Connect(_ethdrv);
            // The authentication result goes to the file transfer and is not stored in
            // _deviceInfoEth.
            DeviceInfo ethDeviceInfo = Ethernet.EthernetProtocolUtility.DoAuthentication(CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet);

            List<string> filesToUpload = new List<string>();
            // The same three files that the USB/serial path encodes; this path sends them
            // unencoded.
            filesToUpload.Add(Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_Uboot_0));
            filesToUpload.Add(Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_1));
            filesToUpload.Add(Path.Combine(TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2));
            Ethernet.EthernetProtocolUtility.DoFileTransfer(CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet, string.Empty, filesToUpload, ethDeviceInfo);

            // Fixed five-second pause between the transfer and the reboot request.
            Thread.Sleep(5000);
            CallReportProgressSynch(OpType.ReportStatus, 0, (int)StatusCodes.askReboot, "");
            MyLogger.Log("[UpdateFirmwareFullEth] asking reboot...");
            Ethernet.EthernetProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet, Ethernet.EthernetProtocolUtility.DeviceCheckType.askReboot, null, 5, out deviceInfo);

            // When this runs under UpdateFirmware, that method also ends firmwareUpdateFull
            // afterwards, so one update can raise both EndFirmwareUpdateFullEth and
            // EndFirmwareUpdate.
            EndOperation(ProtocolOperation.firmwareUpdateFullEth, OpResult.Success, (int)ErrorCodes.noError, null, asynch);
         }
         finally
         {
            _cancellationPending = false;
         }
      }


      public string ErrorCodeToStr(int errCode)
      {
         return ErrorCodeToStrInternal(errCode);
      }


      internal static string ErrorCodeToStrInternal(int errCode)
      {
         try
         {
            // Casting an int to an enum never throws, so a code with no matching member prints as
            // its digits: 9999 gives "9999", not undefined.
            return ((ErrorCodes)errCode).ToString();
         }
         catch (System.Exception)
         {
            return ErrorCodes.undefined.ToString();
         }
      }


      public string StatusCodeToStr(int statusCode)
      {
         return StatusCodeToStrInternal(statusCode);
      }


      internal static string StatusCodeToStrInternal(int statusCode)
      {
         try
         {
            // The same cast rule applies: an unknown status prints as its number.
            return ((StatusCodes)statusCode).ToString();
         }
         catch (System.Exception)
         {
            return StatusCodes.undefined.ToString();
         }
      }


      /// <summary>
      /// Creates the main log rather than the device log.
      /// </summary>
      internal static void CreateLogFile(string logFolder, int level)
      {
         CreateLogFile(logFolder, level, false);
      }


      /// <summary>
      /// Main log: replaces MyLogger and subscribes the OnLog relay. Remoted: creates the device
      /// log, named "kmsg" or the other fixed name according to _kernelLogging. Any creation
      /// failure is swallowed, and the previous logger stays in place.
      /// </summary>
      internal static void CreateLogFile(string logFolder, int level, bool remoted)
      {
         try
         {
            if (!remoted)
            {
               MyLogger = new calravia.common.ProtocolLogging.Logger(logFolder, "DrariVel", level);
               MyLogger.OnLog += new calravia.common.Logging.OnLogHandler(MyLogger_OnLog);
            }
            else
            {
               string logName;
               if (_kernelLogging)
               {
                  logName = "kmsg";
               }
               else
               {
                  logName = "bt_cfg_ser";
               }
               _myRemotedLogger = new calravia.common.ProtocolLogging.Logger(logFolder, logName, level);
            }
         }
         catch (System.Exception)
         {
         }
      }


      /// <summary>
      /// Forwards each main-log line to OnLog subscribers on the thread that wrote the line.
      /// </summary>
      private static void MyLogger_OnLog(int curLevel, string text)
      {
         if (OnLog != null)
         {
            OnLog(curLevel, text);
         }
      }


      /// <summary>
      /// All the helpers below write to MyLogger, except LogDevice, which writes to the device log
      /// created for streaming.
      /// </summary>
      internal static void LogException(string sourceDesc, System.Exception ex)
      {
         MyLogger.LogException(sourceDesc, ex);
      }


      internal static void Log(string data)
      {
         MyLogger.Log(data);
      }


      internal static void LogDevice(string data)
      {
         _myRemotedLogger.Log(data);
      }


      internal static void Log(string data, object arg)
      {
         MyLogger.Log(data, arg);
      }


      /// <summary>
      /// Packs both values into an array so they fill placeholders {0} and {1}.
      /// </summary>
      internal static void Log(string data, object arg1, object arg2)
      {
         MyLogger.Log(data, new object[] { arg1, arg2 });
      }


      /// <summary>
      /// params overload: callers pass any number of format values, or an array whose elements
      /// become them.
      /// </summary>
      internal static void Log(string data, params object[] args)
      {
         MyLogger.Log(data, args);
      }


      /// <summary>
      /// Level of the main log; DeviceLoggingLauncher compares it with 2 and 3.
      /// </summary>
      internal static int GetLogLevel()
      {
         return MyLogger.GetLevel();
      }


      /// <summary>
      /// Static switch, so it affects every instance and every later operation until
      /// EnableEndOperationCallbacks runs. Results still reach GetOperationResult.
      /// </summary>
      public void DisableEndOperationCallbacks()
      {
         _callBacksEnabled = false;
      }


      public void EnableEndOperationCallbacks()
      {
         _callBacksEnabled = true;
      }


      /// <summary>
      /// Empty body; calling it does nothing.
      /// </summary>
      private static void Main(string[] args)
      {
      }
   }
}
