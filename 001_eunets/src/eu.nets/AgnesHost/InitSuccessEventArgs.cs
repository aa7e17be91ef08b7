/*
 * Event data for a successful initialization, holding the raw JSON reply text.
 */
using System;

namespace eu.nets.AgnesHost
{
	public class InitSuccessEventArgs:EventArgs
	{
		public String json_reply { get; set; }
	}
}
