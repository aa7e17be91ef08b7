/*
 * Event data for a failed initialization: the function name, message, HTTP status and causing
 * exceptions, all settable.
 */
using System;

namespace eu.nets.AgnesHost
{
	public class InitFailureEventArgs:EventArgs
	{
		public String function { get; set; }
		public String errormessage { get; set; }
		public Exception ex { get; set; }
		public System.Net.HttpStatusCode HttpStatus { get; set; }
		public System.Net.WebException exception { get; set; }
	}
}
