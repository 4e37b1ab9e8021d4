using Microsoft.Maui.Storage;

namespace MobApp.Services;

/// <summary>
/// The legion subtitle last shown for a member code, kept in Preferences under a key that holds
/// the member code.
/// </summary>
public static class LegionSubtitleStore
{
    private const string KeyPrefix = "legion_subtitle:";
    private const string KeysKey = "legion_subtitle_keys";

    public static void Save(string memberCode, string subtitle)
    {
        if (string.IsNullOrWhiteSpace(memberCode))
            return;

        var key = KeyPrefix + memberCode.Trim();
        Preferences.Default.Set(key, subtitle ?? string.Empty);

        var keys = Preferences.Default.Get(KeysKey, string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (!keys.Contains(key))
        {
            keys.Add(key);
            Preferences.Default.Set(KeysKey, string.Join('\n', keys));
        }
    }

    public static void Clear()
    {
        foreach (var key in Preferences.Default.Get(KeysKey, string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Preferences.Default.Remove(key);
        Preferences.Default.Remove(KeysKey);
    }
}
