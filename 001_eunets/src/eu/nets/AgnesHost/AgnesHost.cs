/*
 * Runs a payment flow that pairs a serial-port device link with two JSON HTTP POSTs. The
 * constructor reads logging and timer settings from Agnes.ini in the working directory. One
 * InitAgnes overload must then store the merchant credentials, URLs and port before InitBA opens
 * the device and posts the credentials to the merchant URL. That reply raises InitSuccess or
 * InitFailure and sets InitOk, and only then will InvokePaymentAsync post a payment request, whose
 * reply raises PaymentSuccess or PaymentFailure. IsBusy lets one request run at a time, and device
 * events reach subscribers through BlueEventHandler.
 */
namespace eu.nets.AgnesHost {
	using System;
	using System.Text;
	using System.Net;
	using eu.nets.BlueAccess;
	using Newtonsoft.Json;

	public class AgnesHost {
		/// <summary>
		/// These defaults stay in effect if reading Agnes.ini throws before they are assigned.
		/// TraceLevel and LogAutoDeleteDays are parsed to numbers in the constructor.
		/// </summary>
		private String LogFilePrefix = "agneslog";
		private String LogFilePath = @"C:\baxi\logfiles";
		private String TraceLevel = "2";
		private String LogAutoDeleteDays = "30";
		private AgnesHostState state;
		private IniFile iniFile;
		private string merchantUrl;
		private string paymentUrl;
		private string bleComPort;
		/// <summary>
		/// Set true only by a successful init reply in InitAsyncCompleted, and cleared by Close; it
		/// gates InvokePaymentAsync and keeps InitBA from running twice.
		/// </summary>
		private Boolean InitOk;
		/// <summary>
		/// True from the start of InitBA or InvokePaymentAsync until the matching completion
		/// handler ends. Close, InitBA and InvokePaymentAsync do nothing while it is set.
		/// </summary>
		private Boolean IsBusy;
		public String DeviceTimeout;
		public String NonResponseTimeout;
		public String HostNonResponseTimeout;
		public String AlternativePaymentTimeout;
		private StringBuilder beData = new StringBuilder();
		private Log _fileAccess;

		/// <summary>
		/// Filled by InitAgnes. They form the init POST body and are copied into every payment
		/// request.
		/// </summary>
		private String mID { get; set; }
		private String mToken { get; set; }

		public BlueAccessLibrary blueaccess { get; private set; }

		public Boolean IsInitialized() {
			return InitOk;
		}

		public event EventHandler<InitSuccessEventArgs> InitSuccess;
		public event EventHandler<InitFailureEventArgs> InitFailure;
		public event EventHandler<PaymentSuccessEventArgs> PaymentSuccess;
		public event EventHandler<PaymentFailureEventArgs> PaymentFailure;
		public event EventHandler<BlueEventArgs> BlueEventHandler;

		protected virtual void OnBlueEvent(BlueEventArgs args) {
			// Copying the delegate to a local means an unsubscribe on another thread between the
			// null check and the call cannot leave a null to invoke; the other On methods use the
			// same pattern.
			var handler = this.BlueEventHandler;
			if (handler != null) {
				handler(this, args);
			}
		}

		protected virtual void OnPaymentFailure(PaymentFailureEventArgs e) {
			var handler = this.PaymentFailure;
			if (handler != null) {
				handler(this, e);
			}
		}

		protected virtual void OnPaymentSuccess(PaymentSuccessEventArgs e) {
			var handler = this.PaymentSuccess;
			if (handler != null) {
				handler(this, e);
			}
		}

		private void SetupBAColors() {
			// Color takes r, g, b, so this is a dim blue pulse over 2000 ms; the connection colour
			// below is a dim green pulse.
			blueaccess.SetColor(new BlueAccessLibrary.Color(0, 0, 50), BlueAccessLibrary.ColorEffect.EFFECT_PULSE, 2000);
			blueaccess.SetConnectionColor(new BlueAccessLibrary.Color(0, 50, 0), BlueAccessLibrary.ColorEffect.EFFECT_PULSE, 2000);
		}

		protected virtual void OnInitSuccess(InitSuccessEventArgs e) {
			var handler = this.InitSuccess;
			if (handler != null) {
				handler(this, e);
			}
		}

		protected virtual void OnInitFailure(InitFailureEventArgs e) {
			var handler = this.InitFailure;
			if (handler != null) {
				handler(this, e);
			}
		}

