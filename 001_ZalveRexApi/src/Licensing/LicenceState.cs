/*
 * Holds one stored row of licensing data: installation identity, licence key and text, server
 * message and the outcome of the last check.
 */
namespace ZalveRex.Api.Licensing;

public sealed class LicenceState
{
	public const int SingletonId = 1;

	/// <summary>
	/// Defaults to SingletonId, so each new instance targets the same single row.
	/// </summary>
	public int Id { get; set; } = 1;
	public Guid InstallationId { get; set; }
	public string? InstallationSecret { get; set; }
	public string? LicenceKey { get; set; }
	public string? LicenceText { get; set; }
	public string? ServerMessage { get; set; }
	public DateTimeOffset? LastCheckAt { get; set; }
	public string? LastCheckError { get; set; }
	public DateTimeOffset HighestSeenAt { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
}
