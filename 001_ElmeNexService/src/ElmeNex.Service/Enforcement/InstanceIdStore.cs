/*
 * Keeps a JSON file listing disabled device instance ids, each with the device class it had when
 * disabled, if known. Every public method takes one lock, reads the whole file, and for changes
 * rewrites the whole list through a temporary file. Read returns null only when the file exists
 * but an I/O or access error stopped it, and Add and Remove then leave the file alone. Other parse
 * failures yield an empty list. Ids compare without regard to letter case.
 */
using System.Text.Json;
using ElmeNex.Core.Models;
using Microsoft.Extensions.Logging;

namespace ElmeNex.Service.Enforcement;

/// <summary>
/// Отключенный носитель.
/// </summary>
/// <param name="InstanceId">Где стоит — так его будут искать при разблокировке.</param>
/// <param name="Class">Какого типа был, чтобы заметить, если его подставили другим.</param>
public sealed record DisabledNode(string InstanceId, DeviceClass? Class);

/// <summary>
/// Список отключённых узлов, хранимый в файле JSON.
/// </summary>
public sealed class InstanceIdStore
{
    private readonly string _path;
    private readonly ILogger _logger;
    /// <summary>
    /// The lock covers only calls on this instance; another instance or process using the same path
    /// is not serialized by it.
    /// </summary>
    private readonly object _gate = new();

    public InstanceIdStore(string path, ILogger logger)
    {
        _path = path;
        _logger = logger;
    }

    /// <summary>Только идентификаторы.</summary>
    public IReadOnlyList<string> ReadAll()
    {
        lock (_gate)
        {
            // An unreadable file (null from Read) looks the same to callers as an empty list.
            return (Read() ?? new List<DisabledNode>()).Select(e => e.InstanceId).ToList();
        }
    }

    /// <summary>Записи целиком.</summary>
    public IReadOnlyList<DisabledNode> ReadEntries()
    {
        lock (_gate)
        {
            return Read() ?? new List<DisabledNode>();
        }
    }

    /// <summary>Тип, с которым узел был отключён; null — узла нет или тип не записан.</summary>
    public DeviceClass? TryReadClass(string instanceId)
    {
        lock (_gate)
        {
            return Read()?.FirstOrDefault(e => Same(e.InstanceId, instanceId))?.Class;
        }
    }

    /// <summary>
    /// Добавляет узел. Уже записанному узлу тип обновляется, только если
    /// передан новый.
    /// </summary>
    public void Add(string instanceId, DeviceClass? deviceClass = null)
    {
        lock (_gate)
        {
            var all = Read();
            // Returning here keeps an unreadable file from being replaced by a list holding only
            // this node.
            if (all is null) return;

            var index = all.FindIndex(e => Same(e.InstanceId, instanceId));
            if (index < 0)
            {
                all.Add(new DisabledNode(instanceId, deviceClass));
                Write(all);
                return;
            }

            // Example: the entry is stored as Flash. Add(id, null) or Add(id, Flash) writes
            // nothing, while Add(id, Token) replaces the class and rewrites the file.
            if (deviceClass is null || all[index].Class == deviceClass) return;

            all[index] = all[index] with { Class = deviceClass };
            Write(all);
        }
    }

    public void Remove(string instanceId)
    {
        lock (_gate)
        {
            var all = Read();
            // Nothing is written when no entry matched, so a failed or empty read never rewrites
            // the file.
            if (all is null || all.RemoveAll(e => Same(e.InstanceId, instanceId)) == 0) return;

            Write(all);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clear does not read first, so it replaces even a file that Read could not open.
            Write(new List<DisabledNode>());
        }
    }

    /// <summary>null — файл есть, но не прочитан: записывать поверх него нельзя.</summary>
    private List<DisabledNode>? Read()
    {
        try
        {
            // A missing file is a valid empty state, unlike a read error.
            if (!File.Exists(_path)) return new List<DisabledNode>();

            using var document = JsonDocument.Parse(File.ReadAllText(_path));
            // A root that is not an array is treated as empty, so the next Add replaces it.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return new List<DisabledNode>();

            var result = new List<DisabledNode>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Запись может быть просто строкой с идентификатором
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } plain)
                {
                    result.Add(new DisabledNode(plain, null));
                    continue;
                }

                // Objects without an "id" are skipped. An unrecognised or missing "class" becomes
                // a null class.
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("id", out var idElement)
                    && idElement.GetString() is { } id)
                {
                    var deviceClass = item.TryGetProperty("class", out var classElement)
                        ? ParseClass(classElement.GetString())
                        : null;
                    result.Add(new DisabledNode(id, deviceClass));
                }
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось прочитать список отключённых узлов {Path}", _path);
            // Only I/O and access errors give null. A parse error gives an empty list, which a
            // later Add overwrites.
            return e is IOException or UnauthorizedAccessException ? null : new List<DisabledNode>();
        }
    }

    private void Write(List<DisabledNode> all)
    {
        try
        {
            // Creates the parent folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Both keys are always written; a null class is written as JSON null, which Read turns
            // back into null.
            var rows = all
                .Select(e => new Dictionary<string, string?>
                {
                    ["id"] = e.InstanceId,
                    ["class"] = ClassName(e.Class),
                })
                .ToList();

            // Через временный файл, чтобы не оставить список недописанным
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(rows));
            // The overwriting move swaps the list in one step; a failure before it leaves the old
            // list in place.
            File.Move(temp, _path, true);
        }
        catch (Exception e)
        {
            // Failures are only logged, so callers are not told that the change was not saved.
            _logger.LogError(e, "Не удалось сохранить список отключённых узлов {Path}", _path);
        }
    }

    private static string? ClassName(DeviceClass? value) => value switch
    {
        DeviceClass.Flash => "flash",
        DeviceClass.ExternalHdd => "external_hdd",
        DeviceClass.Token => "token",
        DeviceClass.Other => "other",
        DeviceClass.Unknown => "unknown",
        _ => null,
    };

    private static DeviceClass? ParseClass(string? value) => value switch
    {
        "flash" => DeviceClass.Flash,
        "external_hdd" => DeviceClass.ExternalHdd,
        "token" => DeviceClass.Token,
        "other" => DeviceClass.Other,
        "unknown" => DeviceClass.Unknown,
        _ => null,
    };

    /// <summary>
    /// Ids differing only in letter case count as one entry.
    /// </summary>
    private static bool Same(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Результат попытки размонтировать тома носителя.
/// </summary>
/// <param name="Requested">Сколько томов нужно было отцепить</param>
/// <param name="Dismounted">Сколько из них отцеплено</param>
/// <param name="LastError">Почему не все — для журнала</param>
public sealed record DismountReport(int Requested, int Dismounted, string? LastError);
