using System.Text.Json;
using Microsoft.Maui.Storage;
using Shared.Auth;

namespace MobApp.Services;

/// <summary>
/// The last profile the server returned, kept as JSON in Preferences so a start without a
/// connection can restore the member.
/// </summary>
public static class LastKnownProfileStore
{
    private const string PreferenceKey = "last_known_profile";

    public static void Save(AuthUserDTO profile)
    {
        Preferences.Default.Set(PreferenceKey, JsonSerializer.Serialize(profile));
    }

    public static AuthUserDTO? Load()
    {
        var json = Preferences.Default.Get(PreferenceKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<AuthUserDTO>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void Clear()
    {
        Preferences.Default.Remove(PreferenceKey);
    }
}
