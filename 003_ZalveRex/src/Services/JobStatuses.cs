namespace ZalveRex.Services;

/// <summary>The statuses a job can be in, as the server writes them.</summary>
public static class JobStatuses
{
    /// <summary>
    /// These strings must match the server's text exactly; comparisons are case-sensitive.
    /// </summary>
    public const string Draft = "Draft";
    public const string Sent = "Sent";
    public const string Approved = "Approved";
    public const string Invoiced = "Invoiced";
    public const string Cancelled = "Cancelled";
}
