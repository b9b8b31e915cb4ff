/*
 * How a device is reached: not at all, over serial, or over Ethernet.
 */
namespace Breathe.Core.Enums;

public enum CommsProtocol
{
    Offline,
    Serial,
    Ethernet
}
