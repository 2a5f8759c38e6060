using System.IO;
using System.Text.Json;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using Microsoft.Win32;

namespace ElmeNex.Admin;

/// <summary>
/// Параметры администратора: где лежит политика и где журнал. Основным источником служит реестр, куда
/// их записала установка; файл appsettings.json рядом с программой оставлен резервным источником.
/// </summary>
public sealed class AdminOptions
{
    private const string SettingsFile = "appsettings.json";
    private const string RegistryKeyPath = @"SOFTWARE\ElmeNex";

    /// <summary>Путь к файлу политики.</summary>
    public string PolicyPath { get; set; } = PolicyStore.PlaceholderPath;

    /// <summary>Разрешена ли автоматическая проверка новых выпусков.</summary>
    public bool CheckUpdates { get; set; } = true;

    /// <summary>Папка журнала: <c>%ProgramData%\DrasaLio USB\logs</c>.</summary>
    public string LogDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductInfo.FolderName, "logs");

    /// <summary>Загружает параметры: реестр, затем файл рядом с программой, иначе значения по умолчанию.</summary>
    public static AdminOptions Load()
    {
        // The settings file is consulted only when the registry gives no policy path. The update
        // check comes only from the registry and defaults to enabled.
        var options = Load(TryReadInstalledPolicyPath(), Path.Combine(AppContext.BaseDirectory, SettingsFile));
        options.CheckUpdates = TryReadInstalledUpdateCheck() ?? true;
        return options;
    }

    /// <summary>Чистая основа загрузки без чтения реестра: путь из реестра главнее, отсутствующий файл — не ошибка.</summary>
    internal static AdminOptions Load(string? installedPolicyPath, string settingsPath)
    {
        var options = new AdminOptions();
        // A registry path wins outright, and the settings file is not even opened.
        if (!string.IsNullOrEmpty(installedPolicyPath))
        {
            options.PolicyPath = installedPolicyPath;
            return options;
        }

        try
        {
            // A missing file is a normal case, so the defaults are kept.
            if (!File.Exists(settingsPath))
            {
                return options;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // Expected shape: {"ElmeNex": {"PolicyPath": "..."}}. A non-string value makes
            // GetString throw, which the catch below turns into the defaults.
            if (document.RootElement.TryGetProperty("ElmeNex", out var section)
                && section.TryGetProperty("PolicyPath", out var policyPath))
            {
                var value = policyPath.GetString();
                // An empty string keeps the placeholder path.
                if (!string.IsNullOrEmpty(value))
                {
                    options.PolicyPath = value;
                }
            }
        }
        catch (Exception)
        {
            // нечитаемые параметры не должны мешать окну открыться
        }

        return options;
    }

    /// <summary>Путь к политике из реестра; <c>null</c>, если его нет или реестр не читается.</summary>
    private static string? TryReadInstalledPolicyPath()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            var value = key?.GetValue("PolicyPath") as string;
            // An empty value counts as absent, so the file fallback still applies.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Разрешение автопроверки из реестра. <c>false</c> — значение «0», иначе <c>true</c>.
    /// <c>null</c> — значения нет, оно другого типа или реестр не читается.
    /// </summary>
    private static bool? TryReadInstalledUpdateCheck()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            var value = key?.GetValue("UpdateCheck");
            // A string "0" (spaces trimmed) or a numeric 0 disables checks, and other strings or
            // ints enable them. Other value kinds give null, and the caller then uses the default.
            return value switch
            {
                string text => !string.Equals(text.Trim(), "0", StringComparison.Ordinal),
                int number => number != 0,
                _ => null,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
