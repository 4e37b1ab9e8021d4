/*
 * Holds the signed-in user's profile in memory, along with a legion subtitle derived from the
 * member code and the branches cached on disk. SetUser and RefreshLegionSubtitle rebuild the
 * subtitle. UpdateLegionSubtitle overrides it and persists it. ClearUser wipes both the fields and
 * the persisted subtitle store.
 */
using MobApp.Utilities;

namespace MobApp.Services;

class UserService : IUserService
{
    public int UserId { get; private set; }
    public string UserTitle { get; private set; }
    public string? UserName { get; private set; }
    public int UserCredit { get; private set; }
    public string UserMemberCode { get; private set; }
    public string LegionSubtitle { get; private set; } = string.Empty;

    /// <summary>
    /// UserName becomes an empty string here, not null.
    /// </summary>
    public void ClearUser()
    {
        UserId = 0;
        UserTitle = string.Empty;
        UserCredit = 0;
        UserMemberCode = string.Empty;
        UserName = string.Empty;
        LegionSubtitle = string.Empty;
        LegionSubtitleStore.Clear();
    }

    public void SetUser(int id, string title, int credit, string userMemberCode, string userName)
    {
        UserId = id;
        UserTitle = title;
        UserCredit = credit;
        UserMemberCode = userMemberCode;
        UserName = userName;
        LegionSubtitle = ResolveLegionSubtitle(userMemberCode);
    }

    public void UpdateCredit(int credit)
    {
        UserCredit = credit;
    }

    /// <summary>
    /// Does not rebuild the subtitle; call RefreshLegionSubtitle afterwards if the subtitle should
    /// follow the new code.
    /// </summary>
    public void UpdateMemberCode(string memberCode)
    {
        UserMemberCode = memberCode;
    }

    /// <summary>
    /// Saves under the current member code, so update the member code first when both change.
    /// </summary>
    public void UpdateLegionSubtitle(string subtitle)
    {
        LegionSubtitle = subtitle;
        LegionSubtitleStore.Save(UserMemberCode, subtitle);
    }

    public void RefreshLegionSubtitle()
    {
        LegionSubtitle = ResolveLegionSubtitle(UserMemberCode);
    }
    
    /// <summary>
    /// Always returns the built subtitle, but persists it only when the member code yields no
    /// legion code or when that code matches a cached branch. A parsed code with no matching branch
    /// is returned without being saved.
    /// </summary>
    private static string ResolveLegionSubtitle(string memberCode)
    {
        var branches = BranchesLocalCache.TryLoadFromDisk();
        var subtitle = LegionSubtitleHelper.Build(memberCode, branches);
        if (!LegionSubtitleHelper.TryParseLegionFromMemberCode(memberCode, out var parsedCode, out _))
        {
            LegionSubtitleStore.Save(memberCode, subtitle);
            return subtitle;
        }

        if (LegionSubtitleHelper.TryFindByBranchCode(branches, parsedCode, out _))
        {
            LegionSubtitleStore.Save(memberCode, subtitle);
            return subtitle;
        }

        return subtitle;
    }
}
