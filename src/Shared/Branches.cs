using System.Text.Json.Serialization;

namespace Shared.Branches;

/// <summary>Row of GET api/Branches. branchCode is numeric text.</summary>
public class BranchList
{
    [JsonPropertyName("branchId")] public int branchId { get; set; }
    [JsonPropertyName("branchName")] public string branchName { get; set; } = string.Empty;
    [JsonPropertyName("branchCode")] public string? branchCode { get; set; }
}

/// <summary>Contact and location of one branch (GET api/Branches/{id}).</summary>
public class BranchDetail
{
    [JsonPropertyName("branchName")] public string BranchName { get; set; } = string.Empty;
    [JsonPropertyName("branchPhoneNumber")] public string BranchPhoneNumber { get; set; } = string.Empty;
    [JsonPropertyName("latitude")] public double? Latitude { get; set; }
    [JsonPropertyName("longitude")] public double? Longitude { get; set; }
}
