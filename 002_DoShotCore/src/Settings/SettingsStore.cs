/*
 * Loads and saves user settings as camel-cased, indented JSON under the local application data
 * folder. Load reads the file, then runs Sanitize to clamp the task window size and clear
 * non-finite positions. It then runs Migrate to upgrade older schema versions, and writes the
 * result back only when a migration happened. Save sanitizes again before writing, so stored
 * values stay in range on both paths.
 */
using System.Text.Json;

namespace DoShot.Core.Settings;

/// <summary>设置存储（含旧版设置自动迁移）。</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            // A missing file yields defaults without creating the file.
            if (!File.Exists(SettingsPath))
            {
                return new UserSettings();
            }
            // A JSON null literal deserializes to null, hence the fallback to fresh defaults.
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new UserSettings();
            Sanitize(settings);
            if (Migrate(settings))
            {
                try
                {
                    Save(settings);
                }
                catch
                {
                    // A failed write-back (file locked or read-only) keeps the loaded settings;
                    // the migration runs again on the next load.
                }
            }
            return settings;
        }
        catch
        {
            // Any read or parse failure, including a corrupt file, silently falls back to
            // defaults.
            return new UserSettings();
        }
    }

    /// <summary>自动迁移旧版设置内容（加载时调用）。</summary>
    private static bool Migrate(UserSettings settings)
    {
        // Only files that stored a version below 5 are migrated; a file without the property keeps
        // the initializer's 5 and is left alone.
        if (settings.SchemaVersion >= 5)
        {
            return false;
        }

        settings.AllowCloudOcr = false;
        settings.SchemaVersion = 5;
        return true;
    }

    public static void Save(UserSettings settings)
    {
        Sanitize(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    private static void Sanitize(UserSettings settings)
    {
        settings.TaskTodoWidth = FiniteOr(settings.TaskTodoWidth, 340, 280, 900);
        settings.TaskTodoHeight = FiniteOr(settings.TaskTodoHeight, 420, 280, 1200);
        if (settings.TaskTodoLeft is { } left && (double.IsNaN(left) || double.IsInfinity(left)))
        {
            settings.TaskTodoLeft = null;
        }

        if (settings.TaskTodoTop is { } top && (double.IsNaN(top) || double.IsInfinity(top)))
        {
            settings.TaskTodoTop = null;
        }
    }

    /// <summary>
    /// NaN, infinity or values below min become the fallback, and values above max are capped; for
    /// example, a width of 200 becomes 340 and a width of 1000 becomes 900.
    /// </summary>
    private static double FiniteOr(double value, double fallback, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min)
        {
            return fallback;
        }

        return Math.Min(max, value);
    }
}
