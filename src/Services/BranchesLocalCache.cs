using System.Text.Json;
using Microsoft.Maui.Storage;
using MobApp.Utilities;
using Shared.Branches;

namespace MobApp.Services;

/// <summary>
/// The branch list last fetched from api/Branches, kept in memory and in one JSON file under the
/// app data directory, so the legion subtitle can be built without a network call.
/// </summary>
public static class BranchesLocalCache
{
    private const string FileName = "branches_local_cache.json";

    private static readonly object Gate = new();
    private static List<BranchList>? _branches;

    private static string FilePath => Path.Combine(FileSystem.Current.AppDataDirectory, FileName);

    /// <summary>True when the list holds at least one branch whose code parses as a number.</summary>
    public static bool HasBranchCodes(List<BranchList>? branches)
    {
        return branches is { Count: > 0 }
            && branches.Any(b => LegionSubtitleHelper.TryParseBranchCode(b.branchCode, out _));
    }

    public static void Set(List<BranchList> branches)
    {
        lock (Gate)
        {
            _branches = branches.ToList();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_branches));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The list held in memory, otherwise the one on disk; null when neither exists.</summary>
    public static List<BranchList>? TryLoadFromDisk()
    {
        lock (Gate)
        {
            if (_branches is not null)
                return _branches.ToList();

            try
            {
                if (!File.Exists(FilePath))
                    return null;

                _branches = JsonSerializer.Deserialize<List<BranchList>>(File.ReadAllText(FilePath));
                return _branches?.ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _branches = null;
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
