namespace ElmeNex.Core.Updates;

/// <summary>Итог проверки обновлений. Выпуск известен и при UpToDate: окно его показывает.</summary>
public sealed record UpdateCheckResult(UpdateOutcome Outcome, ReleaseManifest? Release, string? Error)
{
    public bool IsAvailable => Outcome == UpdateOutcome.Available;
}

/// <summary>Итог скачивания пакета: путь к сверенному файлу либо причина отказа.</summary>
public sealed record DownloadResult(string? Path, string? Error);
