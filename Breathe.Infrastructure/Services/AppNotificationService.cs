/*
 * Holds the app's notifications in an in-memory list and publishes true as a bool on the message
 * hub whenever the list changes, so subscribers know to refresh.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using System;
using System.Collections.Generic;

namespace Breathe.Infrastructure.Services
{
  public class AppNotificationService : IAppNotificationService
  {
    private readonly ILogger<AppNotificationService> _logger;
    private readonly IMessageHub _messageHub;

    public AppNotificationService(ILogger<AppNotificationService> logger, IMessageHub messageHub)
    {
      _logger = logger;
      _messageHub = messageHub;
      Notifications = new();
    }
    public List<IAppNotification> Notifications { get; private set; }

    public bool Add(IAppNotification notification)
    {
      try
      {
        if (notification is null)
        {
          throw new ArgumentNullException(nameof(notification));
        }

        // A notification already in the list, by the list's Contains equality, is not added again
        // and no message is published, yet the method still returns true.
        if (!Notifications.Contains(notification))
        {
          Notifications.Add(notification);
          _messageHub.Publish<bool>(true);
        }
        return true;
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(Add));
        throw;
      }
    }

    public bool Remove(ObjectId id)
    {
      try
      {
        // Removes every entry with this Id; the method publishes and returns true only if at least
        // one was removed.
        var count = Notifications.RemoveAll(x => x.Id == id);
        if (count > 0)
        {
          _messageHub.Publish<bool>(true);
          return true;
        }
        else
        {
          return false;
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(Remove));
        throw;
      }
    }

  }
}