		public AgnesHost() {
			try {
				InitOk = false;
				// The Log is created before the ini is read, so read errors have a logger to go
				// to.
				_fileAccess = new Log();
				try {
					// The path depends on the process working directory, not on the assembly
					// location.
					iniFile = new IniFile(System.IO.Directory.GetCurrentDirectory() + @"\Agnes.ini");
					LogFilePrefix = iniFile.Read("LogFilePrefix", "AgnesLog");
					LogFilePath = iniFile.Read("LogFilePath", "AgnesLog");
					TraceLevel = iniFile.Read("TraceLevel", "AgnesLog");
					LogAutoDeleteDays = iniFile.Read("LogAutoDeleteDays", "AgnesLog");
					DeviceTimeout = iniFile.Read("DeviceTimeout", "Timers");
					NonResponseTimeout = iniFile.Read("NonResponseTimeout", "Timers");
					HostNonResponseTimeout = iniFile.Read("HostNonResponseTimeout", "Timers");
					AlternativePaymentTimeout = iniFile.Read("AlternativePaymentTimeout", "Timers");
				} catch (Exception e) {
					_fileAccess.WriteToLog(enTraceLevel.LOG_ERR, e.ToString());
				}
				// A value that does not parse falls back: TraceLevel "abc" gives 2, while "7"
				// enables messages up to LOG_TRACE.
				_fileAccess.Initialize(int.TryParse(TraceLevel, out int traceLevel) ? traceLevel : 2, LogFilePath, LogFilePrefix, int.TryParse(LogAutoDeleteDays, out int autoDeleteDays) ? autoDeleteDays : 30);
			} catch (Exception e) {
				_fileAccess.WriteToLog(enTraceLevel.LOG_ERR, e.ToString());
			}
		}

		private void SetState(AgnesHostState newState) {
			state = newState;
		}
		/// <summary>
		/// The device library calls this for every event, and for parsed frames it does so on the
		/// serial receive thread. EV_DATA payloads are decoded as UTF-8, logged and then raised
		/// again as a new EV_DATA event. All other events pass through unchanged.
		/// </summary>
		private void InternalBlueEventHandler(BlueEvent ev) {
			_fileAccess.WriteToLog(enTraceLevel.LOG_DEBUG, "BlueAccess event recieved: " + ev.ToString() + " eventType: " + ev.eventType);
			Console.WriteLine("BlueAccess event recieved: " + ev.ToString() + " eventType: " + ev.eventType);
			System.Threading.Thread.Sleep(10);
			if (BlueEvent.EventType.EV_DATA==ev.eventType) {
				String blueEventEvDataReply = Encoding.UTF8.GetString(ev.data);
				Console.WriteLine("data: " + blueEventEvDataReply);
				_fileAccess.WriteToLog(enTraceLevel.LOG_DEBUG, "data: " + blueEventEvDataReply);
				beData.Append(blueEventEvDataReply);
				// The buffer is emptied right after the event is raised, so each raised event
				// carries only the current payload, re-encoded from the decoded text.
				OnBlueEvent(new BlueEventArgs(new BlueEvent(BlueEvent.EventType.EV_DATA, Encoding.UTF8.GetBytes(beData.ToString()))));
				beData.Remove(0, beData.Length);
			} else {
				OnBlueEvent(new BlueEventArgs(ev));
			}
		}

		/// <summary>
		/// While a request is outstanding, or before a successful init, this call does nothing and
		/// leaves the device open.
		/// </summary>
		public void Close() {
			if(!IsBusy && InitOk) {
				blueaccess.Close();
				InitOk = false;
			}

		}

