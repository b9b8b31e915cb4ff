/*
 * Kinds of alarm: instantaneous reading, averaged reading, or a communications alarm.
 */
namespace Breathe.Core.Enums;

public enum AlarmType
{
    Instantaneous,
    Average,
    Comms
}
