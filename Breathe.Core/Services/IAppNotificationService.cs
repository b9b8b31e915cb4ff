/*
 * Exposes notifications through a get-only list property; Add, and Remove by ObjectId, report
 * success as a bool.
 */
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Services
{
    public interface IAppNotificationService
    {
        List<IAppNotification> Notifications { get; }
        bool Add(IAppNotification notification);
        bool Remove(ObjectId id);
    }
}
