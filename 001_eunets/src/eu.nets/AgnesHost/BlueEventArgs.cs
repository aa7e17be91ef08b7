/*
 * Event data carrying a single BlueEvent, fixed when constructed and read-only to other classes.
 */
using System;

using eu.nets.BlueAccess;

namespace eu.nets.AgnesHost
{
	public class BlueEventArgs:EventArgs
	{
		public BlueEvent blueEvent { get; private set; }
		public BlueEventArgs(BlueEvent ev)
		{
			this.blueEvent = ev;
		}
	}
}
