/*
 * Licensing client settings. The renewal loop treats any CheckEveryHours below one as one.
 */
namespace ZalveRex.Api.Licensing;

public sealed class LicensingClientOptions
{
	public string ServerUrl { get; set; } = "https://licence.vendor.example/";

	public bool Enforce { get; set; } = true;
	public int LocalTrialDays { get; set; } = 30;
	public int CheckEveryHours { get; set; } = 6;
}
