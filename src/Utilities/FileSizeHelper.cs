using System.Globalization;

namespace MobApp.Utilities;

public static class FileSizeHelper
{
    /// <summary>Bytes as B, KB, MB or GB (1024 steps), one decimal from KB up, e.g. 5 MB as "5.0 MB".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{Math.Max(0, bytes)} B";

        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);

        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
