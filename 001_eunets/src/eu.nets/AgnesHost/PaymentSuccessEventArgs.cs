/*
 * Event data for a successful payment, holding the raw JSON reply text.
 */
using System;

namespace eu.nets.AgnesHost
{
	public class PaymentSuccessEventArgs:EventArgs
	{
		public String json_reply { get; set; }
	}
}
