/*
 * Byte order choice, big or little endian, for device data.
 */
namespace Breathe.Core.Enums;

public enum Endian
{
    Big,
    Little
}