		/// <summary>
		/// Handles three outcomes of the init POST. On an error it reports the HTTP status and
		/// closes the device. On a non-null result it sets InitOk and passes the raw JSON on. If
		/// the request was cancelled or the result is null, it fails with "Unknown error". IsBusy
		/// is cleared in every case, so InitBA can be called again.
		/// </summary>
		private void InitAsyncCompleted(object sender, UploadStringCompletedEventArgs args) {
			Console.WriteLine("InitAsyncCompleted: " + args.ToString());
			_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "InitAsyncCompleted: " + args.ToString());
			if (args.Error != null) {
				// HttpStatusCode.NotImplemented comes back when the error carries no HTTP
				// response, for example a connection failure.
				HttpStatusCode HttpStatusCode = GetHttpStatusCode(args.Error);
				InitFailureEventArgs eventargs = new InitFailureEventArgs();
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "InitAsyncCompleted: Init ERROR, httpsStatusCode: " + HttpStatusCode);
				Console.WriteLine("InitAsyncCompleted: Init ERROR, httpsStatusCode: " + HttpStatusCode);
				eventargs.HttpStatus = HttpStatusCode;
				if (args.Error is System.Net.WebException) {
					eventargs.exception = (System.Net.WebException)args.Error;
				}
				SetState(AgnesHostState.STATE_UNINITIALIZED);
				blueaccess.Close();
				OnInitFailure(eventargs);
			} else if (!args.Cancelled && args.Result != null) {
				InitSuccessEventArgs eventargs = new InitSuccessEventArgs();
				eventargs.json_reply = args.Result;
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "InitAsyncCompleted: Init OK");
				Console.WriteLine("InitAsyncCompleted: Init OK");
				InitOk = true;
				SetState(AgnesHostState.STATE_IDLE);
				OnInitSuccess(eventargs);
			} else {
				InitFailureEventArgs eventargs = new InitFailureEventArgs();
				Console.WriteLine("InitAsyncCompleted: ERROR");
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "InitAsyncCompleted: ERROR");
				eventargs.errormessage = "Unknown error: " + args.ToString();
				SetState(AgnesHostState.STATE_UNINITIALIZED);
				blueaccess.Close();
				OnInitFailure(eventargs);
			}
			IsBusy = false;
		}

		/// <summary>
		/// Reads the ECommerce and Bluetooth keys. It returns false only if constructing the
		/// IniFile or a Read throws; it does not check for empty values.
		/// </summary>
		public Boolean InitAgnes(String iniFilePath) {
			try {
				iniFile = new IniFile(iniFilePath);
				mID = iniFile.Read("MerchantID", "ECommerce");
				mToken = iniFile.Read("Token", "ECommerce");
				merchantUrl = iniFile.Read("merchant_url", "ECommerce");
				bleComPort = iniFile.Read("port", "Bluetooth");
				paymentUrl = iniFile.Read("payment_url", "ECommerce");
				return true;
			} catch  {
				return false;
			}
		}

		/// <summary>
		/// Stores the values as given. A malformed merchant_url surfaces later, when InitBA builds
		/// a Uri from it.
		/// </summary>
		public Boolean InitAgnes(String MerchantID, String Token,
			   String merchant_url, String port, String payment_url) {
			try {
				mID = MerchantID;
				mToken = Token;
				merchantUrl = merchant_url;
				bleComPort = port;
				paymentUrl = payment_url;
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Returns false when busy, when already initialized, or when the device does not open.
		/// Otherwise it returns true once the asynchronous POST is under way. The Uri is built
		/// before IsBusy is set, so a bad URL throws while the flag is still false.
		/// </summary>
		public Boolean InitBA() {
			Boolean r = false;
			if (!IsBusy && !InitOk) {
				System.Uri merchantUri = new System.Uri(merchantUrl);
				IsBusy = true;
				blueaccess = new BlueAccessLibrary();
				// If opening fails, the library raises EV_ERROR to InternalBlueEventHandler before
				// this returns false.
				if (!blueaccess.Init(bleComPort, new BlueAccessLibrary.BlueEventHandler(InternalBlueEventHandler))) {
					IsBusy = false;
					return false;
				}
				var mIDToken = new
				{
					MerchantID = mID,
					Token = mToken
				};
				// For example, MerchantID "m1" and Token "t1" serialize to
				// {"MerchantID":"m1","Token":"t1"}.
				var json = JsonConvert.SerializeObject(mIDToken);

				System.Net.WebClient webClient = new System.Net.WebClient();
				webClient.Encoding = System.Text.Encoding.UTF8;
				webClient.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/json");
				webClient.Headers.Add("pragma", "no-cache");
				webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
				webClient.UploadStringCompleted += new UploadStringCompletedEventHandler(InitAsyncCompleted);
				webClient.UploadStringAsync(merchantUri, "POST", json);
				// WebClient.IsBusy is true while the asynchronous upload is pending, and the reply
				// arrives later in InitAsyncCompleted.
				r = webClient.IsBusy;
			}
			return r;
		}

		/// <summary>
		/// Follows the same three-way split as InitAsyncCompleted. A failure here neither closes
		/// the device nor clears InitOk, so another payment can be attempted once IsBusy is
		/// cleared.
		/// </summary>
		private void PaymentAsyncCompleted(object sender, UploadStringCompletedEventArgs args) {
			Console.WriteLine("PaymentAsyncCompleted: " + args.ToString());
			_fileAccess.WriteToLog(enTraceLevel.LOG_DEBUG, "PaymentAsyncCompleted: " + args.ToString());
			if (args.Error != null) {
				HttpStatusCode HttpStatusCode = GetHttpStatusCode(args.Error);
				PaymentFailureEventArgs eventargs = new PaymentFailureEventArgs();
				Console.WriteLine("PaymentAsyncCompleted: Payment ERROR, httpsStatusCode: " + HttpStatusCode);
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "PaymentAsyncCompleted: Payment ERROR, httpsStatusCode: " + HttpStatusCode);
				eventargs.HttpStatus = HttpStatusCode;
				if (args.Error is System.Net.WebException) {
					eventargs.exception = (System.Net.WebException)args.Error;
				}
				OnPaymentFailure(eventargs);
			} else if (!args.Cancelled && args.Result != null) {
				PaymentSuccessEventArgs eventargs = new PaymentSuccessEventArgs();
				eventargs.json_reply = args.Result;
				Console.WriteLine("PaymentAsyncCompleted: Payment OK");
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "PaymentAsyncCompleted: Payment OK");
				OnPaymentSuccess(eventargs);
			} else {
				PaymentFailureEventArgs eventargs = new PaymentFailureEventArgs();
				Console.WriteLine("PaymentAsyncCompleted: Payment ERROR");
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "PaymentAsyncCompleted: Payment ERROR");
				OnPaymentFailure(eventargs);
			}
			IsBusy = false;
		}

		/// <summary>
		/// A 401 reply yields HttpStatusCode.Unauthorized. Errors without an HttpWebResponse,
		/// including non-WebException errors, map to NotImplemented.
		/// </summary>
		private HttpStatusCode GetHttpStatusCode(Exception err) {
			if (err is System.Net.WebException) {
				System.Net.WebException we = (System.Net.WebException)err;
				if (we.Response is System.Net.HttpWebResponse) {
					System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)we.Response;
					return response.StatusCode;
				}
			}
			return HttpStatusCode.NotImplemented;
		}

		/// <summary>
		/// Requires a successful init and no outstanding request. The request's WalletProviderId
		/// goes out as the AccessToken header, and the stored credentials overwrite the request's
		/// MerchantID and Token before it is serialized.
		/// </summary>
		public Boolean InvokePaymentAsync(PaymentRequest request) {
			Boolean r = false;
			if (!IsBusy && InitOk) {
				WebClient webClient = new WebClient();
				webClient.UploadStringCompleted += new UploadStringCompletedEventHandler(PaymentAsyncCompleted);
				webClient.Headers.Add("pragma", "no-cache");
				webClient.Encoding = System.Text.Encoding.UTF8;
				webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				webClient.Headers.Add("AccessToken", request.WalletProviderId);
				request.MerchantID = mID;
				request.Token = mToken;
				String requestJson = request.ToJSON();
				// Every occurrence of the token in the logged copy becomes "*****". The empty case
				// is skipped because String.Replace throws on an empty search string.
				String loggedJson = String.IsNullOrEmpty(mToken) ? requestJson : requestJson.Replace(mToken, "*****");
				Console.WriteLine("InvokePaymentAsync2 request: " + loggedJson);
				_fileAccess.WriteToLog(enTraceLevel.LOG_DEBUG, "InvokePaymentAsync2 request: " + loggedJson);
				// The request is serialized again here, so the body sent carries the real token
				// while only the logged copy is masked.
				webClient.UploadStringAsync(
					new System.Uri(paymentUrl), "POST", request.ToJSON());
				IsBusy = true;
				r = true;
			} else {
				Console.WriteLine("InvokePaymentAsync IsBusy or !InitOK");
				_fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "InvokePaymentAsync IsBusy or !InitOK");
			}
			return r;
		}

		/// <summary>
		/// Set to IDLE after a successful init reply and to UNINITIALIZED after a failed one.
		/// </summary>
		private enum AgnesHostState {
			STATE_UNINITIALIZED, STATE_IDLE
		}
	}
}
