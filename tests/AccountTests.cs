using Microsoft.Extensions.DependencyInjection;
using WebApi.Models;
using WebApi.Services;

namespace UserAuthApi.Tests;

public class AccountTests : IClassFixture<AppFixture>
{
    private readonly AppFixture _app;

    public AccountTests(AppFixture app)
    {
        _app = app;
    }

    [Fact]
    public void RegisterTextsAPasswordThatLogsIn()
    {
        using var scope = _app.Factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IAccountService>();

        Assert.True(service.Register(new RegisterRequest { UserName = "5551230001" }).Success);
        var login = service.Authenticate(new AuthenticateRequest { UserName = "5551230001", Password = _app.Password("5551230001") }, "127.0.0.1");

        Assert.True(login.Success, login.Message);
        Assert.NotEmpty(login.Data.JwtToken);
        Assert.NotEmpty(login.Data.RefreshToken);
    }
}
