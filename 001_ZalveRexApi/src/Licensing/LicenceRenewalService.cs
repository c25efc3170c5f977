/*
 * Runs in the background to refresh the licence periodically, but only after DatabaseStartup
 * reports the database ready. The first refresh waits one minute. Later refreshes wait
 * CheckEveryHours. A failed refresh is logged and retried on the next cycle, and cancellation ends
 * the loop.
 */
using Microsoft.Extensions.Logging;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Licensing;

// Once the database is ready, refreshes the licence after one minute and then
// every CheckEveryHours hours (at least one).
public sealed class LicenceRenewalService(
	LicenceService licences,
	Microsoft.Extensions.Options.IOptions<LicensingClientOptions> options,
	Microsoft.Extensions.Logging.ILogger<LicenceRenewalService> logger) : Microsoft.Extensions.Hosting.BackgroundService
{
	private LicenceService licenceService = licences;
	private Microsoft.Extensions.Options.IOptions<LicensingClientOptions> clientOptions = options;
	private Microsoft.Extensions.Logging.ILogger<LicenceRenewalService> log = logger;
	protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
	{
		System.TimeSpan delay = System.TimeSpan.FromMinutes(1.0);
		await DatabaseStartup.WhenReadyAsync(stoppingToken);
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				await System.Threading.Tasks.Task.Delay(delay, stoppingToken);
				await licenceService.RefreshAsync(stoppingToken);
			}
			catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (System.Exception ex)
			{
				log.LogWarning(ex, "Licence renewal failed");
			}
			// The delay is recalculated after every attempt. A setting of 0 or less becomes one
			// hour.
			delay = System.TimeSpan.FromHours(System.Math.Max(1, clientOptions.Value.CheckEveryHours));
		}
	}
}
