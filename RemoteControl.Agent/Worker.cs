/*
 * Hosted background service that logs a start message, waits without doing any work until the host
 * cancels, and logs a stop message.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RemoteControl.Agent;

public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Каркас агента запущен. Сетевые подключения не настроены.");

        try
        {
            // Only a cancellation from the host's stopping token is caught; others propagate.
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Каркас агента остановлен по запросу хоста.");
        }
    }
}
