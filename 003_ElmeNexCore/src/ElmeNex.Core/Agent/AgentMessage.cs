using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeNex.Core.Agent;

/// <summary>
/// Agent message types.
///
/// The string values are part of the channel protocol and cannot be changed.
/// </summary>
public static class AgentMessageKind
{
    public const string Attached = "attached";
    public const string Detached = "detached";
    public const string ApplyFailed = "apply_failed";

    public static bool IsKnown(string kind)
        => kind is Attached or Detached or ApplyFailed;
}

/// <summary>
/// Agent message: what event occurred and what action was taken regarding the device.
///
/// All fields are plain text or simple values: using the service in JSON Lines format, where every field is one line, and the agent translates the text into <c>Localization.Strings</c> before displaying it — the service does not generate interface strings.
/// </summary>
public sealed record AgentMessage
{
    /// <summary>
    /// One instance serves both ToLine and Parse, so field names and null handling stay symmetric.
    /// A null Detail or Action is left out of the line rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // The text into the agent is Russian, it should not turn into \u0430 — the pipe is read locally, there are no escape problems.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    public AgentMessage(
        string Kind,
        string InstanceId,
        string Title,
        string Detail,
        string Action,
        bool Applied,
        bool Notify)
    {
        this.Kind = Kind;
		this.InstanceId = InstanceId;
		this.Title = Title;
		this.Detail = Detail;
		this.Action = Action;
		this.Applied = Applied;
		this.Notify = Notify;
    }

    /// <summary>
    /// Notifications to the agent: attachment, removal, failure to apply.
    /// </summary>
    public string Kind { get; init; }

    public string InstanceId { get; init; }

    /// <summary>
    /// Short heading of a notification or bubble for the tray icon.
    /// </summary>
    public string Title { get; init; }

    /// <summary>
    /// Additional line: device, reason, drive letter.
    /// </summary>
    public string Detail { get; init; }

    /// <summary>
    /// What the service did to the device, as the action's machine name: allow, readonly or block.
    /// </summary>
    public string Action { get; init; }

    /// <summary>
    /// Whether the restriction has been successfully applied. At <c>false</c> the service has produced an error and the administrator should be warned.
    /// </summary>
    public bool Applied { get; init; }

    /// <summary>
    /// Whether the agent should issue a bubble notification. Restriction actions in non-dry-run mode are sent with <c>false</c>: the administrator sees the result from the journal.
    /// </summary>
    public bool Notify { get; init; }

    public string ToLine()
    {
        var dto = new Dto
        {
            Kind = Kind,
            InstanceId = InstanceId,
            Title = Title,
            Detail = Detail,
            Action = Action,
            Applied = Applied,
            Notify = Notify,
        };

        // Unindented output keeps the document on one line. The encoder still escapes control
        // characters such as a newline in Detail, so a message never splits across lines.
        return JsonSerializer.Serialize(dto, Options);
    }

    /// <summary>
    /// Message analysis: returns <c>null</c> for a corrupted line — the agent ignores it instead of failing with an exception.
    /// </summary>
    public static AgentMessage Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        Dto dto;
        try
        {
            dto = JsonSerializer.Deserialize<Dto>(line, Options);
        }
        catch (JsonException)
        {
            return null;
        }

        // A line holding the JSON literal null yields a null dto. Kind must be an AgentMessageKind
        // value, and InstanceId and Title must be non-blank. Detail and Action may be absent.
        if (dto == null || !AgentMessageKind.IsKnown(dto.Kind)
            || string.IsNullOrWhiteSpace(dto.InstanceId)
            || string.IsNullOrWhiteSpace(dto.Title))
        {
            return null;
        }

        // A line without applied or notify reads them as false, giving a not-applied status and no
        // bubble.
        return new AgentMessage(
            dto.Kind, dto.InstanceId, dto.Title, dto.Detail, dto.Action,
            dto.Applied ?? false, dto.Notify ?? false);
    }

    /// <summary>
    /// Wire names live only here. Renaming a record property leaves the protocol intact, but
    /// changing a JsonPropertyName breaks the other side.
    /// </summary>
    private sealed class Dto
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; }

        [JsonPropertyName("instance_id")]
        public string InstanceId { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("applied")]
        public bool? Applied { get; set; }

        [JsonPropertyName("notify")]
        public bool? Notify { get; set; }
    }
}
