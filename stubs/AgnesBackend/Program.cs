// Stand-in for AgnesHost's merchant/payment backend, merchants from merchants.json. Usage: dotnet run -- [PORT]
// /merchant: 200 with the merchant, 401 for a wrong id or token; /payment: 401 likewise, 400 unless
// DataToSign.Amount is a positive whole number, else 200 with a receipt computed from the request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

var merchants = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "merchants.json")));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8089") + "/");
listener.Start();
Console.WriteLine("Agnes backend stand-in on " + listener.Prefixes.First());

while (true) {
	var context = listener.GetContext();
	var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
	string id = (string)body.GetValue("MerchantID", StringComparison.OrdinalIgnoreCase), path = context.Request.Url.AbsolutePath;
	var merchant = merchants.Children<JObject>().FirstOrDefault(m => (string)m["id"] == id && (string)m["token"] == (string)body["Token"]);
	JObject reply = null;
	int status = 401;
	if (merchant != null && path == "/merchant") {
		reply = (JObject)merchant.DeepClone();
		reply.Remove("id");
		reply.Remove("token");
		status = 200;
	} else if (merchant != null && path == "/payment") {
		var data = (JObject)body["DataToSign"];
		status = long.TryParse((string)data["Amount"], System.Globalization.NumberStyles.None, null, out long amount) && amount > 0 ? 200 : 400;
		reply = new JObject { ["approved"] = status == 200, ["amount"] = data["Amount"], ["currency"] = data["Currency"],
			["orderNumber"] = data["OrderNumber"], ["id"] = status == 200 ? Guid.NewGuid().ToString() : null };
	} else if (merchant != null) {
		status = 404;
	}
	Console.WriteLine(path + " " + id + " -> " + status);
	byte[] bytes = Encoding.UTF8.GetBytes(reply == null ? "" : reply.ToString());
	context.Response.StatusCode = status;
	context.Response.ContentType = "application/json";
	context.Response.OutputStream.Write(bytes, 0, bytes.Length);
	context.Response.Close();
}
