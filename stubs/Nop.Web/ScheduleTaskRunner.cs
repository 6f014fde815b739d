// Part of the example host (stand-in for nopCommerce's web application).
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.ScheduleTasks;

namespace Nop.Web;

/// <summary>nopCommerce's task runner: every half minute it runs the enabled tasks that are due, by their Type.</summary>
public class ScheduleTaskRunner : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<ScheduleTaskRunner> _logger;

    public ScheduleTaskRunner(IServiceProvider services, ILogger<ScheduleTaskRunner> logger)
    {
        _services = services;
        _logger = logger;
    }

    private async Task RunAsync(ScheduleTask task)
    {
        using var scope = _services.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        var type = scope.ServiceProvider.GetRequiredService<NopDataSettings>().Assemblies
            .Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(t => t != null);
        task.LastStartUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        _logger.LogInformation("Schedule task {Name} started", task.Name);
        try
        {
            await ((IScheduleTask)scope.ServiceProvider.GetRequiredService(type)).ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
            _logger.LogInformation("Schedule task {Name} ended", task.Name);
        }
        catch (Exception exception)
        {
            // A failed task is only logged here and stays enabled, even with StopOnError set;
            // nopCommerce's runner disables a task that has StopOnError when it throws.
            _logger.LogError(exception, "Schedule task {Name} failed", task.Name);
        }

        task.LastEndUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            using var scope = _services.CreateScope();
            foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                if (task.Enabled && (task.LastStartUtc == null || task.LastStartUtc.Value.AddSeconds(task.Seconds) <= DateTime.UtcNow))
                    await RunAsync(task);
        }
    }
}
