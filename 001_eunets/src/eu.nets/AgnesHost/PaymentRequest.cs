using System;
using Newtonsoft.Json;


namespace eu.nets.AgnesHost
{
	/// <summary>
	/// this is a class for building the 
	/// payment request parameter
	/// It is built up after reading entries from BA Controller
	/// containing token, receipt number, pin code etc
	/// </summary>
	public class PaymentRequest
	{
		public String MerchantID { get; set; }
		/// <summary>
		/// Token cannot be read back through the public API, but it is still written into the
		/// ToJSON output.
		/// </summary>
		public String Token { private get; set; }
		public String TransactionID { get; set; }
		public String Amount { get; set; }
		public String CurrencyCode { get; set; }
		public String OrderNumber { get; set; }
		public String WalletProviderId { get; set; }
		public String cryptogramKeyIndex { get; set; }
		public String cryptogramData { get; set; }
		public String ToJSON()
		{
			var datatosign = new
			{
				Index=TransactionID,
				Amount=Amount,
				Currency=CurrencyCode,
				OrderNumber=OrderNumber
			};

			// cryptogramKeyIndex is sent under the name TransactionID, while TransactionID goes
			// into DataToSign as Index. Keep both mappings when renaming properties.
			var sendtoken = new
			{
				MerchantId=MerchantID,
				Token=Token,
				TransactionID=cryptogramKeyIndex,
				CryptogramData=cryptogramData,
				DataToSign=datatosign
			};
			// Default serializer settings write unset properties as JSON null rather than omitting
			// them.
			return JsonConvert.SerializeObject(sendtoken);
		}
	}

}
