/*
 * Describes a timestamped notification with display text, an icon and a colour; its identity comes
 * from IId.
 */
using Breathe.Core.BaseInterfaces;

namespace Breathe.Core.Interfaces
{
    public interface IAppNotification : IId
    {
        string Text { get; set; }
        string Icon { get; set; }    
        string Colour { get; set; }
        DateTime Timestamp { get; set; }
    }
}
