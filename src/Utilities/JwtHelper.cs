using System.Text;
using System.Text.Json;

namespace MobApp.Utilities;

/// <summary>
/// Reads claims from a JWT payload without validating it: user id from "sub" (or "nameid"),
/// user name from "unique_name".
/// </summary>
public static class JwtHelper
{
    public static int? GetUserId(string jwt)
    {
        var value = GetClaim(jwt, "sub") ?? GetClaim(jwt, "nameid");
        return int.TryParse(value, out var id) ? id : null;
    }

    public static string? GetUserName(string jwt) => GetClaim(jwt, "unique_name");

    private static string? GetClaim(string jwt, string name)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2)
                return null;

            using var doc = JsonDocument.Parse(DecodeBase64Url(parts[1]));
            if (!doc.RootElement.TryGetProperty(name, out var claim))
                return null;

            return claim.ValueKind switch
            {
                JsonValueKind.String => claim.GetString(),
                JsonValueKind.Number => claim.GetRawText(),
                // A claim given more than once comes as an array; the first value is used.
                JsonValueKind.Array when claim.GetArrayLength() > 0 => claim[0].ValueKind == JsonValueKind.String
                    ? claim[0].GetString()
                    : claim[0].GetRawText(),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    private static byte[] DecodeBase64Url(string segment)
    {
        var base64 = segment.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
