/*
 * Wraps a SerialPort at 115200 baud. Open adds the device namespace prefix to the port name and
 * registers the receive and error handlers. Received bytes are read in whatever chunk is available
 * and passed to the callback given to Open. SendMessage starts an asynchronous write and polls a
 * flag that InternalAsyncWriteComplete sets. Afterwards, if the stream cannot write or the port is
 * closed, it closes and reopens the same port.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace eu.nets.BlueAccess {
	public class SerialIO {
		public delegate void DataReceivedCallback(Byte[] data);
		public SerialIO() { }

		/// <summary>
		/// This timeout defines the total time a write may last.
		/// </summary>
		private int writeTimeoutMs = 7000;
		/// <summary>
		/// This is the limit on blocking reads; the receive handler reads only bytes already
		/// counted in BytesToRead.
		/// </summary>
		private int _readTimeOutMs = 20000;
		/// <summary>
		/// The write callback sets this on its own thread, and InternalWrite polls it.
		/// </summary>
		private Boolean _writeComplete;
		private Boolean _isOpen;
		private SerialPort _serialPort;
		private DataReceivedCallback _dataRXcallback;

		public Boolean Open(String deviceString, DataReceivedCallback func) {

			try {
				// "COM12" becomes "\\.\COM12", and a name that already has the prefix is kept as
				// is.
				String portname = deviceString.StartsWith("\\\\.\\") ? deviceString : "\\\\.\\" + deviceString;
				if (_serialPort != null) {
					if (_serialPort.IsOpen) {
						// If the same port is already open, this returns true at once and keeps
						// the callback registered earlier.
						if (0 == String.Compare(portname, _serialPort.PortName)) {
							// PortName is already opened
							return true;
						} else {
							_serialPort.Close();
							_serialPort = null;
						}
					}
				}

				_serialPort = new SerialPort(portname);
				_serialPort.BaudRate = 115200;

				// Set the read/write timeouts
				_serialPort.ReadTimeout = _readTimeOutMs;
				_serialPort.WriteTimeout = writeTimeoutMs;
				this._dataRXcallback = func;
				_serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
				_serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceivedHandler);
				_serialPort.Open();

				if (_serialPort.IsOpen) {
					Console.WriteLine("Serialport open ok");
					_isOpen = true;
					return true;
				}
			} catch (Exception e) {
				Console.WriteLine("Create SerialPort fail: " + e.Message);
			}
			return false;
		}


		private int dataReceived;
		/// <summary>
		/// Runs on the SerialPort event thread. A chunk may hold part of a frame or several frames;
		/// BlueAccessLibrary's parser joins them back together. dataReceived is a running total,
		/// used only for console output.
		/// </summary>
		public void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e) {
			if (_dataRXcallback != null) {
				SerialPort sp = (SerialPort)sender;
				dataReceived += sp.BytesToRead;
				Console.WriteLine("dataReceived: " + dataReceived);
				int data_length = sp.BytesToRead;
				Byte[] readBuffer = new Byte[data_length];
				sp.Read(readBuffer, 0, data_length);
				// Receive the data response from the device on a serial port.
				_dataRXcallback(readBuffer);
			} else {
				Console.WriteLine("Unexpected incoming message from BA device");
			}
		}

		private enLogLevel GetLogLevel() {
			// checkForUI returns false, so this yields _TRACE.
			return checkForUI() ? enLogLevel._DEBUG : enLogLevel._TRACE;
		}

		private bool checkForUI() {
			return false;
		}

		public void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e) {
			Console.WriteLine("Serialport error received: " + e);
		}

		public void Close() {
			if (_serialPort != null) {
				if (_serialPort.IsOpen == true) {
					_serialPort.Close();
				}
			}
		}

		/// <summary>
		/// length is only logged; the whole data array is written.
		/// </summary>
		public Boolean SendMessage(byte[] data, int length) {

			int ms_sent = 150; //time sent after write [ms]
			int ms_per_char = 1; //ca 9600kb pr.sek. 9600b pr 10ms, 115kb pr sek, 115b pr 1ms = 1B pr.ms
			// The earlier value is overwritten. A 7-byte colour frame gives 7 × 1 + 100 = 107
			// polling rounds.
			ms_sent = (data.Length * ms_per_char) + 100;
			Console.WriteLine("Serial_IO.SendMessage(): data length: " + length + " = " + data.Length);
			Boolean sent = InternalWrite(data, ms_sent);
			Console.WriteLine("Serial_IO.SendMessage(): Completed, sent = " + sent);
			return sent;
		}

		/// <summary>
		/// Copies the frame, logs each byte, starts an asynchronous write, then sleeps 1 ms per
		/// round until the completion flag is set or the round count reaches timeout.
		/// </summary>
		private Boolean InternalWrite(Byte[] wrapperData, long timeout) {
			// timeout is now a parameter in case we require specific timeout on particular messages

			// Compose the request
			int cmd_length = wrapperData.Length;
			Byte[] command = new Byte[cmd_length];

			int bytes_written = 0;
			try {
				Console.WriteLine("Serial_IO.InternalWrite(): wrapper data len = " + wrapperData.Length + "building byte packet size " + cmd_length);
				Array.Copy(wrapperData, 0, command, 0, wrapperData.Length);

				int index = 0;
				foreach (byte cmd in command) {
					Console.WriteLine("BA_IO_Byte[" + index + "]=0x" + (String.Format("{0:X}", cmd).PadLeft(2, '0')));
					index++;
				}

				// Reset the write complete flag
				_writeComplete = false;
				Console.WriteLine("Starting write by BeginWrite()");
				_serialPort.BaseStream.BeginWrite(command, 0, command.Length, new AsyncCallback(InternalAsyncWriteComplete), null);

				int WaitTime = 0;
				// bytes_written stays 0 inside this loop, so the loop ends only when the flag is
				// set or through the timeout break.
				while (_writeComplete == false && bytes_written < (wrapperData.Length + 1)) {
					if (_writeComplete == false) {
						// Delay 1 ms
						Console.WriteLine("Delaying 10 ms...");
						Thread.Sleep(1);
						WaitTime++;
						if (WaitTime >= timeout) {
							break;
						}
					} else {
						bytes_written = _serialPort.BaseStream.Length > 0 ? 1 : 0;
						Console.WriteLine("Bytes_written = " + bytes_written);
					}
				}
				Console.WriteLine("Serial_IO.InternalWrite() wrote in " + bytes_written + " msec");
				if (_serialPort.BaseStream.CanWrite == false) {
					Console.WriteLine("Serial_IO.InternalWrite(): WaitTime = " + bytes_written + " msec, packetSent = false BaseStream.CanWrite = False");
					Close();
					Thread.Sleep(10);
					// PortName already carries the prefix, so Open reuses it unchanged.
					Open(_serialPort.PortName, _dataRXcallback);
					Console.WriteLine("Serial_IO.InternalWrite() - serial_port.IsOpen == false Trying to reopen");
				}
				if (_serialPort.IsOpen == false || _serialPort.BaseStream == null) {
					Console.WriteLine("Serial_IO.InternalWrite() _writeComplete - serial_port.IsOpen == false Trying to reopen");
					Close();
					Thread.Sleep(10);
					Open(_serialPort.PortName, _dataRXcallback);
				}
				// This returns false when the callback has not run within the wait, even if the
				// write finishes afterwards.
				return _writeComplete;
			} catch (Exception exp) {
				Console.WriteLine("Error in InternalWrite(). e=" + exp.Message + ", stacktrace=" + exp.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Runs on an I/O thread when the write ends. EndWrite finishes the operation and rethrows
		/// any error the write raised.
		/// </summary>
		private void InternalAsyncWriteComplete(IAsyncResult ar) {
			if (enLogLevel._TRACE <= GetLogLevel()) {
				Console.WriteLine("Serial_IO.InternalAsyncWriteComplete(): _serialPort.BaseStream.EndWrite(ar)");
			}
			if(_isOpen) {
				_serialPort.BaseStream.EndWrite(ar);
				_writeComplete = true;
			} else 
				Console.WriteLine("Error in InternalAsyncWriteComplete. _serialport closed");			
		}

		/// <summary>
		/// Closes the port first, then releases it.
		/// </summary>
		public void Dispose() {
			Close();
			_serialPort.Dispose();
		}
	}
}
