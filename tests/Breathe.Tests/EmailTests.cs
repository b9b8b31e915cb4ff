/*
 * Tests the email service against the shared database fixture. The first test saves settings,
 * reads them back, saves again and checks that a single stored settings document remains, holding
 * the newer address. The second test points the settings at a local SMTP listener on its own port
 * and sends an alarm message built from a device and a reading. It then checks the captured
 * message text for the device name, the value and the recipient.
 */
using Breathe.Core.Models;
using Breathe.Core.Services;

namespace Breathe.Tests;

[Collection("Database")]
public class EmailTests(DatabaseFixture fixture)
{
    [Fact]
    public async Task EmailSettings_AreStoredAsOneDocumentThatASaveReplaces()
    {
        var service = fixture.Get<IEmailService>();
        await service.SaveEmailSettingsAsync(new EmailSettings { EmailAddress = "first@example.com", SmtpServer = "127.0.0.1", Port = 25 });

        var stored = await service.GetEmailSettingsAsync();
        Assert.Equal(("first@example.com", "127.0.0.1", 25), (stored.EmailAddress, stored.SmtpServer, stored.Port));

        await service.SaveEmailSettingsAsync(new EmailSettings { EmailAddress = "second@example.com", SmtpServer = "127.0.0.1", Port = 2525 });
        // The count is read through the generic repository rather than the service, which shows
        // that the second save replaced the document instead of adding one.
        var all = await fixture.Get<Breathe.Core.Repositories.IGenericRepository>().GetAllAsync<EmailSettings>();
        Assert.Equal("second@example.com", Assert.Single(all).EmailAddress);
    }

    [Fact]
    public async Task AnAlarmEmail_ReachesTheSmtpServerWithTheDeviceAndReading()
    {
        using var smtp = new SmtpListener();
        var service = fixture.Get<IEmailService>();
        // The port comes from the listener, so the service's SMTP client connects to that listener
        // and not to a fixed port.
        await service.SaveEmailSettingsAsync(new EmailSettings { EmailAddress = "breathe@example.com", SmtpServer = "127.0.0.1", Port = smtp.Port });
        var device = new Device("AX1234") { Name = "Quarry North", Location = "Gate 2" };
        var alarm = new Alarm(device, "PM 2:5", DateTime.UtcNow, DateTime.UtcNow, 123.4);

        Assert.True(await service.SendMessageAsync(["site@example.com"], "PM alarm", service.CreateAlarmHtml(alarm, device)));

        var message = await smtp.WaitForMessageAsync();
        Assert.Contains("Quarry North", message);
        Assert.Contains("123.4", message);
        Assert.Contains("site@example.com", message);
    }
}
