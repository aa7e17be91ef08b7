/*
 * Pairs each handler delegate with its own argument class. The classes without an EventArgs base
 * carry a caller's request into a call such as TransferAmount or SendJson. The EventArgs
 * subclasses carry results and notifications back out to subscribers. Two classes extend another
 * with no new members, so code that reads the base fields serves both.
 */
using System;

namespace NetsClientMessageConverter
{
    public delegate void TerminalReadyEventHandler(object sender, TerminalReadyEventArgs args);
    public delegate void DisplayTextEventHandler(object sender, DisplayTextEventArgs args);
    public delegate void PrintTextEventHandler(object sender, PrintTextEventArgs args);
    public delegate void LocalModeEventHandler(object sender, LocalModeEventArgs args);
    public delegate void LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs args);
    public delegate void BaxiErrorEventHandler(object sender, BaxiErrorEventArgs args);
    public delegate void TLDReceivedHandler(object sender, TLDReceivedArgs args);
    public delegate void StdRspReceivedHandler(object sender, StdRspReceivedArgs args);
    public delegate void JsonReceivedHandler(object sender, JsonReceivedArgs args);
    public delegate void BarcodeReaderEventHandler(object sender, BarcodeReaderEventArgs args);
    public delegate void ActivateBTCompanionEventHandler(object sender, ActivateBTCompanionEventArgs args);

    /// <summary>
    /// The example fills this with OperID "0000", Type1 from its first argument (its usage note
    /// gives 48 for a purchase) and Amount1 from its second. Both are parsed as ints.
    /// </summary>
    public class TransferAmountArgs
    {
        public string OperID { get; set; }
        public int Type1 { get; set; }
        public int Amount1 { get; set; }
    }

    public class AdministrationArgs
    {
        public string OperID { get; set; }
        public int AdmCode { get; set; }
    }

    /// <summary>
    /// The TLD field travels as raw bytes, not text.
    /// </summary>
    public class SendTldArgs { public byte[] TldField { get; set; } }
    public class SendJsonArgs { public string JsonData { get; set; } }

    public class TransferCardDataArgs
    {
        public int TrackType { get; set; }
        public string TrackData { get; set; }
    }

    /// <summary>
    /// It adds nothing, so it carries the same OperID and AdmCode as AdministrationArgs.
    /// </summary>
    public class BiBAdministrationArgs : AdministrationArgs { }

    public class BiBTransactionArgs
    {
        public int Amount { get; set; }
        public string TransactionData { get; set; }
    }

    /// <summary>
    /// It has no data of its own: the event firing is the whole message, and the example only waits
    /// for it after Open.
    /// </summary>
    public class TerminalReadyEventArgs : EventArgs { }

    public class LocalModeEventArgs : EventArgs
    {
        public int Result { get; set; }
        public string ResultData { get; set; }
        public int TotalAmount { get; set; }
        public string TruncatedPan { get; set; }
    }

    /// <summary>
    /// It inherits Result, ResultData, TotalAmount and TruncatedPan, so last-financial-result
    /// handlers read the same fields as local-mode ones.
    /// </summary>
    public class LastFinancialResultEventArgs : LocalModeEventArgs { }
    public class DisplayTextEventArgs : EventArgs { public string DisplayText { get; set; } }
    public class PrintTextEventArgs : EventArgs { public string PrintText { get; set; } }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }

    public class TLDReceivedArgs : EventArgs
    {
        public string TldType { get; set; }
        public byte[] TldData { get; set; }
    }

    /// <summary>
    /// The JSON arrives as one string, with no parsing here.
    /// </summary>
    public class JsonReceivedArgs : EventArgs { public string JsonString { get; set; } }
    public class StdRspReceivedArgs : EventArgs { public string Response { get; set; } }
    public class BarcodeReaderEventArgs : EventArgs { public string BarcodeText { get; set; } }
    public class ActivateBTCompanionEventArgs : EventArgs { public string Address { get; set; } }
}
