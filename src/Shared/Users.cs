using System.Text.Json.Serialization;

namespace Shared.Users;

/// <summary>Gives the id of the device, which the server uses to limit one-time-code requests.</summary>
public interface IDeviceService
{
    string GetDeviceId();
}

public class ExistsUserName
{
    [JsonPropertyName("userName")] public string UserName { get; set; } = string.Empty;
}

/// <summary>Sign-in one-time code: Code "0" asks for a new code, any other value is checked.</summary>
public class VerificationCodeCheckAndUpdate
{
    [JsonPropertyName("phoneNumber")] public string PhoneNumber { get; set; } = string.Empty;
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("time")] public DateTime Time { get; set; }
}

public class IsVerifyUser
{
    [JsonPropertyName("systemUserName")] public string SystemUserName { get; set; } = string.Empty;
}

/// <summary>Registration one-time code: OtpCode "0" asks for a new code, any other value is checked.</summary>
public class UserOtpRequests
{
    [JsonPropertyName("phone")] public string Phone { get; set; } = string.Empty;
    [JsonPropertyName("otpCode")] public string OtpCode { get; set; } = string.Empty;
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
}

/// <summary>Sign-up request (api/Users/SignupUser).</summary>
public class User
{
    [JsonPropertyName("systemUserTitle")] public string SystemUserTitle { get; set; } = string.Empty;
    [JsonPropertyName("systemUserName")] public string SystemUserName { get; set; } = string.Empty;
    [JsonPropertyName("systemUserPassword")] public string SystemUserPassword { get; set; } = string.Empty;
    [JsonPropertyName("systemUserMemberCode")] public string SystemUserMemberCode { get; set; } = string.Empty;
    [JsonPropertyName("verificationCode")] public string VerificationCode { get; set; } = string.Empty;
    [JsonPropertyName("verificationCodeDateTime")] public DateTime VerificationCodeDateTime { get; set; }
    [JsonPropertyName("isVerified")] public bool IsVerified { get; set; }
    [JsonPropertyName("userCredit")] public int UserCredit { get; set; }
}
