/*
 * Starts the web API. It binds AppSettings, registers the SQLite context, AutoMapper and the
 * scoped account, email and SMS services, and sets up JWT bearer checks. It then creates the
 * database if needed and maps the controllers.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using WebApi.Helpers;
using WebApi.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
builder.Services.AddDbContext<AuthenticationContext>(x => x.UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddAutoMapper(typeof(AutoMapperProfile));
builder.Services.AddLocalization();
builder.Services.AddScoped<IAccountService, AccountService>();
builder.Services.AddScoped<IEmailService, EmailService>();
builder.Services.AddScoped<ISmsService, SmsService>();
builder.Services.AddControllers();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(x =>
{
    // Keeps claim names as issued, so the controller finds guid and authorization finds role.
    x.MapInboundClaims = false;
    x.TokenValidationParameters = new TokenValidationParameters
    {
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(builder.Configuration["AppSettings:Secret"])),
        ValidateIssuer = false,
        ValidateAudience = false,
        RoleClaimType = "role"
    };
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables from the context when the database is new, before any
    // request is served.
    scope.ServiceProvider.GetRequiredService<AuthenticationContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
