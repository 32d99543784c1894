/*
 * Setup order matters. The SMTP listener and a free HTTP port are claimed first, both fake servers
 * run on background tasks, and only then is the app built pointing at them, so the Admin's
 * registration text is already captured when Password reads it. Dispose stops the app before the
 * listeners and then removes the database file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using WebApi.Helpers;

namespace UserAuthApi.Tests;

/// <summary>
/// The app started in-process on a temporary SQLite database, its SMS gateway and SMTP server
/// pointed at listeners here; the first account registered, the Admin, is signed in.
/// </summary>
public class AppFixture : IDisposable
{
    public const string AdminPhone = "5550000001";
    private readonly HttpListener _sms = new HttpListener();
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint when the app is
    /// configured.
    /// </summary>
    private readonly TcpListener _smtp = new TcpListener(IPAddress.Loopback, 0);
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    public readonly ConcurrentDictionary<string, string> LastSms = new ConcurrentDictionary<string, string>();
    public readonly ConcurrentQueue<string> Mails = new ConcurrentQueue<string>();
    public readonly WebApplicationFactory<Program> Factory;
    public readonly string AdminJwt;

    public AppFixture()
    {
        _smtp.Start();
        // HttpListener needs a fixed port in its prefix, so a throwaway TcpListener on port 0
        // finds a free one and releases it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _sms.Prefixes.Add($"http://127.0.0.1:{port}/");
        _sms.Start();
        Task.Run(serveSms);
        Task.Run(serveSmtp);
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("ConnectionStrings:Default", "Data Source=" + _dbPath)
            .UseSetting("AppSettings:SmsGatewayUrl", $"http://127.0.0.1:{port}/sms")
            .UseSetting("AppSettings:SmtpPort", ((IPEndPoint)_smtp.LocalEndpoint).Port.ToString()));
        var client = Factory.CreateClient();
        client.PostAsJsonAsync("/api/accounts/register", new { userName = AdminPhone }).Result.EnsureSuccessStatusCode();
        var login = client.PostAsJsonAsync("/api/accounts/authenticate", new { userName = AdminPhone, password = Password(AdminPhone) }).Result;
        AdminJwt = JsonDocument.Parse(login.Content.ReadAsStringAsync().Result).RootElement.GetProperty("data").GetProperty("jwtToken").GetString();
    }

    private async Task serveSms()
    {
        while (_sms.IsListening)
        {
            var context = await _sms.GetContextAsync();
            var sms = JsonDocument.Parse(context.Request.InputStream).RootElement;
            // Keyed by phone and overwritten, so only the newest text to each number is kept,
            // which is what Password and the delete-code tests read.
            LastSms[sms.GetProperty("phone").GetString()] = sms.GetProperty("message").GetString();
            // Closing without setting a status answers 200, which SmsService counts as success.
            context.Response.Close();
        }
    }

    private async Task serveSmtp()
    {
        while (true)
        {
            using var connection = await _smtp.AcceptTcpClientAsync();
            var reader = new StreamReader(connection.GetStream());
            var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            // Speaks just enough SMTP for SmtpClient: a 220 greeting, 250 to every command, 354
            // before the message and 221 on QUIT.
            await writer.WriteLineAsync("220 test");
            string line;
            while ((line = await reader.ReadLineAsync()) != null && line != "QUIT")
            {
                if (line == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var mail = "";
                    // Gathers message lines, headers included, up to the lone dot that ends SMTP
                    // data, so tests can look for a To: line.
                    while ((line = await reader.ReadLineAsync()) != ".")
                    {
                        mail += line + "\n";
                    }
                    Mails.Enqueue(mail);
                }
                await writer.WriteLineAsync("250 ok");
            }
            await writer.WriteLineAsync("221 bye");
        }
    }

    public WebApplicationFactory<Program> With(string key, string value)
    {
        // A derived factory with one more setting on top of the fixture's own, so it shares the
        // database, SMS gateway and SMTP port.
        return Factory.WithWebHostBuilder(b => b.UseSetting(key, value));
    }

    public string Password(string phone)
    {
        // Extracts the first standalone 12-character uppercase hex word from the newest text; the
        // indexer throws if nothing was texted to that phone.
        return Regex.Match(LastSms[phone], @"\b[0-9A-F]{12}\b").Value;
    }

    public void Db(Action<AuthenticationContext> change)
    {
        using var scope = Factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AuthenticationContext>();
        change(context);
        // SaveChanges runs after the callback so edits persist; a read-only callback leaves
        // nothing to save.
        context.SaveChanges();
    }

    public void Dispose()
    {
        Factory.Dispose();
        _sms.Stop();
        _smtp.Stop();
        File.Delete(_dbPath);
    }
}
