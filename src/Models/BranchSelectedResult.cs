namespace MobApp.Models;

public class BranchSelectedResult
{
    /// <summary>
    /// The branch picked in SelectBranch; BranchCode is the parsed numeric code that starts a
    /// member code.
    /// </summary>
    public int BranchId { get; set; }
    public int BranchCode { get; set; }
    public string BranchName { get; set; } = string.Empty;
}
