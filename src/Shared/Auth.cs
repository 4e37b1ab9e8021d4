using System.Text.Json.Serialization;

namespace Shared.Auth;

/// <summary>
/// Unset fields are sent as empty strings rather than null.
/// </summary>
public class LoginRequest
{
    [JsonPropertyName("userName")] public string UserName { get; set; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; set; } = string.Empty;
}

/// <summary>Profile of the signed-in user (GET api/users/getProfile).</summary>
public class AuthUserDTO
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("userTitle")] public string UserTitle { get; set; } = string.Empty;
    [JsonPropertyName("userCredit")] public int UserCredit { get; set; }
    [JsonPropertyName("userMemberCode")] public string UserMemberCode { get; set; } = string.Empty;
    [JsonPropertyName("userName")] public string UserName { get; set; } = string.Empty;
}

/// <summary>Reply of isVerifyUser and SignupUser: a token and the user, or a refusal message.</summary>
public class AuthResponse
{
    /// <summary>
    /// Token and the user fields only carry meaning when IsSuccess is true; on refusal, Message
    /// holds the reason.
    /// </summary>
    [JsonPropertyName("isSuccess")] public bool IsSuccess { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string? Message { get; set; }
    /// <summary>
    /// These lower-case properties bind to the same JSON names as AuthUserDTO, so both types read
    /// the same user fields from a reply.
    /// </summary>
    [JsonPropertyName("userId")] public int userId { get; set; }
    [JsonPropertyName("userTitle")] public string userTitle { get; set; } = string.Empty;
    [JsonPropertyName("userCredit")] public int userCredit { get; set; }
    [JsonPropertyName("userMemberCode")] public string userMemberCode { get; set; } = string.Empty;
    [JsonPropertyName("userName")] public string userName { get; set; } = string.Empty;
}
