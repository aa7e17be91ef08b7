// What a POS does with BaxiCtrl. Usage: dotnet run -- TYPE AMOUNT (agent stand-in running, see README; 48 is a purchase)
using System;
using System.Text;
using System.Threading;
using FENSAREX.BAXI;
using NetsClientMessageConverter;

// Runs a POS session against BaxiCtrl. It opens and waits for terminal ready, then reads tag 1005
// from the terminal's TLD data. Next it sends an amount, an administration code and a JSON status
// request, each followed by a wait of up to five seconds. Only the ready, local-mode, error and
// JSON handlers set the shared event, so display, print and other events just log.
var baxi = new BaxiCtrl();
var done = new AutoResetEvent(false);
baxi.OnTerminalReady += (s, e) => { Console.WriteLine("OnTerminalReady"); done.Set(); };
baxi.OnDisplayText += (s, e) => Console.WriteLine("OnDisplayText: " + e.DisplayText);
baxi.OnPrintText += (s, e) => Console.WriteLine("OnPrintText:\n" + e.PrintText);
baxi.OnLocalMode += (s, e) => { Console.WriteLine("OnLocalMode: " + e.ResultData + " " + e.TotalAmount); done.Set(); };
baxi.OnLastFinancialResult += (s, e) => Console.WriteLine("OnLastFinancialResult: " + e.ResultData + " " + e.TotalAmount);
baxi.OnError += (s, e) => { Console.WriteLine("OnError: " + e.ErrorCode + " " + e.ErrorString); done.Set(); };
baxi.OnTLDReceived += (s, e) => Console.WriteLine("OnTLDReceived: " + e.TldType);
baxi.OnJsonReceived += (s, e) => { Console.WriteLine("OnJsonReceived: " + e.JsonString); done.Set(); };
baxi.OnStdRsp += (s, e) => Console.WriteLine("OnStdRsp: " + e.Response);
baxi.OnBarcodeReader += (s, e) => Console.WriteLine("OnBarcodeReader: " + e.BarcodeText);
baxi.OnActivateBTCompanion += (s, e) => Console.WriteLine("OnActivateBTCompanion: " + e.Address);

// Open returning 0 counts as failure. The handlers are attached beforehand so the ready event
// cannot be missed.
if (baxi.Open() == 0 || !done.WaitOne(5000))
    return 1;
baxi.GetTLDTag(Encoding.ASCII.GetBytes("1005"), baxi.TerminalDeviceData_TLD, out byte[] swVersion);
// When the tag is absent and swVersion is null, this prints an empty version.
Console.WriteLine("Terminal software (TLD tag 1005): " + Encoding.ASCII.GetString(swVersion ?? new byte[0]));
baxi.TransferAmount(new TransferAmountArgs { OperID = "0000", Type1 = int.Parse(args[0]), Amount1 = int.Parse(args[1]) });
// An error or a JSON reply also sets the event, so this wait can end on something other than the
// local-mode result.
done.WaitOne(5000);
baxi.Administration(new AdministrationArgs { OperID = "0000", AdmCode = 12592 });
done.WaitOne(5000);
baxi.SendJson(new SendJsonArgs { JsonData = "{\"request\":\"status\"}" });
done.WaitOne(5000);
baxi.Close();
return 0;
