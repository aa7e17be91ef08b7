/*
 * Wraps one serial port at 115200 baud, 8 data bits, no parity, one stop bit and no handshake.
 * Open starts a self-repeating chain of asynchronous reads that hands each received chunk to the
 * callback passed to it. SendMessage and Write send bytes or text. The port field is null until
 * Open runs, so IsOpen, SendMessage and Write need Open first. Open and send failures are printed
 * to the console and returned as false.
 */
using System;
using System.IO.Ports;
//Some info on:
// https://msdn.microsoft.com/en-us/library/system.io.ports.serialprotocol(v=vs.80).aspx
namespace eu.nets.BlueAccess
{
    class SerialIO
    {
        /// <summary>
        /// Replaced on each Open call, which closes and disposes any previous port first.
        /// </summary>
        SerialPort _serialPort;
        public delegate void DataReceivedCallback(byte[] data);
        /// <summary>
        /// Invoked from the asynchronous read completion, which may run on a thread-pool thread
        /// rather than on Open's caller.
        /// </summary>
        DataReceivedCallback _dataReceivedClb;
        /// <summary>
        /// The finalizer closes and disposes the port only if it is still open.
        /// </summary>
        ~SerialIO()
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
        }
        public void Dispose()
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true only when the port opened and the first read was started. Any earlier port
        /// is closed first, so calling Open again switches devices.
        /// </summary>
        public bool Open(string deviceString, DataReceivedCallback clb)
        {
            bool ret_val = false;

            if (_serialPort != null)
            {
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }

            _serialPort = new SerialPort(deviceString);


            //Set the port settings
            _serialPort.BaudRate = 115200;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;

            //set timeout
            _serialPort.WriteTimeout = 4000;
            _serialPort.ReadTimeout = 0;

            try
            {
                _serialPort.Open();
                _serialPort.PinChanged += new SerialPinChangedEventHandler(SerialPINChangedHandler);
                _serialPort.ErrorReceived += _serialPort_ErrorReceived;
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;

                _serialPort.BaseStream.ReadTimeout = 4000;

                // Create a buffer and callback for incoming serial port data
                byte[] buffer = new byte[1024];
                // Declared null first so the lambda can call itself: each completion re-arms the
                // next read, which keeps reading continuously until the port closes.
                Action<SerialPort> kickoffRead = null;
                kickoffRead = (port) =>
                {
                    if (port.IsOpen)
                    {
                        // The 1024-byte buffer is reused, but a new read starts only after the
                        // previous chunk has been copied out. For example, 10 arriving bytes make
                        // EndRead return 10 and produce a 10-byte array.
                        port.BaseStream.BeginRead(buffer, 0, buffer.Length, ar =>
                        {
                            try
                            {
                                int actualLength = port.BaseStream.EndRead(ar);
                                byte[] received = new byte[actualLength];
                                Buffer.BlockCopy(buffer, 0, received, 0, actualLength);
                                // Empty reads are not forwarded to the callback.
                                if (received.Length > 0)
                                {
                                    _dataReceivedClb(received);
                                }
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("Action kickoffRead failed: " + exc.ToString());
                            }
                            // The next read is started even after a failed read; the loop ends
                            // only when IsOpen turns false at the check above.
                            kickoffRead(port);
                        }, null);
                    }
                };

                // Set before the first read, so that read's completion has a callback to call.
                _dataReceivedClb = clb;
                kickoffRead(_serialPort);
                ret_val = true;
            }
            catch (Exception exc)
            {
                Console.Out.WriteLine(exc.ToString());
            }
            return ret_val;
        }

        private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Console.WriteLine("serialPort errorReceived " + e.ToString());
        }

        /// <summary>
        /// Requires Open to have run, because the field is null before then.
        /// </summary>
        public bool IsOpen()
        {
            return _serialPort.IsOpen;
        }
        /// <summary>
        /// Returns true in every case, and an IOException while closing is ignored. The field keeps
        /// the closed port and is not cleared.
        /// </summary>
        public bool Close()
        {
            if (_serialPort != null)
            {
                try
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
                catch (System.IO.IOException) { }
            }
            return true;
        }
        /// <summary>
        /// The length is clamped to the buffer size, so a 5-byte buffer with a length of 8 sends 5
        /// bytes.
        /// </summary>
        public bool SendMessage(byte[] buf, int length)
        {
            int len = length;
            if (buf.Length < length)
            {
                len = buf.Length;
            }
            try
            {
                // A write still blocked after the 4000 ms WriteTimeout throws, and the method
                // reports false.
                _serialPort.Write(buf, 0, len);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: serialPort Write:" + e.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends the text through SerialPort.Write(string), which uses the port's Encoding
        /// property, not the UTF-8 used by SendMessage(string).
        /// </summary>
        internal bool Write(string p)
        {
            bool ret_val = true;
            try
            {
                _serialPort.Write(p);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error: serialPort.Write:" + e.ToString());
                ret_val = false;
            }
            return ret_val;
        }

        /// <summary>
        /// Only logs which line changed; any other change type is ignored.
        /// </summary>
        private void SerialPINChangedHandler(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType == SerialPinChange.CDChanged)
            {
                Console.WriteLine("SerialPort PinChangedHandler: CDChanged");
            }
            else if (e.EventType == SerialPinChange.CtsChanged)
            {
                Console.WriteLine("SerialPort PinChangedHandler: CtsChanged");
            }
            else if (e.EventType == SerialPinChange.DsrChanged)
            {
                Console.WriteLine("SerialPort PinChangedHandler: DsrChanged");
            }
            else if (e.EventType == SerialPinChange.Ring)
            {
                Console.WriteLine("SerialPort PinChangedHandler: Ring");
            }
        }

        /// <summary>
        /// Encodes as UTF-8, so "AB" sends 2 bytes and "é" also sends 2.
        /// </summary>
        internal bool SendMessage(string msg)
        {
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(msg);
            return SendMessage(buf, buf.Length);
        }
    }
}
