/*
 * Loads and saves SMTP settings, sends one message to several recipients, and builds an HTML body
 * from an alarm and its device.
 */
using Breathe.Core.Interfaces;

namespace Breathe.Core.Services
{
    public interface IEmailService
    {
        Task<IEmailSettings> GetEmailSettingsAsync();
        Task<bool> SaveEmailSettingsAsync(IEmailSettings emailSettings);
        Task<bool> SendMessageAsync(List<string> toEmailAddresses, string subject, string body);
        /// <summary>
        /// Returns the HTML only; sending it is a separate SendMessageAsync call.
        /// </summary>
        string CreateAlarmHtml(IAlarm alarm, IDevice device);
        bool ComposeLicenceEmail(string emailAddress, string subject, string serialNo);
    }
}
