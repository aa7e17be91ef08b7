/*
 * A plain bag of auto-properties with no checks of its own. Ports, widths and switch-like ints
 * such as CutterSupport or TidSupervision keep whatever value they are given, including zero or
 * negative values.
 */
namespace ClientMessageConverter.API
{
    // sent to the agent on Open, taken back from its LoadBaxiProperties
    public class BaxiProperties
    {
        public string Version { get; set; }
        public int TerminalReady { get; set; }
        public string LogFilePrefix { get; set; }
        public string LogFilePath { get; set; }
        /// <summary>
        /// The default of 30 applies only when the caller never sets this property. Every other int
        /// starts at 0, and the class cannot tell that from an explicit 0.
        /// </summary>
        public int LogAutoDeleteDays { get; set; } = 30;
        public string HostIpAddress { get; set; }
        public int HostPort { get; set; }
        public string VendorInfoExtended { get; set; }
        public int BaudRate { get; set; }
        public int TraceLevel { get; set; }
        public int ComPort { get; set; }
        public int IndicateEotTransaction { get; set; }
        public int CutterSupport { get; set; }
        public int PrinterWidth { get; set; }
        public int DisplayWidth { get; set; }
        public int PowerCycleCheck { get; set; }
        public int TidSupervision { get; set; }
        public int AutoGetCustomerInfo { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseSplitDisplayText { get; set; }
        /// <summary>
        /// Raw bytes are kept as given. Misc.BytesToString can render such a buffer as ASCII, or as
        /// "" when it is null.
        /// </summary>
        public byte[] TerminalDeviceData_TLD { get; set; }
        public string TermType { get; set; }
        public int MethodRejectCode { get; set; }
        public string MethodRejectInfo { get; set; }
        public string TerminalID { get; set; }
        public string TerminalSwVersion { get; set; }
        public int SocketListener { get; set; }
        public int SocketListenerPort { get; set; }
        public int MsgRouterOn { get; set; }
        public int MsgRouterPort { get; set; }
        public int DisplayTextInLocalMode { get; set; }
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public string ClientID { get; set; }
        public int BluetoothTunnel { get; set; }
        public int PreventLoyaltyFromPurchase { get; set; }
    }
}
