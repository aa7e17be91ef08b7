using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ClientMessageConverter.API;
using NetsClientSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetsClientMessageConverter.API
{
    /// <summary>
    /// Turns BaxiCtrl's calls into requests to the Baxi agent service, one JSON object a line:
    /// {"Method":…,"EcrID":…,"ClientID":…,"Args":{…}}, and the agent's messages {"Event":…,"Args":{…}}
    /// back into events.
    /// </summary>
    public class ClientConverter
    {
        public delegate void ConnectionStatusChanged(AsyncClientSocket sender, AsyncClientSocket.ConnectionStatus status);

        public event ConnectionStatusChanged OnConnectionStatusChanged;
        public event EventHandler<BaxiProperties> OnLoadBaxiProperties;
        public event TerminalReadyEventHandler OnTerminalReady;
        public event DisplayTextEventHandler OnDisplayText;
        public event PrintTextEventHandler OnPrintText;
        public event LocalModeEventHandler OnLocalMode;
        public event LastFinancialResultEventHandler OnLastFinancialResult;
        public event TLDReceivedHandler OnTLDReceived;
        public event JsonReceivedHandler OnJsonReceived;
        public event StdRspReceivedHandler OnStdRsp;
        public event BarcodeReaderEventHandler OnBarcodeReader;
        public event ActivateBTCompanionEventHandler OnActivateBTCompanion;
        public event BaxiErrorEventHandler OnError;

        public BaxiProperties baxiProperties { get; private set; }

        private readonly string ecrID;
        private readonly AsyncClientSocket socket;
        private bool open;

        public ClientConverter(string ecrID, AsyncClientSocket socket)
        {
            this.ecrID = ecrID;
            this.socket = socket;
            baxiProperties = new BaxiProperties();
            socket.OnStatusChanged += Socket_OnStatusChanged;
            socket.OnLineReceived += Socket_OnLineReceived;
        }

        public void Connect()
        {
            socket.Connect();
        }

        public int Open(string clientID, bool reactivate)
        {
            return Send("Open", clientID, baxiProperties);
        }

        public int Close(string clientID)
        {
            open = false;
            return Send("Close", clientID, null);
        }

        public bool IsOpen()
        {
            return open;
        }

        public int TransferAmount(TransferAmountArgs args, string clientID)
        {
            return Send("TransferAmount", clientID, args);
        }

        public int Administration(AdministrationArgs args, string clientID)
        {
            return Send("Administration", clientID, args);
        }

        public int HandleSendTld(SendTldArgs args, string clientID)
        {
            return Send("SendTLD", clientID, args);
        }

        public int HandleSendJson(SendJsonArgs args, string clientID)
        {
            return Send("SendJson", clientID, args);
        }

        public int HandleTransferCardData(TransferCardDataArgs args, string clientID)
        {
            return Send("TransferCardData", clientID, args);
        }

        public int HandleBibAdministration(BiBAdministrationArgs args, string clientID)
        {
            return Send("BiBAdministration", clientID, args);
        }

        public int HandleBibTransaction(BiBTransactionArgs args, string clientID)
        {
            return Send("BiBTransaction", clientID, args);
        }

        public void RaiseError(int errorCode, string errorString)
        {
            OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = errorCode, ErrorString = errorString });
        }

        /// <summary>
        /// Finds the first element with the wanted tag in a TLD buffer: elements of a 4-byte ASCII tag,
        /// a 4-digit ASCII length and the data. False where the tag is absent or the buffer is cut short.
        /// </summary>
        public bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            wantedTldTagValue = null;
            int pos = 0;
            while (pos + 8 <= tldBuffer.Length)
            {
                int length;
                if (!int.TryParse(Encoding.ASCII.GetString(tldBuffer, pos + 4, 4), NumberStyles.None, CultureInfo.InvariantCulture, out length)
                    || pos + 8 + length > tldBuffer.Length)
                    return false;
                if (tldBuffer.Skip(pos).Take(4).SequenceEqual(wantedTldTag))
                {
                    wantedTldTagValue = tldBuffer.Skip(pos + 8).Take(length).ToArray();
                    return true;
                }
                pos += 8 + length;
            }
            return false;
        }

        private int Send(string method, string clientID, object args)
        {
            string request = JsonConvert.SerializeObject(new { Method = method, EcrID = ecrID, ClientID = clientID, Args = args });
            if (socket.Send(request))
            {
                baxiProperties.MethodRejectCode = 0;
                baxiProperties.MethodRejectInfo = "";
                return 1;
            }
            baxiProperties.MethodRejectCode = 1;
            baxiProperties.MethodRejectInfo = method + " not sent, connection " + socket.ConnectionState;
            return 0;
        }

        private void Socket_OnStatusChanged(AsyncClientSocket sender, AsyncClientSocket.ConnectionStatus status)
        {
            if (status != AsyncClientSocket.ConnectionStatus.Connected)
                open = false;
            OnConnectionStatusChanged?.Invoke(sender, status);
        }

        private void Socket_OnLineReceived(AsyncClientSocket sender, string line)
        {
            JObject message = JObject.Parse(line);
            JObject args = (JObject)message["Args"] ?? new JObject();
            switch ((string)message["Event"])
            {
                case "LoadBaxiProperties":
                    JsonConvert.PopulateObject(args.ToString(), baxiProperties);
                    open = true;
                    OnLoadBaxiProperties?.Invoke(this, baxiProperties);
                    break;
                case "TerminalReady":
                    OnTerminalReady?.Invoke(this, args.ToObject<TerminalReadyEventArgs>());
                    break;
                case "DisplayText":
                    OnDisplayText?.Invoke(this, args.ToObject<DisplayTextEventArgs>());
                    break;
                case "PrintText":
                    OnPrintText?.Invoke(this, args.ToObject<PrintTextEventArgs>());
                    break;
                case "LocalMode":
                    OnLocalMode?.Invoke(this, args.ToObject<LocalModeEventArgs>());
                    break;
                case "LastFinancialResult":
                    OnLastFinancialResult?.Invoke(this, args.ToObject<LastFinancialResultEventArgs>());
                    break;
                case "TLDReceived":
                    OnTLDReceived?.Invoke(this, args.ToObject<TLDReceivedArgs>());
                    break;
                case "JsonReceived":
                    OnJsonReceived?.Invoke(this, args.ToObject<JsonReceivedArgs>());
                    break;
                case "StdRsp":
                    OnStdRsp?.Invoke(this, args.ToObject<StdRspReceivedArgs>());
                    break;
                case "BarcodeReader":
                    OnBarcodeReader?.Invoke(this, args.ToObject<BarcodeReaderEventArgs>());
                    break;
                case "ActivateBTCompanion":
                    OnActivateBTCompanion?.Invoke(this, args.ToObject<ActivateBTCompanionEventArgs>());
                    break;
                case "Error":
                    OnError?.Invoke(this, args.ToObject<BaxiErrorEventArgs>());
                    break;
            }
        }
    }
}
