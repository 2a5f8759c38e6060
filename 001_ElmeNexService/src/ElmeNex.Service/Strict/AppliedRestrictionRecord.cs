using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElmeNex.Core.Strict;

namespace ElmeNex.Service.Strict;

/// <summary>
/// What the worker last wrote to the policy branch. Lives apart from
/// <see cref="IRestrictionStore"/> on purpose: that interface carries only what
/// is properly there, and this is a ElmeNex file the way the backups are.
/// </summary>
public sealed class AppliedRestrictionRecord
{
    public const string FileName = "restrictions-applied.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public AppliedRestrictionRecord(string directory)
    {
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>
    /// null when none exists, or when it cannot be read.
    /// </summary>
    public RestrictionState? Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
            // Literal JSON null yields a null DTO; absent arrays read as empty lists rather than
            // null.
            return dto is null
                ? null
                : new RestrictionState(
                    dto.Enabled,
                    dto.AllowedInstanceIds ?? [],
                    dto.DeniedDeviceIds ?? []);
        }
        catch (Exception)
        {
            // Unreadable and malformed files are reported exactly like a missing one, so callers
            // cannot tell the cases apart.
            return null;
        }
    }

    public void Write(RestrictionState state)
    {
        // Creates the directory so the first write succeeds when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

        // Rename, not write-in-place: a half-written JSON here loses track of
        // what the worker owns in the registry.
        var temp = _path + ".tmp";
        File.WriteAllText(
            temp,
            JsonSerializer.Serialize(
                new Dto
                {
                    Enabled = state.Enabled,
                    AllowedInstanceIds = state.AllowedInstanceIds.ToList(),
                    DeniedDeviceIds = state.DeniedDeviceIds.ToList()
                },
                Options));

        // The temp file is complete before the rename; overwrite is needed because a previous
        // record normally exists already.
        File.Move(temp, _path, overwrite: true);
    }

    // Kept private because nothing outside this class should know the wire shape.
    private sealed class Dto
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("allowed_instance_ids")]
        public List<string>? AllowedInstanceIds { get; set; }

        [JsonPropertyName("denied_device_ids")]
        public List<string>? DeniedDeviceIds { get; set; }
    }
}
