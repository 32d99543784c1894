using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using WebApi.Helpers;

namespace UserAuthApi.Tests;

/// <summary>
/// The app started in-process on a temporary SQLite database, its SMS gateway pointed at a listener here.
/// </summary>
public class AppFixture : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    public readonly ConcurrentDictionary<string, string> LastSms = new ConcurrentDictionary<string, string>();
    public readonly WebApplicationFactory<Program> Factory;

    public AppFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var sms = JsonDocument.Parse(context.Request.InputStream).RootElement;
                LastSms[sms.GetProperty("phone").GetString()] = sms.GetProperty("message").GetString();
                context.Response.Close();
            }
        });
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("ConnectionStrings:Default", "Data Source=" + _dbPath)
            .UseSetting("AppSettings:SmsGatewayUrl", $"http://127.0.0.1:{port}/sms"));
    }

    public WebApplicationFactory<Program> With(string key, string value)
    {
        return Factory.WithWebHostBuilder(b => b.UseSetting(key, value));
    }

    public string Password(string phone)
    {
        return Regex.Match(LastSms[phone], @"\b[0-9A-F]{6}\b").Value;
    }

    public void Db(Action<AuthenticationContext> change)
    {
        using var scope = Factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AuthenticationContext>();
        change(context);
        context.SaveChanges();
    }

    public void Dispose()
    {
        Factory.Dispose();
        _listener.Stop();
        File.Delete(_dbPath);
    }
}
