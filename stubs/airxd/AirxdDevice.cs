// Stand-in for an AirXD air-quality monitor, which can't be had here: a Modbus TCP server on
// 127.0.0.1 holding the register map that DeviceService, ReadingService and AlarmService read.
// Input registers 0-70 (read only): 4-8 the serial number, two ASCII characters a register;
// 9-32 the 24 bin counts; 33-70 the 23 sensor values (35 humidity times 100, 37-66 fifteen
// 32-bit floats laid out by the Endian and ByteSwap coils). Holding registers 0-24 and coils 0-17
// are the settings, kept as written. Starting values come from a JSON file.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace AirxdStandIn;

public class AirxdDevice
{
    private const int EndianCoil = 16, ByteSwapCoil = 17;
    private TcpListener? _listener;

    public string SerialNumber { get; set; } = "";
    public ushort[] Bins { get; set; } = new ushort[24];
    /// <summary>The 23 sensor values in register order, humidity as a percentage.</summary>
    public double[] Sensors { get; set; } = new double[23];
    public ushort[] HoldingRegisters { get; set; } = new ushort[25];
    public bool[] Coils { get; set; } = new bool[18];

    public int Port => ((IPEndPoint)_listener!.LocalEndpoint).Port;

    public static AirxdDevice Load(string path) =>
        JsonSerializer.Deserialize<AirxdDevice>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>Listens on 127.0.0.1:port; port 0 takes a free one.</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
    }

    public void Stop() => _listener?.Stop();

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                var header = new byte[7];
                await stream.ReadExactlyAsync(header);
                var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                await stream.ReadExactlyAsync(pdu);
                byte[] response;
                lock (this) response = Answer(pdu);
                var length = response.Length + 1;
                await stream.WriteAsync((byte[])[header[0], header[1], 0, 0, (byte)(length >> 8), (byte)length, header[6], .. response]);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
        }
    }

    private byte[] Answer(byte[] pdu)
    {
        var function = pdu[0];
        var address = pdu[1] << 8 | pdu[2];
        var value = pdu[3] << 8 | pdu[4];
        switch (function)
        {
            case 0x01 when address + value <= Coils.Length:
                var bits = new byte[(value + 7) / 8];
                for (var i = 0; i < value; i++) if (Coils[address + i]) bits[i / 8] |= (byte)(1 << (i % 8));
                return [function, (byte)bits.Length, .. bits];
            case 0x03 when address + value <= HoldingRegisters.Length:
                return Registers(function, HoldingRegisters.AsSpan(address, value));
            case 0x04 when address + value <= 71:
                return Registers(function, InputRegisters().AsSpan(address, value));
            case 0x05 when address < Coils.Length:
                Coils[address] = value == 0xFF00;
                return pdu[..5];
            case 0x10 when address + value <= HoldingRegisters.Length:
                for (var i = 0; i < value; i++) HoldingRegisters[address + i] = (ushort)(pdu[6 + i * 2] << 8 | pdu[7 + i * 2]);
                return pdu[..5];
            default:
                return [(byte)(function | 0x80), (byte)(function is 0x01 or 0x03 or 0x04 or 0x05 or 0x10 ? 2 : 1)];
        }
    }

    private static byte[] Registers(byte function, ReadOnlySpan<ushort> registers)
    {
        var response = new List<byte> { function, (byte)(registers.Length * 2) };
        foreach (var register in registers) response.AddRange([(byte)(register >> 8), (byte)register]);
        return response.ToArray();
    }

    private ushort[] InputRegisters()
    {
        var registers = new ushort[71];
        var serial = SerialNumber.PadRight(10, '\0');
        for (var i = 0; i < 5; i++) registers[4 + i] = (ushort)(serial[i * 2] << 8 | serial[i * 2 + 1]);
        Bins.CopyTo(registers, 9);
        registers[33] = (ushort)Sensors[0];
        registers[34] = (ushort)Sensors[1];
        registers[35] = (ushort)Math.Round(Sensors[2] * 100);
        registers[36] = (ushort)Sensors[3];
        for (var i = 0; i < 15; i++) WriteFloat(registers, 37 + i * 2, (float)Sensors[4 + i]);
        for (var i = 0; i < 4; i++) registers[67 + i] = (ushort)Sensors[19 + i];
        return registers;
    }

    /// <summary>
    /// Lays a float over two registers as ReadingService decodes it: coil 16 set means big endian
    /// (the high word first), and coil 17 (byte swap) keeps each word's bytes in order.
    /// </summary>
    private void WriteFloat(ushort[] registers, int index, float value)
    {
        var b = BitConverter.GetBytes(value);
        if (!BitConverter.IsLittleEndian) Array.Reverse(b);
        bool bigEndian = Coils[EndianCoil], byteSwap = Coils[ByteSwapCoil];
        ushort low = (ushort)(byteSwap ? b[1] << 8 | b[0] : b[0] << 8 | b[1]);
        ushort high = (ushort)(byteSwap ? b[3] << 8 | b[2] : b[2] << 8 | b[3]);
        registers[index] = bigEndian ? high : low;
        registers[index + 1] = bigEndian ? low : high;
    }
}
