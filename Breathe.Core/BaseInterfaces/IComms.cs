/*
 * Connection settings for reaching a device either over a serial port (ComPort, BaudRate, Parity)
 * or over a network (IpAddress, PortNumber), with Protocol choosing the route and SlaveId
 * addressing the device.
 */
using System.IO.Ports;
using Breathe.Core.Enums;

namespace Breathe.Core.BaseInterfaces;

public interface IComms
{
    public int BaudRate { get; set; }
    public string ComPort { get; set; }
    public string IpAddress { get; set; }
    public Parity Parity { get; set; }
    public int PortNumber { get; set; }
    public CommsProtocol Protocol { get; set; }
    public int SlaveId { get; set; }
}
