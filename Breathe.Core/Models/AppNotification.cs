/*
 * A notification message with an icon and colour, stamped with a creation time. Every constructor
 * calls ObjectId.GenerateNewId, so each instance gets a fresh distinct id.
 */
using System;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class AppNotification : IAppNotification
{
    public ObjectId Id { get; set; }
    public string Text { get; set; }
    public DateTime Timestamp { get; set; }
    public string Icon { get; set; }
    public string Colour { get; set; }

    public AppNotification()
    {
        Id = ObjectId.GenerateNewId();
        Text = string.Empty;
        // Timestamp uses local time here, unlike the UTC times set by the reading and alarm
        // models.
        Timestamp = DateTime.Now;
        Icon = string.Empty;
        Colour = string.Empty;
    }

    public AppNotification(string text, string icon, string colour)
    {
        Id = ObjectId.GenerateNewId();
        Text = text;
        Timestamp = DateTime.Now;
        Icon = icon;
        Colour = colour;
    }

    /// <summary>
    /// The given timestamp is stored as is, with no change to its DateTimeKind.
    /// </summary>
    public AppNotification(string text, string icon, string colour, DateTime timestamp)
    {
        Id = ObjectId.GenerateNewId();
        Text = text;
        Timestamp = timestamp;
        Icon = icon;
        Colour = colour;
    }
}
