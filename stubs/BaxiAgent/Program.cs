// Stand-in for the Baxi agent service and the payment terminal it holds, for nets-integration-dll's
// client side: a TcpListener on 127.0.0.1:PORT that reads one JSON request a line,
// {"Method":…,"EcrID":…,"ClientID":…,"Args":{…}}, and answers with messages {"Event":…,"Args":{…}}
// computed from the request, as a simulated terminal. Lines typed on its console send events to
// every client: "barcode TEXT" (BarcodeReader) and "companion ADDRESS" (ActivateBTCompanion).
// Usage: dotnet run -- [PORT]   (default 6000)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

const string TerminalID = "80000001";
const string TerminalSwVersion = "9.1.0";
var clients = new List<StreamWriter>();
var ecrs = new Dictionary<string, Ecr>();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 6000);
listener.Start();
Console.WriteLine("Baxi agent stand-in on " + listener.LocalEndpoint);
new Thread(() =>
{
    while (true)
    {
        TcpClient client = listener.AcceptTcpClient();
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();

string command;
while ((command = Console.ReadLine()) != null)
{
    string[] words = command.Split(' ', 2);
    if (words.Length == 2 && words[0] == "barcode")
        Broadcast("BarcodeReader", new JObject { ["BarcodeText"] = words[1] });
    else if (words.Length == 2 && words[0] == "companion")
        Broadcast("ActivateBTCompanion", new JObject { ["Address"] = words[1] });
}
Thread.Sleep(Timeout.Infinite); // no console: serve until stopped

void Serve(TcpClient client)
{
    var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
    lock (clients)
        clients.Add(writer);
    bool open = false;
    try
    {
        var reader = new StreamReader(client.GetStream());
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            Console.WriteLine("request " + line);
            var request = JObject.Parse(line);
            var a = request["Args"] as JObject ?? new JObject();
            string method = (string)request["Method"];
            Ecr ecr;
            lock (ecrs)
            {
                if (!ecrs.TryGetValue((string)request["EcrID"], out ecr))
                    ecrs[(string)request["EcrID"]] = ecr = new Ecr();
            }
            if (method == "Open")
            {
                open = true;
                var properties = (JObject)a.DeepClone();
                properties["Version"] = "Baxi agent stand-in 1.0";
                properties["TermType"] = "STAND-IN";
                properties["TerminalID"] = TerminalID;
                properties["TerminalSwVersion"] = TerminalSwVersion;
                properties["ClientID"] = request["ClientID"];
                properties["TerminalDeviceData_TLD"] = Encoding.ASCII.GetBytes(Tld("1001", TerminalID) + Tld("1005", TerminalSwVersion));
                Send(writer, "LoadBaxiProperties", properties);
                Send(writer, "TerminalReady", new JObject());
                if (ecr.Last != null)
                    Send(writer, "LastFinancialResult", ecr.Last);
            }
            else if (method == "Close")
                open = false;
            else if (!open)
                Send(writer, "Error", Error(8020, method + " before Open"));
            else if (method == "TransferAmount")
            {
                int amount = (int)a["Amount1"];
                bool approved = amount > 0;
                Send(writer, "DisplayText", new JObject { ["DisplayText"] = "Amount " + amount });
                Send(writer, "PrintText", new JObject { ["PrintText"] = "Terminal " + TerminalID + "\nType " + a["Type1"]
                    + "\nAmount " + amount + "\n" + (approved ? "APPROVED" : "REJECTED") });
                lock (ecr)
                {
                    ecr.Last = new JObject { ["Result"] = approved ? 0 : 2, ["ResultData"] = approved ? "APPROVED" : "REJECTED",
                        ["TotalAmount"] = amount, ["TruncatedPan"] = approved ? "************0017" : "" };
                    if (approved)
                    {
                        ecr.Count++;
                        ecr.Total += amount;
                    }
                    Send(writer, "LocalMode", ecr.Last);
                }
            }
            else if (method == "Administration")
            {
                lock (ecr)
                {
                    Send(writer, "PrintText", new JObject { ["PrintText"] = "Terminal " + TerminalID + "\nTransactions " + ecr.Count + "\nTotal " + ecr.Total });
                    Send(writer, "LocalMode", new JObject { ["Result"] = 1, ["ResultData"] = "Administration " + a["AdmCode"], ["TotalAmount"] = ecr.Total });
                    ecr.Count = ecr.Total = 0;
                }
            }
            else if (method == "SendTLD")
            {
                byte[] tld = (byte[])a["TldField"];
                Send(writer, "TLDReceived", new JObject { ["TldType"] = Encoding.ASCII.GetString(tld, 0, Math.Min(4, tld.Length)), ["TldData"] = tld });
            }
            else if (method == "SendJson")
            {
                try
                {
                    var json = JObject.Parse((string)a["JsonData"]);
                    json["result"] = "OK";
                    Send(writer, "JsonReceived", new JObject { ["JsonString"] = json.ToString(Formatting.None) });
                }
                catch (JsonReaderException e)
                {
                    Send(writer, "Error", Error(8021, e.Message));
                }
            }
            else if (method == "TransferCardData")
                Send(writer, "StdRsp", new JObject { ["Response"] = "TransferCardData OK: track " + a["TrackType"] + ", " + ((string)a["TrackData"] ?? "").Length + " characters" });
            else if (method == "BiBAdministration")
                Send(writer, "StdRsp", new JObject { ["Response"] = "BiBAdministration OK: " + a["AdmCode"] });
            else if (method == "BiBTransaction")
                Send(writer, "StdRsp", new JObject { ["Response"] = "BiBTransaction OK: amount " + a["Amount"] + ", " + a["TransactionData"] });
            else
                Send(writer, "Error", Error(8022, "Unknown method " + method));
        }
    }
    catch (IOException)
    {
    }
    lock (clients)
        clients.Remove(writer);
}

string Tld(string tag, string data) => tag + data.Length.ToString("D4") + data;

JObject Error(int code, string text) => new JObject { ["ErrorCode"] = code, ["ErrorString"] = text };

void Send(StreamWriter writer, string name, JObject eventArgs)
{
    lock (writer)
        writer.WriteLine(new JObject { ["Event"] = name, ["Args"] = eventArgs }.ToString(Formatting.None));
}

void Broadcast(string name, JObject eventArgs)
{
    lock (clients)
    {
        foreach (var writer in clients)
            Send(writer, name, eventArgs);
    }
}

class Ecr
{
    public JObject Last;
    public int Count;
    public int Total;
}
