/*
 * Runs a minimal SMTP exchange on a loopback port the OS picks and stores each DATA body in
 * Messages. The constructor starts listening and starts the accept loop without awaiting it, so a
 * test reads Port, sends mail, then awaits WaitForMessageAsync. Clients are served one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Breathe.Tests;

/// <summary>
/// A small SMTP server on 127.0.0.1 that takes messages without TLS or login and keeps each
/// message's DATA text.
/// </summary>
public sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Port 0 asks the OS for a free port; Port reads the real one back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpListener()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public List<string> Messages { get; } = new();

    public async Task<string> WaitForMessageAsync()
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then requires exactly one message.
        for (var i = 0; i < 100 && Messages.Count == 0; i++) await Task.Delay(100);
        return Assert.Single(Messages);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            using var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync("220 localhost");
            while (await reader.ReadLineAsync() is { } line)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go ahead");
                    // Body lines are gathered until a lone "." line, which is not stored.
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".") data.AppendLine(dataLine);
                    lock (Messages) Messages.Add(data.ToString());
                    await writer.WriteLineAsync("250 queued");
                }
                else if (verb == "QUIT")
                {
                    await writer.WriteLineAsync("221 bye");
                    break;
                }
                else
                {
                    // Other verbs such as MAIL and RCPT just get a success reply.
                    await writer.WriteLineAsync(verb is "EHLO" or "HELO" ? "250 localhost" : "250 ok");
                }
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
