// Stand-in for the Baxi agent service and its terminal: answers each JSON request line with events computed
// from it. Console lines "barcode TEXT", "companion ADDRESS" go to every client. Usage: dotnet run -- [PORT]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

const string TerminalID = "80000001";
const string TerminalSwVersion = "9.1.0";
var clients = new List<StreamWriter>();
var ecrs = new ConcurrentDictionary<string, Ecr>();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 6000);
listener.Start();
Console.WriteLine("Baxi agent stand-in on " + listener.LocalEndpoint);
Task.Run(() =>
{
    while (true)
    {
        TcpClient client = listener.AcceptTcpClient();
        Task.Run(() => Serve(client));
    }
});

string command;
while ((command = Console.ReadLine()) != null)
{
    if (command.StartsWith("barcode "))
        Broadcast("BarcodeReader", new JObject { ["BarcodeText"] = command.Substring(8) });
    else if (command.StartsWith("companion "))
        Broadcast("ActivateBTCompanion", new JObject { ["Address"] = command.Substring(10) });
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
            Ecr ecr = ecrs.GetOrAdd((string)request["EcrID"], id => new Ecr());
            lock (ecr)
                open = Answer(writer, (string)request["Method"], request["Args"] as JObject ?? new JObject(), request, ecr, open);
        }
    }
    catch (IOException)
    {
    }
    lock (clients)
        clients.Remove(writer);
}

// gives whether the client is open after the request
bool Answer(StreamWriter writer, string method, JObject a, JObject request, Ecr ecr, bool open)
{
    if (method == "Open")
    {
        a["Version"] = "Baxi agent stand-in 1.0";
        a["TermType"] = "STAND-IN";
        a["TerminalID"] = TerminalID;
        a["TerminalSwVersion"] = TerminalSwVersion;
        a["ClientID"] = request["ClientID"];
        a["TerminalDeviceData_TLD"] = Encoding.ASCII.GetBytes(Tld("1001", TerminalID) + Tld("1005", TerminalSwVersion));
        Send(writer, "LoadBaxiProperties", a);
        Send(writer, "TerminalReady", new JObject());
        if (ecr.Last != null)
            Send(writer, "LastFinancialResult", ecr.Last);
        return true;
    }
    if (method == "Close")
        return false;
    if (!open)
        Send(writer, "Error", Error(8020, method + " before Open"));
    else if (method == "TransferAmount")
    {
        int amount = (int)a["Amount1"];
        string result = amount > 0 ? "APPROVED" : "REJECTED";
        Send(writer, "DisplayText", new JObject { ["DisplayText"] = "Amount " + amount });
        Send(writer, "PrintText", new JObject { ["PrintText"] = "Type " + a["Type1"] + "\nAmount " + amount + "\n" + result });
        ecr.Last = new JObject { ["Result"] = amount > 0 ? 0 : 2, ["ResultData"] = result, ["TotalAmount"] = amount,
            ["TruncatedPan"] = amount > 0 ? "************0017" : "" };
        ecr.Count += amount > 0 ? 1 : 0;
        ecr.Total += Math.Max(amount, 0);
        Send(writer, "LocalMode", ecr.Last);
    }
    else if (method == "Administration")
    {
        Send(writer, "PrintText", new JObject { ["PrintText"] = "Transactions " + ecr.Count + "\nTotal " + ecr.Total });
        Send(writer, "LocalMode", new JObject { ["Result"] = 1, ["ResultData"] = "Administration " + a["AdmCode"], ["TotalAmount"] = ecr.Total });
        ecr.Count = ecr.Total = 0;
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
    else if (method == "TransferCardData" || method == "BiBAdministration" || method == "BiBTransaction")
        Send(writer, "StdRsp", new JObject { ["Response"] = method + " OK: " + a.ToString(Formatting.None) });
    return open;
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
