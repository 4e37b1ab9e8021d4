using System.Globalization;
using Shared.Branches;

namespace MobApp.Utilities;

/// <summary>
/// Reads a member code shaped "BranchCode/Suffix" and builds the line shown under it. The suffix
/// is a hundreds band for sex and role (100 man traveler, 200 woman companion, 300 woman
/// traveler, 400 man companion) plus the legion number 0..32, e.g. "12/305" is a traveler of
/// legion 5 in branch 12. "A/60" (no legion) and any other shape give an empty subtitle.
/// </summary>
public static class LegionSubtitleHelper
{
    public static string Build(string memberCode, List<BranchList>? branches, string? branchName = null, int branchCode = 0)
    {
        if (!TryParseLegionFromMemberCode(memberCode, out var parsedBranchCode, out var legionNumber))
            return string.Empty;

        // A branch chosen on screen names its own code when the list does not hold it.
        string name = TryFindByBranchCode(branches, parsedBranchCode, out var branch)
            ? branch!.branchName
            : parsedBranchCode == branchCode && !string.IsNullOrWhiteSpace(branchName)
                ? branchName
                : parsedBranchCode.ToString(CultureInfo.InvariantCulture);

        int suffix = int.Parse(memberCode.Split('/')[1].Trim(), CultureInfo.InvariantCulture);
        string role = suffix / 100 is 1 or 3 ? "مسافر" : "همسفر";

        return $"{role} لژیون {legionNumber} - نمایندگی {name}";
    }

    /// <summary>
    /// True for a code of two numbers split by '/', whose suffix falls in one of the four bands;
    /// gives the branch code and the legion number.
    /// </summary>
    public static bool TryParseLegionFromMemberCode(string? memberCode, out int branchCode, out int legionNumber)
    {
        branchCode = 0;
        legionNumber = 0;
        if (string.IsNullOrWhiteSpace(memberCode))
            return false;

        var parts = memberCode.Split('/');
        if (parts.Length != 2
            || !TryParseBranchCode(parts[0], out var branch)
            || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var suffix))
            return false;

        int band = suffix / 100;
        int legion = suffix % 100;
        if (band is < 1 or > 4 || legion > 32)
            return false;

        branchCode = branch;
        legionNumber = legion;
        return true;
    }

    public static bool TryFindByBranchCode(List<BranchList>? branches, int branchCode, out BranchList? branch)
    {
        branch = branches?.FirstOrDefault(b => TryParseBranchCode(b.branchCode, out var code) && code == branchCode);
        return branch is not null;
    }

    /// <summary>The branch's name from the list, or its code as text when the list does not hold it.</summary>
    public static string ResolveBranchName(List<BranchList>? branches, int branchCode)
    {
        return TryFindByBranchCode(branches, branchCode, out var branch) && !string.IsNullOrWhiteSpace(branch!.branchName)
            ? branch.branchName
            : branchCode.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Branch codes come as text; Persian digits are read as well, and only a positive number counts.</summary>
    public static bool TryParseBranchCode(string? branchCode, out int code)
    {
        code = 0;
        if (string.IsNullOrWhiteSpace(branchCode))
            return false;

        return int.TryParse(InputHelper.ConvertToEnglishNumbers(branchCode.Trim()), NumberStyles.None, CultureInfo.InvariantCulture, out code)
            && code > 0;
    }
}
