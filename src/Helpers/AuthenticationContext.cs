/*
 * EF Core context over the account and refresh-token tables; Program points it at SQLite and
 * creates the schema at startup.
 */
using Microsoft.EntityFrameworkCore;
using WebApi.Entities;

namespace WebApi.Helpers;

public class AuthenticationContext : DbContext
{
    public AuthenticationContext(DbContextOptions<AuthenticationContext> options) : base(options)
    {
    }

    public DbSet<Account> Accounts { get; set; }
    public DbSet<RefreshToken> RefreshTokens { get; set; }
}
