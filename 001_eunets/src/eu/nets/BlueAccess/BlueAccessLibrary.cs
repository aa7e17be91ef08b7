/*
 * Frames commands to a serial device and parses its replies. Each outgoing message is an opcode
 * byte, a two-byte big-endian payload length, then the payload; SendCommand writes it through
 * SerialIO after a 200 ms pause. Incoming bytes arrive on the serial port's thread in
 * DataReceivedHandler, which parses the same frame format with a small state machine and hands
 * each complete frame to BlueEvent.Create and then to the handler given to Init. A one-shot 2000
 * ms timer, started at a frame's first byte, resets the parser and raises EV_ERROR if the frame
 * does not finish in time. protocolLock keeps the timer thread and the serial thread from touching
 * parser state at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;

namespace eu.nets.BlueAccess  {
	public class BlueAccessLibrary {
		public delegate void BlueEventHandler(BlueEvent ev);

		public BlueAccessLibrary() { }

		public bool Init(String deviceString, BlueEventHandler evHandler) {
			// The handler is stored before opening, so the open-failure event below has somewhere
			// to go.
			this.evHandler = evHandler;
			Boolean isOpen = serialIO.Open(deviceString, new SerialIO.DataReceivedCallback(DataReceivedHandler));
			if(isOpen == false) {
				evHandler(new BlueEvent(BlueEvent.EventType.EV_ERROR, "Unable to open serialport"));
			}
			return isOpen;
		}

		/// <summary>
		/// The SerialIO instance is created once with this object and is closed and disposed here;
		/// InitBA builds a new BlueAccessLibrary for each init.
		/// </summary>
		public void Close() {
			if (serialIO != null) {
				serialIO.Close();
				serialIO.Dispose();
			}
		}

		public void EndSession(byte[] reasonCode) {
			SendCommand(58, reasonCode);
		}

		public void StartSession() {
			SendCommand(57, null);
		}

		public void SetColor(Color color, ColorEffect effect, short durationMS) {
			SendColor(49, color, effect, durationMS);
		}

		public void SetConnectionColor(Color color, ColorEffect effect, short durationMS) {
			SendColor(53, color, effect, durationMS);
		}

		public void Beep(short count, short durationMS, short interval, Color color) {

			MemoryStream stream = new MemoryStream();
			// The payload is count (low byte), duration and interval as big-endian shorts, then
			// four colour bytes. For example, count 2, 300 ms, interval 100 and Color(255,0,0)
			// give 02 01 2C 00 64 00 FF 00 00.
			stream.WriteByte((byte)(count & 0xff));
			WriteShortNBO(stream, durationMS);
			WriteShortNBO(stream, interval);
			WriteColorToStream(stream, color);

			byte[] cmd = stream.ToArray();
			SendCommand(51, cmd);
		}

		public void SetState(State state) {
			MemoryStream stream = new MemoryStream();
			// A value cast into State outside the two members reaches the default case and throws.
			switch (state) {
			case State.STATE_IDLE:
				stream.WriteByte(0x00);
				break;
			case State.STATE_READY:
				stream.WriteByte(0x01);
				break;
			default:
				throw new Exception("Should not happen"); // Should not happen
			}
			SendCommand(50, stream.ToArray());
		}

		public void SendData(byte[] payload) {
			// The length field is written as 16 bits. Payload.Length cast to short keeps the same
			// bits, so 64000 goes out as FA 00 and the cap keeps any length within those two
			// bytes.
			if(payload.Length > 64000) {
				throw new IOException("Payload length cannot exceed 64000 bytes");
			}
			SendCommand(52, payload);
		}

		public void SendData(byte[] msg, int length) {
			// Sends the first min(length, msg.Length) bytes: a 10-byte msg with length 4 sends 4
			// bytes, and with length 20 sends all 10.
			int real_length = length;
			if(msg.Length < length) {
				real_length = msg.Length;
			}
			byte[] pl = new byte[real_length];
			Array.Copy(msg, pl, real_length);
			SendData(pl);
		}

		public void GetVersion() {
			byte[] empty = new byte[0];
			SendCommand(54, empty);
		}

		public void SendCancel() {
			byte[] empty = new byte[0];
			SendCommand(55, empty);
		}

		/// <summary>
		/// Builds a 7-byte payload: four colour bytes, an effect byte (NONE 0, FADE 1, WIPE 2,
		/// PULSE 3) and the duration. For example, Color(0,0,50), PULSE and 2000 give 00 00 00 32
		/// 03 07 D0.
		/// </summary>
		private void SendColor(byte command, Color color, ColorEffect effect, short durationMS) {

			MemoryStream stream = new MemoryStream();

			WriteColorToStream(stream, color);

			switch (effect) {
			case ColorEffect.EFFECT_FADE:
				stream.WriteByte(1);
				break;
			case ColorEffect.EFFECT_WIPE:
				stream.WriteByte(2);
				break;
			case ColorEffect.EFFECT_PULSE:
				stream.WriteByte(3);
				break;
			case ColorEffect.EFFECT_NONE:
				stream.WriteByte(0);
				break;
			default:
				throw new Exception("Should not happen"); // Should not happen
			}

			WriteShortNBO(stream, durationMS);
			SendCommand(command, stream.ToArray());
		}

		private void WriteColorToStream(MemoryStream stream, Color color) {
			stream.WriteByte(0x00);
			stream.WriteByte(color.r);
			stream.WriteByte(color.g);
			stream.WriteByte(color.b);
		}

		void DebugOutData(byte cmd, byte[] data) {
			Console.Write("Sending out cmd: 0x{0:X}, data: ", cmd);
			String cmdHex = BitConverter.ToString(data);
			cmdHex.Replace("-", "");
			if(data!=null) {
				foreach (byte b in data) {
					Console.Write("0x{0:X} ", b);
				}
			}
			Console.WriteLine("");
		}

		/// <summary>
		/// This runs inside DataReceivedHandler while protocolLock is held, so a slow event handler
		/// holds up both the parser and the timer callback.
		/// </summary>
		private void HandleCommand(byte command, MemoryStream data) {
			BlueEvent ev = BlueEvent.Create(command, data);
			evHandler(ev);
		}

		public enum ColorEffect {
			EFFECT_NONE,
			EFFECT_FADE,
			EFFECT_WIPE,
			EFFECT_PULSE
		};

		public enum State {
			STATE_IDLE,
			STATE_READY
		}

		private SerialIO serialIO = new SerialIO();

		private enum ProtocolState {
			PROTOCOL_STATE_IDLE,
			PROTOCOL_STATE_READ_LEN_B1,
			PROTOCOL_STATE_READ_LEN_B2,
			PROTOCOL_STATE_DATA
		}

		/// <summary>
		/// Parser state survives between DataReceivedHandler calls, so a frame may arrive split
		/// across several reads.
		/// </summary>
		private ProtocolState protocolState;
		private MemoryStream incomingData;
		private ushort incomingDatalen;
		private byte incomingCommand;

		private System.Timers.Timer protocolTimer;
		private readonly Object protocolLock = new Object(); // the timer's thread and the serial port's thread share the parser
		private BlueEventHandler evHandler;

		public class Color {
			public Color(byte r, byte g, byte b) {
				this.r = r;
				this.g = g;
				this.b = b;
			}
			public byte r { get; set; }
			public byte g { get; set; }
			public byte b { get; set; }
		}

		private void OnProtocolTimer(Object source, ElapsedEventArgs e) {
			// The error event below is raised after the lock is released, so the handler does not
			// run under protocolLock.
			lock (protocolLock) {
				if (source != protocolTimer) {
					return; // its message was completed, and the timer stopped, while this call waited
				}
				SetProtocolState(ProtocolState.PROTOCOL_STATE_IDLE);
			}
			Console.WriteLine("ERROR: Protocol timer expired, message is using too long time, going back to idle");
			evHandler(new BlueEvent(BlueEvent.EventType.EV_ERROR, "Protocol timeout towards BA dongle"));
		}

		private void StartProtocolTimer() {
			// A new timer is made for each frame. AutoReset false makes it fire at most once.
			protocolTimer = new System.Timers.Timer(2000);
			protocolTimer.Elapsed += new ElapsedEventHandler(OnProtocolTimer);
			protocolTimer.AutoReset = false;
			protocolTimer.Start();
		}

		private void SetProtocolState(ProtocolState newState) {
			// Leaving for IDLE stops, disposes and nulls the timer. An Elapsed call already
			// waiting on the lock then sees that its source no longer matches and returns.
			if (newState == ProtocolState.PROTOCOL_STATE_IDLE && protocolTimer != null) {
				protocolTimer.Stop();
				protocolTimer.Dispose();
				protocolTimer = null;
			}
			protocolState = newState;
		}

		private void DataReceivedHandler(byte[] data) {
			lock (protocolLock) {
				int pos = 0;
				// One buffer may hold the end of one frame and the start of the next, so the loop
				// keeps parsing until every byte is used. For example, 65 00 03 41 42 43 ends as
				// HandleCommand(101, three bytes), and 61 00 00 as HandleCommand(97, null).
				while (pos < data.Length) {
					byte b = data[pos++];
					switch (protocolState) {
					case ProtocolState.PROTOCOL_STATE_IDLE:
						StartProtocolTimer();
						incomingData = new MemoryStream();
						incomingCommand = b;
						incomingDatalen = 0;
						SetProtocolState(ProtocolState.PROTOCOL_STATE_READ_LEN_B1);
						break;
					case ProtocolState.PROTOCOL_STATE_READ_LEN_B1:
						// The high length byte comes first, matching WriteShortNBO.
						incomingDatalen = (ushort)(b << 8);
						SetProtocolState(ProtocolState.PROTOCOL_STATE_READ_LEN_B2);
						break;
					case ProtocolState.PROTOCOL_STATE_READ_LEN_B2:
						incomingDatalen += b;
						if (incomingDatalen == 0) {
							// The state is reset before the handler runs, so the next byte starts
							// a new frame even if the handler sends a command.
							SetProtocolState(ProtocolState.PROTOCOL_STATE_IDLE);
							HandleCommand(incomingCommand, null);
						} else {
							SetProtocolState(ProtocolState.PROTOCOL_STATE_DATA);
						}
						break;
					case ProtocolState.PROTOCOL_STATE_DATA:
						incomingData.WriteByte(b);
						// The frame is complete once the stream holds as many bytes as the length
						// field announced.
						if (incomingDatalen == incomingData.Length) {
							SetProtocolState(ProtocolState.PROTOCOL_STATE_IDLE);
							HandleCommand(incomingCommand, incomingData);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Writes big-endian, so 2000 (0x07D0) becomes 07 D0.
		/// </summary>
		private void WriteShortNBO(MemoryStream destination, short value) {
			destination.WriteByte((byte)((value >> 8) & 0xff));
			destination.WriteByte((byte)((value >> 0) & 0xff));
		}

		private void SendCommand(byte operating_code, byte[] payload) {
			MemoryStream ms = new MemoryStream();
			// This only warns; the command is sent even mid-frame.
			if(protocolState!=ProtocolState.PROTOCOL_STATE_IDLE) {
				Console.WriteLine("WARNING: trying to send outgoing message while receiving incoming message, state=" + protocolState);
			}
			// A null payload and an empty array both produce the same three bytes: the opcode,
			// then 00 00.
			if (payload == null) {
				ms.WriteByte(operating_code);
				WriteShortNBO(ms, 0);
				byte[] arr = ms.ToArray();
				// This blocks the calling thread for 200 ms before every command.
				System.Threading.Thread.Sleep(200);
				serialIO.SendMessage(arr, arr.Length);
			} else {
				ms.WriteByte(operating_code);
				WriteShortNBO(ms, (short)payload.Length);
				ms.Write(payload, 0, payload.Length);
				byte[] arr = ms.ToArray();
				System.Threading.Thread.Sleep(200);
				serialIO.SendMessage(arr, arr.Length);
			}
		}

		public void SendEndSession(byte[] reasoncode) {
			SendCommand(58, reasoncode);
		}
	}
}
