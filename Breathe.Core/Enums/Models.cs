/*
 * The two device model variants the code distinguishes between.
 */
namespace Breathe.Core.Enums;

public enum Models
{
    AirXD,
    One
}
