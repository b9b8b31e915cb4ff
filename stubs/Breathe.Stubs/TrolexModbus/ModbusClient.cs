// Stand-in for the TrolexModbus package, which no registry here serves.
// A Modbus master with the members ModbusService uses: Modbus TCP to IPAddress:Port, or
// Modbus RTU over System.IO.Ports when SerialPort is set. Failures throw.
using System.IO.Ports;
using System.Net.Sockets;

namespace TrolexModbus;

public class ModbusClient
{
    private TcpClient? _tcpClient;
    private SerialPort? _serialPort;
    private ushort _transactionId;

    public string? SerialPort { get; set; }
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;
    public int BaudRate { get; set; } = 9600;
    /// <summary>Connect, read and write timeout in milliseconds.</summary>
    public int ConnectionTimeout { get; set; } = 1000;
    public byte UnitIdentifier { get; set; } = 1;
    public int NumberOfRetries { get; set; }
    public string? IPAddress { get; set; }
    public int Port { get; set; } = 502;

    public void Connect()
    {
        Disconnect();
        if (!string.IsNullOrEmpty(SerialPort))
        {
            _serialPort = new SerialPort(SerialPort, BaudRate, Parity, 8, StopBits)
            {
                ReadTimeout = ConnectionTimeout,
                WriteTimeout = ConnectionTimeout
            };
            _serialPort.Open();
            return;
        }

        if (string.IsNullOrEmpty(IPAddress)) throw new InvalidOperationException("No IP address or serial port set.");
        var client = new TcpClient { ReceiveTimeout = ConnectionTimeout, SendTimeout = ConnectionTimeout };
        try
        {
            if (!client.ConnectAsync(IPAddress, Port).Wait(ConnectionTimeout))
                throw new TimeoutException($"Connection to {IPAddress}:{Port} timed out.");
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _tcpClient = client;
    }

    public void Disconnect()
    {
        _tcpClient?.Dispose();
        _tcpClient = null;
        _serialPort?.Dispose();
        _serialPort = null;
    }

    public bool[] ReadCoils(int startingAddress, int quantity)
    {
        var data = Request(0x01, startingAddress, quantity);
        return Enumerable.Range(0, quantity).Select(i => (data[1 + i / 8] & (1 << (i % 8))) != 0).ToArray();
    }

    public ushort[] ReadHoldingRegisters(int startingAddress, int quantity) => ToRegisters(Request(0x03, startingAddress, quantity), quantity);

    public ushort[] ReadInputRegisters(int startingAddress, int quantity) => ToRegisters(Request(0x04, startingAddress, quantity), quantity);

    public void WriteSingleCoil(int startingAddress, bool value) => Request(0x05, startingAddress, value ? 0xFF00 : 0x0000);

    public void WriteMultipleRegisters(int startingAddress, ushort[] values)
    {
        var extra = new List<byte> { (byte)(values.Length * 2) };
        foreach (var value in values) extra.AddRange([(byte)(value >> 8), (byte)value]);
        Request(0x10, startingAddress, values.Length, extra);
    }

    private static ushort[] ToRegisters(byte[] data, int quantity) =>
        Enumerable.Range(0, quantity).Select(i => (ushort)(data[1 + i * 2] << 8 | data[2 + i * 2])).ToArray();

    /// <summary>Sends one request and returns the response after its function code.</summary>
    private byte[] Request(byte functionCode, int address, int value, IEnumerable<byte>? extra = null)
    {
        var pdu = new List<byte> { functionCode, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        if (extra is not null) pdu.AddRange(extra);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var response = _serialPort is not null ? ExchangeRtu(pdu.ToArray()) : ExchangeTcp(pdu.ToArray());
                if (response[0] == (functionCode | 0x80))
                    throw new IOException($"Modbus exception {response[1]} for function {functionCode}.");
                if (response[0] != functionCode)
                    throw new IOException($"Unexpected Modbus function {response[0]}.");
                return response[1..];
            }
            catch (Exception) when (attempt < NumberOfRetries)
            {
            }
        }
    }

    private byte[] ExchangeTcp(byte[] pdu)
    {
        var stream = (_tcpClient ?? throw new InvalidOperationException("Not connected.")).GetStream();
        var id = ++_transactionId;
        var length = pdu.Length + 1;
        stream.Write([(byte)(id >> 8), (byte)id, 0, 0, (byte)(length >> 8), (byte)length, UnitIdentifier, .. pdu]);
        var header = ReadExactly(stream, 7);
        if ((header[0] << 8 | header[1]) != id) throw new IOException("Modbus transaction id mismatch.");
        return ReadExactly(stream, (header[4] << 8 | header[5]) - 1);
    }

    private byte[] ExchangeRtu(byte[] pdu)
    {
        var port = _serialPort!;
        byte[] frame = [UnitIdentifier, .. pdu];
        var crc = Crc16(frame);
        port.DiscardInBuffer();
        port.Write([.. frame, (byte)crc, (byte)(crc >> 8)], 0, frame.Length + 2);
        var head = ReadExactly(port.BaseStream, 3);
        var rest = (head[1] & 0x80) != 0 ? 2 : head[1] is 0x01 or 0x03 or 0x04 ? head[2] + 2 : 5;
        byte[] response = [.. head, .. ReadExactly(port.BaseStream, rest)];
        var received = response[^2] | response[^1] << 8;
        if (Crc16(response[..^2]) != received) throw new IOException("Modbus CRC mismatch.");
        return response[1..^2];
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static int Crc16(byte[] data)
    {
        var crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
