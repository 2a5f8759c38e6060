namespace ElmeNex.Core.Agent;

/// <summary>
/// Named pipe name and message format: one JSON document per line.
///
/// The service is the server, the agent is the client. The protocol is one message per line: the recipient can read a document of arbitrary length.
/// </summary>
public static class AgentChannelContract
{
    /// <summary>
    /// Pipe name without the <c>\\.\pipe\</c> prefix — it is required for pipe server and client.
    /// </summary>
    public const string PipeName = "ElmeNex.Notifications";
}
