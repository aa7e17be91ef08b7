/*
 * Carries one device event: its type, an optional payload and an error text. Create turns an
 * incoming frame's opcode into an event and checks whether a payload was expected. Payloads are
 * copied out of the MemoryStream with ToArray, and unknown opcodes become EV_ERROR with the opcode
 * in the message.
 */
using System;
using System.IO;

namespace eu.nets.BlueAccess {
	public class BlueEvent {
		public enum EventType {
			EV_CONTINUE,
			EV_WRITE_COMPLETE,
			EV_VERSION,
			EV_CANCELLED,
			EV_DATA,
			EV_ERROR,
			EV_TIMEOUT,
			EV_START_SESSION_REQUEST,
			EV_END_SESSION_REQUEST
		}
		public EventType eventType { get; set; }
		public byte[] data { get; set; }
		public string errorstring { get; set; }

		public BlueEvent(EventType ev) {
			eventType = ev;
			errorstring = String.Empty;
		}

		public BlueEvent(EventType ev, Byte[] data) {
			eventType = ev;
			this.data = data;
			errorstring = String.Empty;
		}

		/// <summary>
		/// Unlike the other two constructors, this one leaves data null.
		/// </summary>
		public BlueEvent(EventType ev, String errormsg) {
			errorstring = errormsg;
			eventType = ev;
		}

		/// <summary>
		/// The payload is null when the frame's length field was zero.
		/// </summary>
		public static BlueEvent Create(byte command, MemoryStream payload) {

			// Every case below replaces this initial value.
			BlueEvent ev = new BlueEvent(EventType.EV_ERROR, "NA");
			switch (command) {
			case 97:
				ev = new BlueEvent(BlueEvent.EventType.EV_CONTINUE);
				// An unexpected payload only causes a warning; the event is still produced and the
				// payload is dropped.
				if (payload != null) //incoming data is not expected
					Console.WriteLine("WARNING: incoming data is not expected for command: " + command);
				break;
			case 98:
				ev = new BlueEvent(BlueEvent.EventType.EV_WRITE_COMPLETE);
				if (payload != null) //incoming data is not expected
					Console.WriteLine("WARNING: incoming data is not expected for command: " + command);
				break;
			case 99:
				ev = new BlueEvent(BlueEvent.EventType.EV_VERSION, payload.ToArray());
				break;
			// 55 is also the outgoing opcode SendCancel uses; both it and 100 map to EV_CANCELLED.
			case 55:
			case 100:
				ev = new BlueEvent(BlueEvent.EventType.EV_CANCELLED);
				if (payload != null) //incoming data is not expected
					Console.WriteLine("WARNING: incoming data is not expected for command: " + command);
				break;
			case 101:
				// 101 is the only opcode whose missing payload turns the event into EV_ERROR.
				if (payload == null) { //incoming data is expected
					Console.WriteLine("WARNING: incoming data is missing for command: " + command + " Event not handled");
					ev = new BlueEvent(BlueEvent.EventType.EV_ERROR, "WARNING: incoming data is missing for command: " + command + " Event not handled");
				} else {
					ev = new BlueEvent(BlueEvent.EventType.EV_DATA, payload.ToArray());
				}
				break;
			case 103:
				ev = new BlueEvent(BlueEvent.EventType.EV_START_SESSION_REQUEST);
				if (payload != null)
					Console.WriteLine("WARNING: incoming data is not expected for command: " + command);
				break;
			case 104:
				ev = new BlueEvent(BlueEvent.EventType.EV_END_SESSION_REQUEST);
				// 104 carries its payload when present and otherwise has none.
				if  (payload != null) {
					ev = new BlueEvent(BlueEvent.EventType.EV_END_SESSION_REQUEST, payload.ToArray());
				}
				break;
			default:
				Console.WriteLine("DataReceivedHandler: Invalid/Unknown op_code received from device : " + command);
				ev = new BlueEvent(BlueEvent.EventType.EV_ERROR, "Invalid/Unknown op_code from device : " + command);
				break;
			}
			return ev;

		}
	}
}
