/*
 * Drives a payment terminal through a ClientConverter that talks over an AsyncClientSocket, and
 * exposes that pair through the Baxi interface. A constructor first settles the server address,
 * port, ECR id and client id, either from BaxiClient.xml or from its arguments.
 * prepareEventHandlers then builds the socket and converter from those values and subscribes to
 * the converter's events. Most converter events are raised again on this object's own events with
 * this object as sender, while connection changes and property loading are handled here only. The
 * many settings properties read and write the converter's baxiProperties directly. Callers open a
 * session with Open, run transactions stamped with clientID, and finish with Close or Dispose.
 */
using NetsClientMessageConverter;
using NetsClientMessageConverter.API;
using NetsClientSocket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static NetsClientMessageConverter.API.ClientConverter;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Only a thin layer over clientConverter: every operation forwards to it, and state lives in
    /// its baxiProperties, not in fields of this class.
    /// </summary>
    public class BaxiCtrl : Baxi
    {
        /// <summary>
        /// Created once per instance in prepareEventHandlers from serverIpAddress and serverPort;
        /// Open and Close switch its AutoReconnect, and Dispose disconnects it.
        /// </summary>
        private AsyncClientSocket clientSocket;
        /// <summary>
        /// Built over clientSocket and the ECR id, it does the protocol work and owns the
        /// baxiProperties that almost every property below forwards to.
        /// </summary>
        private ClientConverter clientConverter;

        /// <summary>
        /// Backing delegates for the public events below; each is null until a subscriber is added,
        /// and the clientConverter_ handlers check for that before invoking.
        /// </summary>
        DisplayTextEventHandler mDisplayTextEventHandler;
        TerminalReadyEventHandler mTerminalReadyEventHandler;
        PrintTextEventHandler mPrintTextEventHandler;
        LocalModeEventHandler mLocalModeEventHandler;
        LastFinancialResultEventHandler mLastFinancialResultEventHandler;
        BaxiErrorEventHandler mBaxiErrorEventHandler;
        TLDReceivedHandler mTLDReceivedHandler;
        StdRspReceivedHandler mStdRspReceivedHandler;
        JsonReceivedHandler mJsonReceivedHandler;
        BarcodeReaderEventHandler mBarcodeReaderEventHandler;
        ActivateBTCompanionEventHandler mActivateBTCompanionEventHandler;

        /// <summary>
        /// Passed as the client id argument to Open, Close and every transaction call; it defaults
        /// to "Terminal1" and is overwritten from BaxiClient.xml or the constructor argument.
        /// </summary>
        public string clientID {
            get; set;
        } = "Terminal1";
        /// <summary>
        /// Read-only and available only after construction, because clientConverter is created by
        /// the constructor.
        /// </summary>
        public string Version { get { return clientConverter.baxiProperties.Version; } }

        /// <summary>
        /// This property and those that follow read and write clientConverter.baxiProperties with
        /// no checks or caching of their own, so a set here is seen at once by the converter and by
        /// the property dump in clientConverter_OnLoadBaxiProperties.
        /// </summary>
        public int TerminalReady {
            get {
                return clientConverter.baxiProperties.TerminalReady;
            }
            set
            {
                clientConverter.baxiProperties.TerminalReady = value;
            }
        }

        public string LogFilePrefix
        {
            get
            {
                return clientConverter.baxiProperties.LogFilePrefix;
            }
            set
            {
                clientConverter.baxiProperties.LogFilePrefix = value;
            }
        }

        public string LogFilePath {
            get
            {
                return clientConverter.baxiProperties.LogFilePath;
            }
            set
            {
                clientConverter.baxiProperties.LogFilePath = value;
            }
        }

        public string HostIpAddress
        {
            get
            {
                return clientConverter.baxiProperties.HostIpAddress;
            }
            set
            {
                clientConverter.baxiProperties.HostIpAddress = value;
            }
        }

        public int HostPort
        {
            get
            {
                return clientConverter.baxiProperties.HostPort;
            }
            set
            {
                clientConverter.baxiProperties.HostPort = value;
            }
        }

        public string VendorInfoExtended
        {
            get
            {
                return clientConverter.baxiProperties.VendorInfoExtended;
            }
            set
            {
                clientConverter.baxiProperties.VendorInfoExtended = value;
            }
        }

        public int BaudRate
        {
            get
            {
                return clientConverter.baxiProperties.BaudRate;
            }
            set
            {
                clientConverter.baxiProperties.BaudRate = value;
            }
        }

        public int TraceLevel
        {
            get
            {
                return clientConverter.baxiProperties.TraceLevel;
            }
            set
            {
                clientConverter.baxiProperties.TraceLevel = value;
            }
        }

        public int ComPort
        {
            get
            {
                return clientConverter.baxiProperties.ComPort;
            }
            set
            {
                clientConverter.baxiProperties.ComPort = value;
            }
        }

        public int IndicateEotTransaction
        {
            get
            {
                return clientConverter.baxiProperties.IndicateEotTransaction;
            }
            set
            {
                clientConverter.baxiProperties.IndicateEotTransaction = value;
            }
        }

        public int CutterSupport
        {
            get
            {
                return clientConverter.baxiProperties.CutterSupport;
            }
            set
            {
                clientConverter.baxiProperties.CutterSupport = value;
            }
        }

        public int PrinterWidth
        {
            get
            {
                return clientConverter.baxiProperties.PrinterWidth;
            }
            set
            {
                clientConverter.baxiProperties.PrinterWidth = value;
            }
        }

        public int DisplayWidth
        {
            get
            {
                return clientConverter.baxiProperties.DisplayWidth;
            }
            set
            {
                clientConverter.baxiProperties.DisplayWidth = value;
            }
        }

        public int PowerCycleCheck
        {
            get
            {
                return clientConverter.baxiProperties.PowerCycleCheck;
            }
            set
            {
                clientConverter.baxiProperties.PowerCycleCheck = value;
            }
        }

        public int TidSupervision
        {
            get
            {
                return clientConverter.baxiProperties.TidSupervision;
            }
            set
            {
                clientConverter.baxiProperties.TidSupervision = value;
            }
        }

        public int AutoGetCustomerInfo
        {
            get
            {
                return clientConverter.baxiProperties.AutoGetCustomerInfo;
            }
            set
            {
                clientConverter.baxiProperties.AutoGetCustomerInfo = value;
            }
        }

        public int UseDisplayTextID
        {
            get
            {
                return clientConverter.baxiProperties.UseDisplayTextID;
            }
            set
            {
                clientConverter.baxiProperties.UseDisplayTextID = value;
            }
        }

        public int UseExtendedLocalMode
        {
            get
            {
                return clientConverter.baxiProperties.UseExtendedLocalMode;
            }
            set
            {
                clientConverter.baxiProperties.UseExtendedLocalMode = value;
            }
        }

        public int UseSplitDisplayText
        {
            get
            {
                return clientConverter.baxiProperties.UseSplitDisplayText;
            }
            set
            {
                clientConverter.baxiProperties.UseSplitDisplayText = value;
            }
        }

        /// <summary>
        /// This and the next few properties have getters only: the values are set on the
        /// converter's side and are read here as they stand.
        /// </summary>
        public byte[] TerminalDeviceData_TLD
        {
            get
            {
                return clientConverter.baxiProperties.TerminalDeviceData_TLD;
            }
        }

        public string TermType
        {
            get
            {
                return clientConverter.baxiProperties.TermType;
            }
        }

        public int MethodRejectCode
        {
            get
            {
                return clientConverter.baxiProperties.MethodRejectCode;
            }
        }

        public string MethodRejectInfo
        {
            get
            {
                return clientConverter.baxiProperties.MethodRejectInfo;
            }
        }

        public string TerminalID
        {
            get
            {
                return clientConverter.baxiProperties.TerminalID;
            }
        }

        public string TerminalSwVersion
        {
            get
            {
                return clientConverter.baxiProperties.TerminalSwVersion;
            }
        }

        public int SocketListener
        {
            get
            {
                return clientConverter.baxiProperties.SocketListener;
            }
            set
            {
                clientConverter.baxiProperties.SocketListener = value;
            }
        }

        public int SocketListenerPort
        {
            get
            {
                return clientConverter.baxiProperties.SocketListenerPort;
            }
            set
            {
                clientConverter.baxiProperties.SocketListenerPort = value;
            }
        }

        public int MsgRouterOn
        {
            get
            {
                return clientConverter.baxiProperties.MsgRouterOn;
            }
            set
            {
                clientConverter.baxiProperties.MsgRouterOn = value;
            }
        }

        public int MsgRouterPort
        {
            get
            {
                return clientConverter.baxiProperties.MsgRouterPort;
            }
            set
            {
                clientConverter.baxiProperties.MsgRouterPort = value;
            }
        }

        public int DisplayTextInLocalMode
        {
            get
            {
                return clientConverter.baxiProperties.DisplayTextInLocalMode;
            }
            set
            {
                clientConverter.baxiProperties.DisplayTextInLocalMode = value;
            }
        }

        public int AlwaysUseTotalAmountInExtendedLM
        {
            get
            {
                return clientConverter.baxiProperties.AlwaysUseTotalAmountInExtendedLM;
            }
            set
            {
                clientConverter.baxiProperties.AlwaysUseTotalAmountInExtendedLM = value;
            }
        }

        /// <summary>
        /// Not the same value as the auto-property clientID above: this one reads the converter's
        /// properties, and this class does not keep the two in step.
        /// </summary>
        public string ClientID
        {
            get
            {
                return clientConverter.baxiProperties.ClientID;
            }
        }

        public int BluetoothTunnel
        {
            get
            {
                return clientConverter.baxiProperties.BluetoothTunnel;
            }
            set
            {
                clientConverter.baxiProperties.BluetoothTunnel = value;
            }
        }

        public int PreventLoyaltyFromPurchase
        {
            get
            {
                return clientConverter.baxiProperties.PreventLoyaltyFromPurchase;
            }
            set
            {
                clientConverter.baxiProperties.PreventLoyaltyFromPurchase = value;
            }
        }

        /// <summary>
        /// The add and remove accessors update the backing delegate without a lock, using a
        /// compare-and-retry loop so concurrent subscribers do not overwrite one another.
        /// </summary>
        public event DisplayTextEventHandler OnDisplayText
        {
            add
            {
                DisplayTextEventHandler handler = mDisplayTextEventHandler;
                DisplayTextEventHandler handler2;
                do
                {
                    handler2 = handler;
                    // Delegate.Combine with a null first argument returns value itself, so the
                    // first subscriber works on an empty field.
                    DisplayTextEventHandler value2 = (DisplayTextEventHandler)Delegate.Combine(handler2, value);
                    // CompareExchange stores value2 only if the field still holds handler2 and
                    // returns what it found. If thread A read [h1] while thread B stored [h1,h2],
                    // A gets back [h1,h2], the loop repeats, and A combines onto the newer list,
                    // so neither subscription is lost.
                    handler = System.Threading.Interlocked.CompareExchange(ref mDisplayTextEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                DisplayTextEventHandler handler = mDisplayTextEventHandler;
                DisplayTextEventHandler handler2;
                do
                {
                    handler2 = handler;
                    // Delegate.Remove drops the last occurrence of value and yields null when
                    // nothing remains; removing a handler that was never added returns the list
                    // unchanged, so the exchange succeeds on the first pass.
                    DisplayTextEventHandler value2 = (DisplayTextEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mDisplayTextEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        /// <summary>
        /// Uses the same compare-and-retry add and remove loop as OnDisplayText, over its own
        /// backing field; the events after it follow the same pattern.
        /// </summary>
        public event TerminalReadyEventHandler OnTerminalReady
        {
            add
            {
                TerminalReadyEventHandler handler = mTerminalReadyEventHandler;
                TerminalReadyEventHandler handler2;
                do
                {
                    handler2 = handler;
                    TerminalReadyEventHandler value2 = (TerminalReadyEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mTerminalReadyEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                TerminalReadyEventHandler handler = mTerminalReadyEventHandler;
                TerminalReadyEventHandler handler2;
                do
                {
                    handler2 = handler;
                    TerminalReadyEventHandler value2 = (TerminalReadyEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mTerminalReadyEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        public event PrintTextEventHandler OnPrintText
        {
            add
            {
                PrintTextEventHandler handler = mPrintTextEventHandler;
                PrintTextEventHandler handler2;
                do
                {
                    handler2 = handler;
                    PrintTextEventHandler value2 = (PrintTextEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mPrintTextEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                PrintTextEventHandler handler = mPrintTextEventHandler;
                PrintTextEventHandler handler2;
                do
                {
                    handler2 = handler;
                    PrintTextEventHandler value2 = (PrintTextEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mPrintTextEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        public event LocalModeEventHandler OnLocalMode
        {
            add
            {
                LocalModeEventHandler handler = mLocalModeEventHandler;
                LocalModeEventHandler handler2;
                do
                {
                    handler2 = handler;
                    LocalModeEventHandler value2 = (LocalModeEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mLocalModeEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                LocalModeEventHandler handler = mLocalModeEventHandler;
                LocalModeEventHandler handler2;
                do
                {
                    handler2 = handler;
                    LocalModeEventHandler value2 = (LocalModeEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mLocalModeEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        public event LastFinancialResultEventHandler OnLastFinancialResult
        {
            add
            {
                LastFinancialResultEventHandler handler = mLastFinancialResultEventHandler;
                LastFinancialResultEventHandler handler2;
                do
                {
                    handler2 = handler;
                    LastFinancialResultEventHandler value2 = (LastFinancialResultEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mLastFinancialResultEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                LastFinancialResultEventHandler handler = mLastFinancialResultEventHandler;
                LastFinancialResultEventHandler handler2;
                do
                {
                    handler2 = handler;
                    LastFinancialResultEventHandler value2 = (LastFinancialResultEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mLastFinancialResultEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        /// <summary>
        /// Subscribers receive the converter's errors with this object as sender, including any
        /// raised from this class through clientConverter.RaiseError with codes 8010 and 8011.
        /// </summary>
        public event BaxiErrorEventHandler OnError
        {
            add
            {
                BaxiErrorEventHandler handler = mBaxiErrorEventHandler;
                BaxiErrorEventHandler handler2;
                do
                {
                    handler2 = handler;
                    BaxiErrorEventHandler value2 = (BaxiErrorEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mBaxiErrorEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                BaxiErrorEventHandler handler = mBaxiErrorEventHandler;
                BaxiErrorEventHandler handler2;
                do
                {
                    handler2 = handler;
                    BaxiErrorEventHandler value2 = (BaxiErrorEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mBaxiErrorEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        public event TLDReceivedHandler OnTLDReceived
        {
            add
            {
                TLDReceivedHandler handler = mTLDReceivedHandler;
                TLDReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    TLDReceivedHandler value2 = (TLDReceivedHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mTLDReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                TLDReceivedHandler handler = mTLDReceivedHandler;
                TLDReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    TLDReceivedHandler value2 = (TLDReceivedHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mTLDReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        /// <summary>
        /// Raised again from the converter's OnStdRsp through clientConverter_OnStdResponse.
        /// </summary>
        public event StdRspReceivedHandler OnStdRsp
        {
            add
            {
                StdRspReceivedHandler handler = mStdRspReceivedHandler;
                StdRspReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    StdRspReceivedHandler value2 = (StdRspReceivedHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mStdRspReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                StdRspReceivedHandler handler = mStdRspReceivedHandler;
                StdRspReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    StdRspReceivedHandler value2 = (StdRspReceivedHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mStdRspReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }
        public event JsonReceivedHandler OnJsonReceived
        {
            add
            {
                JsonReceivedHandler handler = mJsonReceivedHandler;
                JsonReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    JsonReceivedHandler value2 = (JsonReceivedHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mJsonReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                JsonReceivedHandler handler = mJsonReceivedHandler;
                JsonReceivedHandler handler2;
                do
                {
                    handler2 = handler;
                    JsonReceivedHandler value2 = (JsonReceivedHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mJsonReceivedHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }

        public event BarcodeReaderEventHandler OnBarcodeReader
        {
            add
            {
                BarcodeReaderEventHandler handler = mBarcodeReaderEventHandler;
                BarcodeReaderEventHandler handler2;
                do
                {
                    handler2 = handler;
                    BarcodeReaderEventHandler value2 = (BarcodeReaderEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mBarcodeReaderEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                BarcodeReaderEventHandler handler = mBarcodeReaderEventHandler;
                BarcodeReaderEventHandler handler2;
                do
                {
                    handler2 = handler;
                    BarcodeReaderEventHandler value2 = (BarcodeReaderEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mBarcodeReaderEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }

        /// <summary>
        /// The last event with the same compare-and-retry loop; it is raised again from the
        /// converter's OnActivateBTCompanion.
        /// </summary>
        public event ActivateBTCompanionEventHandler OnActivateBTCompanion {
            add
            {
                ActivateBTCompanionEventHandler handler = mActivateBTCompanionEventHandler;
                ActivateBTCompanionEventHandler handler2;
                do
                {
                    handler2 = handler;
                    ActivateBTCompanionEventHandler value2 = (ActivateBTCompanionEventHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mActivateBTCompanionEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                ActivateBTCompanionEventHandler handler = mActivateBTCompanionEventHandler;
                ActivateBTCompanionEventHandler handler2;
                do
                {
                    handler2 = handler;
                    ActivateBTCompanionEventHandler value2 = (ActivateBTCompanionEventHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref mActivateBTCompanionEventHandler, value2, handler2);
                }
                while (handler != handler2);
            }
        }

        /// <summary>
        /// A relative file name, so XmlDocument.Load resolves it against the process's current
        /// directory, not the assembly's folder.
        /// </summary>
        string baxiClientConfigFilename = "BaxiClient.xml";
        /// <summary>
        /// These three defaults are used as they stand unless the file or the constructor arguments
        /// replace them; the port is kept as text and parsed only in prepareEventHandlers.
        /// </summary>
        string ecrID = "ECR1";
        string serverIpAddress = "127.0.0.1";
        string serverPort = "6000";



        /// <summary>
        /// The order matters: the file must be read before prepareEventHandlers, because the socket
        /// and converter are built from the fields it fills in. If the file is missing or is not
        /// valid XML, the process exits during construction.
        /// </summary>
        public BaxiCtrl()
            {
                readBaxiClientPropertiesFromFile();
                prepareEventHandlers();
                // Marks in the log that the settings came from the configuration file and not from
                // constructor arguments.
                BaxiAgentService.Log.Logger.Msg("BaxiClient.xml ********************************************************************************");
            }

        /// <summary>
        /// Builds the controller from arguments without reading BaxiClient.xml; the settings are
        /// applied before prepareEventHandlers so the socket and converter see them.
        /// </summary>
        public BaxiCtrl(string serverIpAddress, string serverPort, string ecrID, string ecrLogpath, string clientID)
            {
                // An empty string keeps the default. A null argument is not equal to "" and
                // replaces it, so a null address or port reaches IPAddress.Parse or int.Parse in
                // prepareEventHandlers.
                if (serverIpAddress != "")
                {
                    this.serverIpAddress = serverIpAddress;
                }

                if (serverPort != "")
                {
                    this.serverPort = serverPort;
                }

                if (ecrID != "")
                {
                    this.ecrID = ecrID;
                }

                // The log name joins CLIENTNAME and the settled ECR id; for example, with no ecrID
                // argument it ends in ".ECR1".
                BaxiAgentService.Log.Logger.LogName = BaxiAgentService.Log.Logger.CLIENTNAME + "." + this.ecrID;

                // The log directory is changed only when a path is given; otherwise the logger
                // keeps whatever LogDir it already has.
                if (ecrLogpath != "")
                {
                    BaxiAgentService.Log.Logger.LogDir = ecrLogpath;
                }

                if (clientID != "")
                {
                    this.clientID = clientID;
                }

                prepareEventHandlers();
                // Marks in the log that this instance was configured from constructor arguments.
                BaxiAgentService.Log.Logger.Msg("Inject Settings ********************************************************************************");
            }

        /// <summary>
        /// Must run only after serverIpAddress, serverPort and ecrID are final: they are read once
        /// here, and later changes to those fields do not reach the socket or converter.
        /// </summary>
        private void prepareEventHandlers()
            {
                clientSocket = new AsyncClientSocket(System.Net.IPAddress.Parse(serverIpAddress), int.Parse(serverPort), true);
                // The converter is bound to this ECR id and to the socket just created; every
                // property of this class depends on it being set here.
                clientConverter = new ClientConverter(ecrID, clientSocket);
                // The connection-status handler only logs the change and raises errors for
                // unexpected states; it does not raise any public event of this class.
                clientConverter.OnConnectionStatusChanged += new ClientConverter.ConnectionStatusChanged(clientConverter_ConnectionStatusChanged);
                clientConverter.OnLocalMode += new LocalModeEventHandler(clientConverter_OnLocalMode);
                clientConverter.OnDisplayText += new DisplayTextEventHandler(clientConverter_OnDisplayText);
                clientConverter.OnPrintText += new PrintTextEventHandler(clientConverter_OnPrintText);
                clientConverter.OnStdRsp += new StdRspReceivedHandler(clientConverter_OnStdResponse);
                clientConverter.OnLastFinancialResult += new LastFinancialResultEventHandler(clientConverter_OnLastFinancialResult);
                clientConverter.OnJsonReceived += new JsonReceivedHandler(clientConverter_OnJsonReceived);
                clientConverter.OnTerminalReady += new TerminalReadyEventHandler(clientConverter_OnTerminalReady);
                clientConverter.OnTLDReceived += new TLDReceivedHandler(clientConverter_OnTldReceived);
                clientConverter.OnBarcodeReader += new BarcodeReaderEventHandler(clientConverter_OnBarCodeReader);
                clientConverter.OnError += new BaxiErrorEventHandler(clientConverter_OnError);
                clientConverter.OnActivateBTCompanion += new ActivateBTCompanionEventHandler(clientConverter_OnActivateBTCompanion);
            // Registered with a method group rather than an explicit delegate; the handler only
            // logs the loaded properties and passes the converter's auto-delete setting to the
            // logger.
            clientConverter.OnLoadBaxiProperties += clientConverter_OnLoadBaxiProperties;
        }

        /// <summary>
        /// Fills serverIpAddress, serverPort, ecrID, clientID and the log directory from
        /// BaxiClient.xml; only a missing file and an XML parse failure are caught, and each logs a
        /// warning and ends the process with exit code 1.
        /// </summary>
        private void readBaxiClientPropertiesFromFile()
        {
            // Sets a log name from the default ECR id first, so a warning about a missing or
            // unreadable file is still logged under a name.
            BaxiAgentService.Log.Logger.LogName = BaxiAgentService.Log.Logger.CLIENTNAME + "." + this.ecrID;
            XmlDocument xmlConfig = new XmlDocument();
            try
            {
                xmlConfig.Load(baxiClientConfigFilename);
                // Each value is read from a fixed path under the baxiClient root:
                // server/ipAddress, server/port, ecr/id, ecr/logpath and client/id.
                XmlNode nSrvIp = xmlConfig.SelectSingleNode("/baxiClient/server/ipAddress");
                XmlNode nSrvPort = xmlConfig.SelectSingleNode("/baxiClient/server/port");
                XmlNode nEcrId = xmlConfig.SelectSingleNode("/baxiClient/ecr/id");
                XmlNode nEcrLogpath = xmlConfig.SelectSingleNode("/baxiClient/ecr/logpath");
                XmlNode nClientId = xmlConfig.SelectSingleNode("/baxiClient/client/id");
                serverIpAddress = nSrvIp.InnerText;
                serverPort = nSrvPort.InnerText;
                ecrID = nEcrId.InnerText;
                clientID = nClientId.InnerText;
                BaxiAgentService.Log.Logger.LogDir = nEcrLogpath.InnerText;
                // Set again because ecrID has just been replaced with the value from the file.
                BaxiAgentService.Log.Logger.LogName = BaxiAgentService.Log.Logger.CLIENTNAME + "." + ecrID;
            }
            catch (System.IO.FileNotFoundException e)
            {
                BaxiAgentService.Log.Logger.Warn(e.Message);
                // Exiting the whole process here means the constructor never returns when the file
                // cannot be read.
                System.Environment.Exit(1);
            }
            catch (XmlException e)
            {
                BaxiAgentService.Log.Logger.Warn(e.Message + "\nFailed to read " + baxiClientConfigFilename);
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Maps the six 7-bit characters [ \ ] { | } to Æ Ø Å æ ø å one for one; for example
        /// "bl}b{r" becomes "blåbær". Any other character is left as it is.
        /// </summary>
        private string ConvertFromISOR646(string text)
        {
            text = text.Replace('[', 'Æ').Replace('\\', 'Ø').Replace(']', 'Å').Replace('{', 'æ').Replace('|', 'ø').Replace('}', 'å');
            return text;
        }

        /// <summary>
        /// Logs every status change to the log and the console; Connecting, Connected and
        /// Disconnected need nothing more.
        /// </summary>
        private void clientConverter_ConnectionStatusChanged(AsyncClientSocket sender, AsyncClientSocket.ConnectionStatus status)
        {
            BaxiAgentService.Log.Logger.Msg("Connection: " + status.ToString() + Environment.NewLine);
            Console.WriteLine("Connection: " + status.ToString() + Environment.NewLine);
            switch (status)
            {
                case AsyncClientSocket.ConnectionStatus.Connecting:
                    break;
                case AsyncClientSocket.ConnectionStatus.Connected:
                    break;
                case AsyncClientSocket.ConnectionStatus.Disconnected:
                    break;
                default:
                    // Any other status is passed to clientConverter.RaiseError with code 8010 and
                    // the status name as text.
                    clientConverter.RaiseError(8010, status.ToString());
                    break;
            }
        }

        /// <summary>
        /// The args parameter is not read: each value is taken through this class's own properties,
        /// which read the same clientConverter.baxiProperties.
        /// </summary>
        private void clientConverter_OnLoadBaxiProperties(object sender, ClientMessageConverter.API.BaxiProperties args)
        {
            BaxiAgentService.Log.Logger.Msg(
                "\nBaxiProperty.Version                = " + this.Version +
                "\nBaxiProperty.TerminalReady          = " + this.TerminalReady +
                "\nBaxiProperty.LogFilePrefix          = " + this.LogFilePrefix +
                "\nBaxiProperty.LogFilePath            = " + this.LogFilePath +
                "\nBaxiProperty.HostIpAddress          = " + this.HostIpAddress +
                "\nBaxiProperty.HostPort               = " + this.HostPort +
                "\nBaxiProperty.VendorInfoExtended     = " + this.VendorInfoExtended +
                "\nBaxiProperty.BaudRate               = " + this.BaudRate +
                "\nBaxiProperty.TraceLevel             = " + this.TraceLevel +
                "\nBaxiProperty.ComPort                = " + this.ComPort +
                "\nBaxiProperty.IndicateEotTransaction = " + this.IndicateEotTransaction +
                "\nBaxiProperty.CutterSupport          = " + this.CutterSupport +
                "\nBaxiProperty.PrinterWidth           = " + this.PrinterWidth +
                "\nBaxiProperty.DisplayWith            = " + this.DisplayWidth +
                "\nBaxiProperty.PowerCycleCheck        = " + this.PowerCycleCheck +
                "\nBaxiProperty.TidSupervision         = " + this.TidSupervision +
                "\nBaxiProperty.AutoGetCustomerInfo    = " + this.AutoGetCustomerInfo +
                "\nBaxiProperty.UseDisplayTextID       = " + this.UseDisplayTextID +
                "\nBaxiProperty.UseExtendedLocalMode   = " + this.UseExtendedLocalMode +
                "\nBaxiProperty.UseSplitDisplayText    = " + this.UseSplitDisplayText +
                "\nBaxiProperty.TerminalDeviceData_TLD = " + BaxiAgentService.Miscellaneous.Misc.BytesToString(this.TerminalDeviceData_TLD) +
                "\nBaxiProperty.TermType               = " + this.TermType +
                "\nBaxiProperty.MethodRejectCode       = " + this.MethodRejectCode +
                "\nBaxiProperty.MethodRejectInfo       = " + this.MethodRejectInfo +
                "\nBaxiProperty.TerminalID             = " + this.TerminalID +
                "\nBaxiProperty.TerminalSwVersion      = " + this.TerminalSwVersion +
                "\nBaxiProperty.SocketListener         = " + this.SocketListener +
                "\nBaxiProperty.SocketListenerPort     = " + this.SocketListenerPort);

            // Old log files are pruned here, each time the converter loads its properties, using
            // the LogAutoDeleteDays value from those properties.
            BaxiAgentService.Log.Logger.deleteObsoleteLogs(clientConverter.baxiProperties.LogAutoDeleteDays);
        }

        /// <summary>
        /// This and the handlers that follow raise the matching public event again with this object
        /// as sender, so subscribers see the BaxiCtrl and not the converter; with no subscriber the
        /// event is dropped.
        /// </summary>
        private void clientConverter_OnLocalMode(object sender, LocalModeEventArgs args)
        {
            if (mLocalModeEventHandler != null)
                mLocalModeEventHandler(this, args);
        }

        private void clientConverter_OnDisplayText(object sender, DisplayTextEventArgs args)
        {
            if (mDisplayTextEventHandler != null)
                mDisplayTextEventHandler(this, args);
        }

        private void clientConverter_OnPrintText(object sender, PrintTextEventArgs args)
        {
            if (mPrintTextEventHandler != null)
                mPrintTextEventHandler(this, args);
        }

        /// <summary>
        /// Forwards to OnStdRsp; the handler name differs from the event name but the pattern is
        /// the same.
        /// </summary>
        private void clientConverter_OnStdResponse(object sender, StdRspReceivedArgs args)
        {
            if (mStdRspReceivedHandler != null)
                mStdRspReceivedHandler(this, args);
        }

        private void clientConverter_OnLastFinancialResult(object sender, LastFinancialResultEventArgs args)
        {
            if (mLastFinancialResultEventHandler != null)
                mLastFinancialResultEventHandler(this, args);
        }

        private void clientConverter_OnJsonReceived(object sender, JsonReceivedArgs args)
        {
            if (mJsonReceivedHandler != null)
                mJsonReceivedHandler(this, args);
        }

        private void clientConverter_OnTerminalReady(object sender, TerminalReadyEventArgs args)
        {
            if (mTerminalReadyEventHandler != null)
                mTerminalReadyEventHandler(this, args);
        }

        private void clientConverter_OnTldReceived(object sender, TLDReceivedArgs args)
        {
            if (mTLDReceivedHandler != null)
                mTLDReceivedHandler(this, args);
        }

        private void clientConverter_OnBarCodeReader(object sender, BarcodeReaderEventArgs args)
        {
            if (mBarcodeReaderEventHandler != null)
                mBarcodeReaderEventHandler(this, args);
        }

        /// <summary>
        /// Errors from the converter, including those passed to RaiseError by this class, reach
        /// OnError subscribers through here.
        /// </summary>
        private void clientConverter_OnError(object sender, BaxiErrorEventArgs args)
        {
            if (mBaxiErrorEventHandler != null)
                mBaxiErrorEventHandler(this, args);
        }

        private void clientConverter_OnActivateBTCompanion(object sender, ActivateBTCompanionEventArgs args)
        {
            if (mActivateBTCompanionEventHandler != null)
                mActivateBTCompanionEventHandler(this, args);
        }

        /// <summary>
        /// Returns the converter's Open result when the socket is connected; otherwise it reports
        /// error 8011 with the connection state and returns 0.
        /// </summary>
        public int Open()
        {
            BaxiAgentService.Log.Logger.Msg("");
            // Auto-reconnect is switched on before any connect attempt, and Close switches it off
            // again.
            clientSocket.AutoReconnect = true;

            // on reconnect from ECR POS
                if (clientSocket.ConnectionState != AsyncClientSocket.ConnectionStatus.Connected)
                {
                    clientConverter.Connect();
                    // A fixed two-second wait for the connect to finish; if the socket is still
                    // not Connected after it, the check below takes the error branch.
                    System.Threading.Thread.Sleep(2000);
                }

            // continue transaction or reactivate
                if (clientSocket.ConnectionState == AsyncClientSocket.ConnectionStatus.Connected)
                {
                    // Forwards the converter's return code unchanged, using this instance's
                    // clientID.
                    return clientConverter.Open(clientID, false);
                }
                else
                {
                    // The state name, such as Connecting or Disconnected, goes into the error text
                    // so the OnError subscriber can tell why Open failed.
                    clientConverter.RaiseError(8011, clientSocket.ConnectionState.ToString());
                    return 0;
                }
        }

            /// <summary>
            /// The session is closed first and auto-reconnect switched off afterwards; the socket
            /// itself stays connected until Dispose.
            /// </summary>
            public int Close()
        {
            int result = clientConverter.Close(clientID);
            clientSocket.AutoReconnect = false;
            return result;
        }

            /// <summary>
            /// Answers from the converter's state; the socket's connection state is not checked
            /// here.
            /// </summary>
            public bool IsOpen()
        {
            return clientConverter.IsOpen();
        }

            /// <summary>
            /// This and the following transaction and administration calls pass the request to the
            /// converter together with clientID and return its result code unchanged; results
            /// arrive later through the events above.
            /// </summary>
            public int TransferAmount(TransferAmountArgs args)
            {
                return clientConverter.TransferAmount(args, clientID);
            }

            public int Administration(AdministrationArgs args)
            {
                return clientConverter.Administration(args, clientID);
            }

            public int SendTLD(SendTldArgs args)
            {
                // Sending TLD data goes through the converter's HandleSendTld, as SendJson,
                // TransferCardData and the BiB calls below go through their own Handle methods.
                return clientConverter.HandleSendTld(args, clientID);
            }

            public int SendJson(SendJsonArgs args)
            {
                return clientConverter.HandleSendJson(args, clientID);
            }

            public int TransferCardData(TransferCardDataArgs args)
            {
                return clientConverter.HandleTransferCardData(args, clientID);
            }

            public int BiBAdministration(BiBAdministrationArgs args)
            {
                return clientConverter.HandleBibAdministration(args, clientID);
            }

            public int BiBTransaction(BiBTransactionArgs args)
            {
                return clientConverter.HandleBibTransaction(args, clientID);
            }

            /// <summary>
            /// A pure lookup forwarded to the converter: it works on the given buffer and does not
            /// use the connection.
            /// </summary>
            public bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            return clientConverter.GetTLDTag(wantedTldTag, tldBuffer, out wantedTldTagValue);
        }

            /// <summary>
            /// Returns an empty string without any lookup.
            /// </summary>
            public string GetFirstPairedCompanionAddress()
            {
                return "";
            }

            /// <summary>
            /// Returns true without using address or contacting the terminal.
            /// </summary>
            public bool ActivateCompanion(string address)
            {
                return true;
            }

            /// <summary>
            /// Closes the session, which also switches auto-reconnect off, before disconnecting the
            /// socket so it does not reconnect after being dropped.
            /// </summary>
            public void Dispose()
            {
                Close();
                clientSocket.Disconnect();
            }
    }
}
