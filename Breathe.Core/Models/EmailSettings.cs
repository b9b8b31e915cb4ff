/*
 * Settings for sending email over SMTP, given an id from Utilities.GenerateId. Port is not set and
 * stays 0 until assigned.
 */
using Breathe.Core.Helpers;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class EmailSettings : IEmailSettings
{
    public EmailSettings()
    {
        Id = Utilities.GenerateId();
        EmailAddress = string.Empty;
        Password = string.Empty;
        SmtpServer = string.Empty;
        Username = string.Empty;
    }

    public string EmailAddress { get; set; }
    public string Password { get; set; }
    public int Port { get; set; }
    public string SmtpServer { get; set; }
    public string Username { get; set; }
    public ObjectId Id { get; set; }
}
