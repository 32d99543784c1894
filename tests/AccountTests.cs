/*
 * Runs the account API end to end through the fixture's in-process app. Each test registers a
 * fresh phone number, reads the texted password from the fixture's SMS listener, logs in, and
 * calls the endpoints with the returned JWT. send wraps every request with the api/accounts
 * prefix, an optional JSON body and a bearer token, and returns the status and parsed body. Tests
 * share one database and the fixture's Admin account, so they rely on distinct phone numbers
 * rather than cleanup, and they change rows directly through Db to set up expiry cases.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace UserAuthApi.Tests;

public class AccountTests : IClassFixture<AppFixture>
{
    /// <summary>
    /// Static and bumped with Interlocked, so each number handed out is distinct even under
    /// concurrent calls.
    /// </summary>
    private static int _next;
    private readonly AppFixture _app;
    private readonly HttpClient _client;

    public AccountTests(AppFixture app)
    {
        _app = app;
        _client = app.Factory.CreateClient();
    }

    private static string newPhone()
    {
        // The first call gives "555" + 1000001 = "5551000001"; numbers start above the fixture's
        // AdminPhone 5550000001, so they never clash with it.
        return "555" + (1000000 + Interlocked.Increment(ref _next));
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> send(HttpMethod method, string url, object body = null, string jwt = null, HttpClient client = null)
    {
        // A null body sends no content, and a null jwt leaves the Authorization header off.
        var request = new HttpRequestMessage(method, "/api/accounts" + url) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = jwt == null ? null : new AuthenticationHeaderValue("Bearer", jwt);
        var response = await (client ?? _client).SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty response body, as from a bare 401 or 403, yields a default JsonElement, which
        // throws if a test reads a property from it.
        return (response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement : default);
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> logIn(string phone, string password)
    {
        return await send(HttpMethod.Post, "/authenticate", new { userName = phone, password });
    }

    /// <summary>
    /// Fails the test unless both registration and login with the texted password return 200, then
    /// returns the data object holding jwtToken and refreshToken.
    /// </summary>
    private async Task<JsonElement> registerAndLogIn(string phone)
    {
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/register", new { userName = phone })).Status);
        // Password reads the latest text sent to this phone, so it must run after registration has
        // texted it.
        var (status, body) = await logIn(phone, _app.Password(phone));
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("data");
    }

    private static string jwtOf(JsonElement login) => login.GetProperty("jwtToken").GetString();

    private static string message(JsonElement body) => body.GetProperty("message").GetString();

    [Fact]
    public async Task RegisterTextsAPasswordThatLogsInAndTheAccountIsReadWithItsJwt()
    {
        var phone = newPhone();
        var login = await registerAndLogIn(phone);
        Assert.NotEmpty(login.GetProperty("refreshToken").GetString());

        var (status, body) = await send(HttpMethod.Get, "/me", jwt: jwtOf(login));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(phone, body.GetProperty("data").GetProperty("userName").GetString());
        Assert.Equal("User", body.GetProperty("data").GetProperty("role").GetString());
        Assert.Equal(0, body.GetProperty("data").GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task RegisterWithSmsTextsAPasswordThatLogsIn()
    {
        var phone = newPhone();
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/register-sms", new { userName = phone })).Status);
        Assert.Equal(HttpStatusCode.OK, (await logIn(phone, _app.Password(phone))).Status);
    }

    [Fact]
    public async Task RegistrationIsRefusedWhenSwitchedOffOrTheAccountExists()
    {
        // With makes a second app on the same database with RegisterOn set to 0, leaving the
        // shared client's settings untouched.
        var closed = _app.With("AppSettings:RegisterOn", "0").CreateClient();
        var (status, body) = await send(HttpMethod.Post, "/register", new { userName = newPhone() }, client: closed);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Registration is switched off.", message(body));

        var phone = newPhone();
        await registerAndLogIn(phone);
        // The registration inside registerAndLogIn makes this one a duplicate, refused with this
        // message, and register-sms refuses it too.
        Assert.Equal("An account with this username already exists.", message((await send(HttpMethod.Post, "/register", new { userName = phone })).Body));
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Post, "/register-sms", new { userName = phone })).Status);
    }

    [Fact]
    public async Task AMalformedOrEmptyUsernameIsRefused()
    {
        // abc is refused as not a phone number even at login.
        Assert.Equal("The username is not a valid phone number.", message((await logIn("abc", "x")).Body));
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Post, "/register-sms", new { userName = "" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Post, "/forgot-password", new { userName = "12" })).Status);
    }

    [Fact]
    public async Task WrongPasswordsAreCountedAndTheAccountIsSuspendedAfterMoreThanFive()
    {
        var phone = newPhone();
        await send(HttpMethod.Post, "/register", new { userName = phone });
        // Six wrong attempts each give the same wrong-password message; after them even the right
        // password is refused as suspended.
        for (var i = 0; i < 6; i++)
        {
            Assert.Equal("Wrong username or password.", message((await logIn(phone, "WRONG1")).Body));
        }
        Assert.Equal("The account is suspended after too many failed logins.", message((await logIn(phone, _app.Password(phone))).Body));
    }

    [Fact]
    public async Task RefreshRotatesTheTokenAndTheOldOneNoLongerWorks()
    {
        var token = (await registerAndLogIn(newPhone())).GetProperty("refreshToken").GetString();

        // Refreshing with the login's token must return a different token and a new JWT, and
        // reusing the old token afterwards gives 400.
        var (status, body) = await send(HttpMethod.Post, "/refresh-token?token=" + token);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.NotEqual(token, body.GetProperty("data").GetProperty("refreshToken").GetString());
        Assert.NotEmpty(jwtOf(body.GetProperty("data")));
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Post, "/refresh-token?token=" + token)).Status);
    }

    [Fact]
    public async Task RevokedTokenNoLongerRefreshesAndAnUnknownOneIsRefused()
    {
        var login = await registerAndLogIn(newPhone());
        var token = login.GetProperty("refreshToken").GetString();

        // Revoking needs the owner's JWT. Afterwards the token no longer refreshes, and a token
        // the caller does not own gives 401 from the controller's ownership check.
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/revoke-token?token=" + token, jwt: jwtOf(login))).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Post, "/refresh-token?token=" + token)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await send(HttpMethod.Post, "/revoke-token?token=UNKNOWN", jwt: jwtOf(login))).Status);
    }

    [Fact]
    public async Task AnOldInactiveRefreshTokenIsRemovedAtTheNextLogin()
    {
        var phone = newPhone();
        var token = (await registerAndLogIn(phone)).GetProperty("refreshToken").GetString();
        // Backdates the token's creation and revocation by three days so it counts as old and
        // inactive; Db saves the change before the next login.
        _app.Db(db =>
        {
            var old = db.RefreshTokens.Single(x => x.Token == token);
            old.Created = DateTime.UtcNow.AddDays(-3);
            old.Revoked = DateTime.UtcNow.AddDays(-3);
        });

        Assert.Equal(HttpStatusCode.OK, (await logIn(phone, _app.Password(phone))).Status);
        // Only the old token string is checked, so the new token from this login does not affect
        // the assertion.
        _app.Db(db => Assert.False(db.RefreshTokens.Any(x => x.Token == token)));
    }

    [Fact]
    public async Task ForgotPasswordTextsANewPasswordThatLogsIn()
    {
        var phone = newPhone();
        await registerAndLogIn(phone);
        // Saved before forgot-password, because that texts a new password and Password then
        // returns the new one.
        var first = _app.Password(phone);

        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/forgot-password", new { userName = phone })).Status);
        Assert.Equal(HttpStatusCode.OK, (await logIn(phone, _app.Password(phone))).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await logIn(phone, first)).Status);
    }

    [Fact]
    public async Task ValidateResetTokenTextsANewPasswordOnlyForTheRightUnexpiredCode()
    {
        var phone = newPhone();
        await registerAndLogIn(phone);
        var url = "/validate-reset-token?username=" + phone + "&token=";
        // Sets a known code, ABC123, that expired a minute ago, so the first call must report
        // expiry even though the code is right.
        _app.Db(db =>
        {
            var account = db.Accounts.Single(x => x.UserName == phone);
            account.ResetToken = "ABC123";
            account.ResetTokenExpires = DateTime.Now.AddMinutes(-1);
        });
        Assert.Equal("The reset code has expired.", message((await send(HttpMethod.Post, url + "ABC123")).Body));

        // With the expiry moved five minutes ahead, a wrong code is refused with a message, and
        // the right one returns 200 and texts a new password, which then logs in.
        _app.Db(db => db.Accounts.Single(x => x.UserName == phone).ResetTokenExpires = DateTime.Now.AddMinutes(5));
        Assert.Equal("Wrong reset code.", message((await send(HttpMethod.Post, url + "FFFFFF")).Body));
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, url + "ABC123")).Status);
        Assert.Equal(HttpStatusCode.OK, (await logIn(phone, _app.Password(phone))).Status);
    }

    [Fact]
    public async Task UpdateChangesTheContactFields()
    {
        var jwt = jwtOf(await registerAndLogIn(newPhone()));
        // Only email is sent; phone is absent and so is left unchanged by the update mapping.
        var (status, body) = await send(HttpMethod.Put, "/me", new { email = "a@example.com" }, jwt);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("a@example.com", body.GetProperty("data").GetProperty("email").GetString());
    }

    [Fact]
    public async Task UpdateFirebaseUuidStoresIt()
    {
        var jwt = jwtOf(await registerAndLogIn(newPhone()));
        await send(HttpMethod.Put, "/me/firebase?firebaseUUID=fb-42", jwt: jwt);
        Assert.Equal("fb-42", (await send(HttpMethod.Get, "/me", jwt: jwt)).Body.GetProperty("data").GetProperty("firebaseUUID").GetString());
    }

    [Fact]
    public async Task UpdateNotificationSettingsStoresTheFlags()
    {
        var jwt = jwtOf(await registerAndLogIn(newPhone()));
        // Only smsNotification is true, so a mix-up between the fields would show in the three
        // checks.
        await send(HttpMethod.Put, "/me/notifications", new { emailNotification = false, smsNotification = true, pushNotification = false }, jwt);
        var data = (await send(HttpMethod.Get, "/me", jwt: jwt)).Body.GetProperty("data");
        Assert.False(data.GetProperty("emailNotification").GetBoolean());
        Assert.True(data.GetProperty("smsNotification").GetBoolean());
        Assert.False(data.GetProperty("pushNotification").GetBoolean());
    }

    [Fact]
    public async Task TheTextedDeleteCodeDeletesTheAccount()
    {
        var phone = newPhone();
        var jwt = jwtOf(await registerAndLogIn(phone));
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/me/delete-code", jwt: jwt)).Status);

        // The delete code is the last space-separated word of the latest text to this phone.
        var code = _app.LastSms[phone].Split(' ').Last();
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Delete, "/me?code=" + code, jwt: jwt)).Status);
        // After deletion, login reports the account as missing rather than as a wrong password.
        Assert.Equal("Account not found.", message((await logIn(phone, _app.Password(phone))).Body));
    }

    [Fact]
    public async Task AWrongOrExpiredDeleteCodeDeletesNothing()
    {
        var phone = newPhone();
        var jwt = jwtOf(await registerAndLogIn(phone));
        await send(HttpMethod.Post, "/me/delete-code", jwt: jwt);
        // The real code is kept so that the expired case is tried with a correct code.
        var code = _app.LastSms[phone].Split(' ').Last();

        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Delete, "/me?code=WRONG", jwt: jwt)).Status);
        // Moving ResetTokenExpires into the past makes the real delete code count as expired.
        _app.Db(db => db.Accounts.Single(x => x.UserName == phone).ResetTokenExpires = DateTime.Now.AddMinutes(-1));
        Assert.Equal(HttpStatusCode.BadRequest, (await send(HttpMethod.Delete, "/me?code=" + code, jwt: jwt)).Status);
        // me still answers 200, showing that neither refused delete removed the account.
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Get, "/me", jwt: jwt)).Status);
    }

    [Fact]
    public async Task AdminCreatesAnAccountWhoseTextedPasswordLogsIn()
    {
        var phone = newPhone();
        // Admin creation takes a username and a role, and the account gets its password by text,
        // as with self-registration.
        var (status, body) = await send(HttpMethod.Post, "", new { userName = phone, role = "User" }, _app.AdminJwt);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("User", body.GetProperty("data").GetProperty("role").GetString());
        Assert.Equal(HttpStatusCode.OK, (await logIn(phone, _app.Password(phone))).Status);
    }

    [Fact]
    public async Task AdminLooksAccountsUpByIdAndUsername()
    {
        var phone = newPhone();
        await registerAndLogIn(phone);
        int id = 0;
        string guid = null;
        // Reads the id and guid straight from the database, then checks that the three admin
        // lookups all report the same guid.
        _app.Db(db =>
        {
            var account = db.Accounts.Single(x => x.UserName == phone);
            id = account.Id;
            guid = account.UserGuid.ToString();
        });

        Assert.Equal(guid, (await send(HttpMethod.Get, "/" + id, jwt: _app.AdminJwt)).Body.GetProperty("data").GetProperty("userGuid").GetString());
        // The guid lookup returns the guid itself as data rather than an account object.
        Assert.Equal(guid, (await send(HttpMethod.Get, "/guid?username=" + phone, jwt: _app.AdminJwt)).Body.GetProperty("data").GetString());
        Assert.Equal(guid, (await send(HttpMethod.Get, "/by-username?username=" + phone, jwt: _app.AdminJwt)).Body.GetProperty("data").GetProperty("userGuid").GetString());
    }

    [Fact]
    public async Task AUserTokenIsRefusedOnAdminActionsAndNoTokenOnSignedInOnes()
    {
        var jwt = jwtOf(await registerAndLogIn(newPhone()));
        // A signed-in user on an Admin route gets 403, while a request with no token gets 401:
        // authenticated but not allowed versus not authenticated.
        Assert.Equal(HttpStatusCode.Forbidden, (await send(HttpMethod.Post, "", new { userName = newPhone(), role = "Admin" }, jwt)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await send(HttpMethod.Get, "/by-username?username=" + AppFixture.AdminPhone, jwt: jwt)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await send(HttpMethod.Get, "/me")).Status);
    }

    [Fact]
    public async Task EmailRegistrationMailsTheVerificationCodeAndAVerifiedAccountLogsIn()
    {
        // A second app that registers with email, where the username is an address and the
        // password is given in the request rather than texted.
        var email = _app.With("AppSettings:RegisterWith", "email").CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/register", new { userName = "a@b.c", password = "secret" }, client: email)).Status);
        // Both accounts use the same password, so differing hashes show the random per-hash salt.
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/register", new { userName = "d@e.f", password = "secret" }, client: email)).Status);
        string token = null;
        var hashes = new List<string>();
        _app.Db(db =>
        {
            var account = db.Accounts.Single(x => x.UserName == "a@b.c");
            token = account.VerificationToken;
            account.Verified = DateTime.UtcNow; // as a verification of the mailed code would
            // Only these two usernames contain @, so the list holds exactly their two hashes.
            hashes = db.Accounts.Where(x => x.UserName.Contains("@")).Select(x => x.PasswordHash).ToList();
        });
        // The mail captured by the SMTP listener must contain the stored verification code.
        Assert.Contains(token, _app.Mails.First(x => x.Contains("To: a@b.c")));
        Assert.NotEqual(hashes[0], hashes[1]);

        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Post, "/authenticate", new { userName = "a@b.c", password = "secret" }, client: email)).Status);
        // An Admin JWT issued by the first app is accepted here, because this app inherits the
        // same Secret.
        Assert.Equal(HttpStatusCode.OK, (await send(HttpMethod.Get, "/by-username?username=a@b.c", jwt: _app.AdminJwt, client: email)).Status);
    }
}
