/*
 * Record of one signed-in session as TokenStorage saves it; ExpiresAt is in UTC.
 */
using System;

namespace X3FTester.Services;

public class StoredTokens
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? IdToken { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string? UserEmail { get; set; }
    public string? UserId { get; set; }
}
