/*
 * Bridges a control's method calls and the agent connection: each call becomes one JSON line on
 * the shared socket, and each received line is turned back into a call of the event whose name
 * matches. Send stores in baxiProperties whether the line went out, so callers read the reject
 * code after each call. The open flag is set only by an incoming LoadBaxiProperties event and
 * cleared by Close or by a lost connection. Open sends the current baxiProperties, and the agent's
 * answer is merged back into that same object.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using ClientMessageConverter.API;
using NetsClientSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetsClientMessageConverter.API
{
    // BaxiCtrl's calls as JSON lines {"Method","EcrID","ClientID","Args"} to the agent; its lines {"Event","Args"} as events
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
            socket.OnStatusChanged += (sender, status) =>
            {
                // Any status but Connected clears open, while Connected leaves it as it was, so a
                // fresh connection stays closed until the agent answers an Open.
                open &= status == AsyncClientSocket.ConnectionStatus.Connected;
                OnConnectionStatusChanged?.Invoke(sender, status);
            };
            socket.OnLineReceived += Socket_OnLineReceived;
        }

        public void Connect() => socket.Connect();
        /// <summary>
        /// The current properties object is serialized as the Open arguments, so values set on it
        /// before Open reach the agent.
        /// </summary>
        public int Open(string clientID, bool reactivate) => Send("Open", clientID, baxiProperties);

        public int Close(string clientID)
        {
            // Cleared before sending, so IsOpen is false even when the Close line cannot be sent.
            open = false;
            return Send("Close", clientID, null);
        }

        public bool IsOpen() => open;
        public int TransferAmount(TransferAmountArgs args, string clientID) => Send("TransferAmount", clientID, args);
        public int Administration(AdministrationArgs args, string clientID) => Send("Administration", clientID, args);
        public int HandleSendTld(SendTldArgs args, string clientID) => Send("SendTLD", clientID, args);
        public int HandleSendJson(SendJsonArgs args, string clientID) => Send("SendJson", clientID, args);
        public int HandleTransferCardData(TransferCardDataArgs args, string clientID) => Send("TransferCardData", clientID, args);
        public int HandleBibAdministration(BiBAdministrationArgs args, string clientID) => Send("BiBAdministration", clientID, args);
        public int HandleBibTransaction(BiBTransactionArgs args, string clientID) => Send("BiBTransaction", clientID, args);

        public void RaiseError(int errorCode, string errorString) => OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = errorCode, ErrorString = errorString });

        // TLD elements: a 4-byte ASCII tag, a 4-digit ASCII length, the data
        public bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            wantedTldTagValue = null;
            int pos = 0;
            // Needs 8 header bytes to go on. A length that is not four plain digits, since
            // NumberStyles.None allows no sign or spaces, or one that runs past the buffer ends
            // the search with false, even if the wanted tag comes later. Example: for 1001 0008
            // 80000001 1005 0005 9.1.0, tag 1001 is skipped (pos 0 + 8 + 8 = 16), then 1005 at 16
            // yields the 5 bytes 9.1.0.
            while (pos + 8 <= tldBuffer.Length)
            {
                if (!int.TryParse(Encoding.ASCII.GetString(tldBuffer, pos + 4, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int length)
                    || pos + 8 + length > tldBuffer.Length)
                    return false;
                // Compared byte for byte, so a wanted tag that is not exactly 4 bytes never
                // matches.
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
            // The anonymous type fixes the JSON order Method, EcrID, ClientID, Args; Close passes
            // null args, which go out as null.
            bool sent = socket.Send(JsonConvert.SerializeObject(new { Method = method, EcrID = ecrID, ClientID = clientID, Args = args }));
            // Each call overwrites these, so they describe only the latest call: 0 and empty on
            // success, else 1 with the method and socket state.
            baxiProperties.MethodRejectCode = sent ? 0 : 1;
            baxiProperties.MethodRejectInfo = sent ? "" : method + " not sent, connection " + socket.ConnectionState;
            return sent ? 1 : 0;
        }

        // the agent's event names are those of the events here without "On"
        private void Socket_OnLineReceived(string line)
        {
            JObject message = JObject.Parse(line);
            JObject args = message["Args"] as JObject ?? new JObject();
            string name = (string)message["Event"];
            // Fields missing from the agent's Args keep their earlier values, and only this event
            // sets open.
            if (name == "LoadBaxiProperties")
            {
                JsonConvert.PopulateObject(args.ToString(), baxiProperties);
                open = true;
            }
            // Looks up the private backing field of the field-like event named On plus the event
            // name; an unknown name finds no field, so nothing is invoked.
            FieldInfo eventField = typeof(ClientConverter).GetField("On" + name, BindingFlags.Instance | BindingFlags.NonPublic);
            Delegate handler = eventField?.GetValue(this) as Delegate;
            // The second parameter of the delegate's Invoke gives the type Args is converted to;
            // for EventHandler<BaxiProperties> that is BaxiProperties, and the already merged
            // object is passed instead.
            Type argsType = eventField?.FieldType.GetMethod("Invoke").GetParameters()[1].ParameterType;
            // DynamicInvoke runs every subscriber in turn, with this converter as sender.
            handler?.DynamicInvoke(this, name == "LoadBaxiProperties" ? baxiProperties : args.ToObject(argsType));
        }
    }
}
