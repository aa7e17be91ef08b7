// What a POS does with AgnesHost. Usage: dotnet run -- AMOUNT ORDERNUMBER (stand-ins running, see README)
using System;
using System.Text;
using System.Threading;
using eu.nets.AgnesHost;
using eu.nets.BlueAccess;

// Runs one payment through AgnesHost in order. It loads settings, starts init and waits for
// InitSuccess, then readies BlueAccess and sends the amount and order number. After the phone's
// data arrives, it pays with that data as the cryptogram. A single AutoResetEvent serves every
// step, so whichever handler fires next releases the current ten-second wait.
var host = new AgnesHost();
var done = new AutoResetEvent(false);
string phoneData = null;
host.InitAgnes("Agnes.ini");
host.InitSuccess += (s, e) => {
	var info = new MerchantInformation();
	Console.WriteLine("InitSuccess, merchant parsed: " + info.Parse(e.json_reply));
	Console.WriteLine("  " + info.Name + " / " + info.Chain + " / " + info.ParentCompany + " / GLN " + info.Gln);
	done.Set();
};
host.InitFailure += (s, e) => { Console.WriteLine("InitFailure: " + (int)e.HttpStatus); done.Set(); };
host.PaymentSuccess += (s, e) => { Console.WriteLine("PaymentSuccess: " + e.json_reply); done.Set(); };
host.PaymentFailure += (s, e) => { Console.WriteLine("PaymentFailure: " + (int)e.HttpStatus); done.Set(); };
host.BlueEventHandler += (s, e) => {
	string data = e.blueEvent.data == null ? "" : Encoding.UTF8.GetString(e.blueEvent.data);
	Console.WriteLine("BlueEvent " + e.blueEvent.eventType + " " + e.blueEvent.errorstring + data);
	if (e.blueEvent.eventType == BlueEvent.EventType.EV_DATA) {
		phoneData = data;
		done.Set();
	}
};

// IsInitialized is also checked because InitFailure releases the wait as well. A released wait
// alone does not mean success.
if (!host.InitBA() || !done.WaitOne(10000) || !host.IsInitialized()) {
	Console.WriteLine("AgnesHost not initialized");
	return 1;
}
host.blueaccess.SetState(BlueAccessLibrary.State.STATE_READY);
host.blueaccess.SendData(Encoding.UTF8.GetBytes("{\"Amount\":\"" + args[0] + "\",\"OrderNumber\":\"" + args[1] + "\"}"));
// The result of the wait is ignored. If no EV_DATA event arrives, phoneData stays null and goes
// out as cryptogramData.
done.WaitOne(10000);
var request = new PaymentRequest { TransactionID = "1", Amount = args[0], CurrencyCode = "NOK", OrderNumber = args[1],
	WalletProviderId = "wallet", cryptogramKeyIndex = "1", cryptogramData = phoneData };
Console.WriteLine("InvokePaymentAsync: " + host.InvokePaymentAsync(request));
done.WaitOne(10000);
host.Close();
return 0;
