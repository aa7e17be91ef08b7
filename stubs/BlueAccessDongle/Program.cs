// Stand-in for the BlueAccess Bluetooth dongle, on its end of a socat pty pair: answers BlueAccessLibrary's
// frames, [op][length hi][length lo][payload]. SendData's data comes back as the phone's answer, in
// Bluetooth packets of 20 bytes. Usage: dotnet run -- [PTY]
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

var port = new SerialPort(args.Length > 0 ? args[0] : "/tmp/blueaccess-dongle", 115200);
port.Open();
var stream = port.BaseStream;
Console.WriteLine("BlueAccess dongle stand-in on " + port.PortName);

while (true) {
	int op = ReadByte();
	byte[] payload = new byte[ReadByte() << 8 | ReadByte()];
	for (int i = 0; i < payload.Length; i++) {
		payload[i] = (byte)ReadByte();
	}
	Console.WriteLine("frame " + op + ": " + BitConverter.ToString(payload));
	switch (op) {
	case 54: // GetVersion
		Send(99, Encoding.ASCII.GetBytes("BlueAccess stand-in 1.0"));
		break;
	case 52: // SendData: written, then the phone's answer
		Send(98, new byte[0]);
		Send(101, payload);
		break;
	case 55: // SendCancel
		Send(100, new byte[0]);
		break;
	case 50 when payload.Length == 1 && payload[0] == 0x01: // SetState ready
		Send(103, new byte[0]);
		break;
	case 49: case 50: case 51: case 53: case 57: case 58:
		Send(97, new byte[0]);
		break;
	}
}

int ReadByte() {
	int b = stream.ReadByte();
	if (b < 0) {
		Environment.Exit(0);
	}
	return b;
}

void Send(byte op, byte[] payload) {
	byte[] frame = new byte[3 + payload.Length];
	frame[0] = op;
	frame[1] = (byte)(payload.Length >> 8);
	frame[2] = (byte)payload.Length;
	payload.CopyTo(frame, 3);
	for (int pos = 0; pos < frame.Length; pos += 20) {
		stream.Write(frame, pos, Math.Min(20, frame.Length - pos));
		stream.Flush();
		Thread.Sleep(20);
	}
}
