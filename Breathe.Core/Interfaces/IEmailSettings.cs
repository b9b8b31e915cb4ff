/*
 * Stores an SMTP server, port, username, password and an email address under an IId identity.
 */
using Breathe.Core.BaseInterfaces;

namespace Breathe.Core.Interfaces
{
    public interface IEmailSettings : IId
    {
        string EmailAddress { get; set; }
        string Password { get; set; }
        int Port { get; set; }
        string SmtpServer { get; set; }
        string Username { get; set; }
    }
}
