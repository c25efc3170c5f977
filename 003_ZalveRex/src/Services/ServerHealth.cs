namespace ZalveRex.Services;

/// <summary>
/// Is the till's connection to the business's server all right — so that a line under
/// the time tells the assistant whether something is wrong with this till's connection.
/// </summary>
public enum ServerHealth
{
    /// <summary>Answering, and the versions line up.</summary>
    Healthy,

    /// <summary>
    /// The server hasn't answered yet since the client started — nothing is wrong yet.
    /// </summary>
    Starting,

    /// <summary>The server is not answering.</summary>
    NoAnswer,
}
