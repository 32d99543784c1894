/*
 * Stored refresh token tied to an account through AccountId, recording who created, revoked or
 * replaced it.
 */
namespace WebApi.Entities;

public class RefreshToken
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Token { get; set; }
    public DateTime Expires { get; set; }
    public DateTime? Created { get; set; }
    public string CreatedByIp { get; set; }
    public DateTime? Revoked { get; set; }
    public string RevokedByIp { get; set; }
    public string ReplacedByToken { get; set; }
    /// <summary>
    /// Compared with UtcNow, so Expires must be held in UTC.
    /// </summary>
    public bool IsActive => Revoked == null && DateTime.UtcNow < Expires;
}
