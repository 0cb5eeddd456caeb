/*
 * Runs a certificate renewal pass once at startup and then every six hours until the host stops.
 * Each pass gives the renewal service a progress reporter that forwards its messages to the log,
 * then logs successful results as information and failed ones as errors. An exception from a pass
 * is logged and swallowed so later passes still run, while cancellation during shutdown ends the
 * pass quietly.
 */
using IisCertManager.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IisCertManager.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly RenewalService _renewalService;

    public Worker(ILogger<Worker> logger, RenewalService renewalService)
    {
        _logger = logger;
        _renewalService = renewalService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Running this before the timer is created means the first pass does not wait six hours.
        await RunRenewalPassAsync(stoppingToken);

        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        while (!stoppingToken.IsCancellationRequested)
        {
            // On shutdown this throws OperationCanceledException, which is not caught here and so
            // ends ExecuteAsync instead of starting another pass.
            await timer.WaitForNextTickAsync(stoppingToken);
            await RunRenewalPassAsync(stoppingToken);
        }
    }

    private async Task RunRenewalPassAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("Starting certificate renewal pass at {time}", DateTimeOffset.Now);
            var progress = new Progress<string>(message => _logger.LogInformation("{message}", message));
            var results = await _renewalService.RenewDueCertificatesAsync(progress, stoppingToken);
            if (results.Count == 0)
            {
                _logger.LogInformation("No certificates are due for renewal.");
                return;
            }

            foreach (var result in results)
            {
                if (result.Success)
                {
                    _logger.LogInformation("{message} {details}", result.Message, result.Details);
                }
                else
                {
                    _logger.LogError("{message} {details}", result.Message, result.Details);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("Certificate renewal pass failed: {message}", ex.Message);
        }
    }
}
