/*
 * Event data for a failed payment: the web exception, the JSON body and the HTTP status.
 */
using System;

namespace eu.nets.AgnesHost
{
	public class PaymentFailureEventArgs:EventArgs
	{
		public System.Net.WebException exception { get; set; }
		public String json { get; set; }
		public System.Net.HttpStatusCode HttpStatus { get; set; }
	}
}
