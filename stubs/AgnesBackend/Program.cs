// Stand-in for AgnesHost's merchant/payment backend: an HttpListener on 127.0.0.1:PORT whose
// merchants come from merchants.json beside it.
// POST /merchant {MerchantID, Token}: 200 with the merchant's information, 401 for an unknown id or a wrong token.
// POST /payment (PaymentRequest.ToJSON()): 401 likewise, 400 unless DataToSign.Amount is a positive
// whole number, else 200 with a receipt computed from the request.
// Usage: dotnet run -- [PORT]   (default 8089)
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
	var merchant = merchants.Children<JObject>().FirstOrDefault(m =>
		(string)m["id"] == (string)body.GetValue("MerchantID", StringComparison.OrdinalIgnoreCase)
		&& (string)m["token"] == (string)body["Token"]);
	JObject reply = null;
	int status = 401;
	if (merchant != null && context.Request.Url.AbsolutePath == "/merchant") {
		reply = (JObject)merchant.DeepClone();
		reply.Remove("id");
		reply.Remove("token");
		status = 200;
	} else if (merchant != null && context.Request.Url.AbsolutePath == "/payment") {
		var data = (JObject)body["DataToSign"];
		status = long.TryParse((string)data["Amount"], System.Globalization.NumberStyles.None, null, out long amount) && amount > 0 ? 200 : 400;
		reply = new JObject {
			["approved"] = status == 200,
			["amount"] = data["Amount"],
			["currency"] = data["Currency"],
			["orderNumber"] = data["OrderNumber"],
			["id"] = status == 200 ? Guid.NewGuid().ToString() : null
		};
	} else if (merchant != null) {
		status = 404;
	}
	Console.WriteLine(context.Request.Url.AbsolutePath + " " + (string)body.GetValue("MerchantID", StringComparison.OrdinalIgnoreCase) + " -> " + status);
	byte[] bytes = Encoding.UTF8.GetBytes(reply == null ? "" : reply.ToString());
	context.Response.StatusCode = status;
	context.Response.ContentType = "application/json";
	context.Response.OutputStream.Write(bytes, 0, bytes.Length);
	context.Response.Close();
}
