/*
 * Keeps one e-mail settings document and sends HTML mail with it. SendMessageAsync reloads the
 * settings on every call, so a save applies to the next message, and CreateAlarmHtml builds bodies
 * for it. ComposeLicenceEmail only opens a mail client. Each failing method logs under its own
 * name and rethrows.
 */
using System.Diagnostics;
using System.Text;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;

namespace Breathe.Infrastructure.Services;

/// <summary>
/// Keeps the e-mail settings as one stored document and sends HTML e-mails through the SMTP server
/// they name.
/// </summary>
public class EmailService : IEmailService
{
    private readonly IGenericRepository _genericRepository;
    private readonly ILogger<EmailService> _logger;

    public EmailService(IGenericRepository genericRepository, ILogger<EmailService> logger)
    {
        _genericRepository = genericRepository;
        _logger = logger;
    }

    public async Task<IEmailSettings> GetEmailSettingsAsync()
    {
        try
        {
            // Takes the first stored document and ignores any others. An empty store yields fresh
            // defaults rather than null.
            return (await _genericRepository.GetAllAsync<EmailSettings>()).FirstOrDefault() ?? new EmailSettings();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetEmailSettingsAsync));
            throw;
        }
    }

    public async Task<bool> SaveEmailSettingsAsync(IEmailSettings emailSettings)
    {
        try
        {
            var stored = (await _genericRepository.GetAllAsync<EmailSettings>()).FirstOrDefault();
            if (stored is null)
            {
                // The casts assume the caller passes an EmailSettings. Any other IEmailSettings
                // throws InvalidCastException, which is logged and rethrown.
                return await _genericRepository.SaveAsync((EmailSettings)emailSettings);
            }

            // Copies the stored Id onto the incoming settings so the update replaces that document
            // instead of adding a second one.
            emailSettings.Id = stored.Id;
            return await _genericRepository.UpdateAsync((EmailSettings)emailSettings, x => x.Id == stored.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveEmailSettingsAsync));
            throw;
        }
    }

    public async Task<bool> SendMessageAsync(List<string> toEmailAddresses, string subject, string body)
    {
        try
        {
            var settings = await GetEmailSettingsAsync();
            var message = new MimeMessage();
            // MailboxAddress.Parse throws on an empty or malformed address, so unset settings fail
            // here before any connection is made.
            message.From.Add(MailboxAddress.Parse(settings.EmailAddress));
            foreach (var address in toEmailAddresses)
            {
                message.To.Add(MailboxAddress.Parse(address));
            }
            message.Subject = subject;
            message.Body = new TextPart(TextFormat.Html) { Text = body };

            using var client = new SmtpClient();
            // STARTTLS is used when the server offers it, so a plain local server works too.
            await client.ConnectAsync(settings.SmtpServer, settings.Port, SecureSocketOptions.StartTlsWhenAvailable);
            // With no username, the message is sent without authenticating, as a local relay may
            // allow.
            if (!string.IsNullOrEmpty(settings.Username))
            {
                await client.AuthenticateAsync(settings.Username, settings.Password);
            }
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SendMessageAsync));
            throw;
        }
    }

    public string CreateAlarmHtml(IAlarm alarm, IDevice device)
    {
        var sb = new StringBuilder();
        sb.Append($"<h2>{device.Name} alarm</h2>");
        sb.Append($"<p>Device: {device.Name}<br>Serial number: {device.SerNo}<br>Location: {device.Location}</p>");
        sb.Append($"<p>Sensor: {alarm.Sensor}<br>Reading: {alarm.Rdg} {alarm.Units}/m3<br>");
        // StartTime is converted to the server's local time zone before formatting.
        sb.Append($"Started: {alarm.StartTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}</p>");
        return sb.ToString();
    }

    public bool ComposeLicenceEmail(string emailAddress, string subject, string serialNo)
    {
        try
        {
            // Subject and body are percent-encoded so spaces and symbols survive in the mailto
            // URI. For example, serial number 123 gives a body of Serial%20number%3A%20123.
            var mailto = $"mailto:{emailAddress}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString($"Serial number: {serialNo}")}";
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(mailto)
                {
                    UseShellExecute = true
                }
            };
            // UseShellExecute hands the mailto URI to the operating system's registered mail
            // handler. Start returns false if no new process was started.
            return process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ComposeLicenceEmail));
            throw;
        }
    }
}
