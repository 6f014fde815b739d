// Stand-in for nopCommerce's plug-in and schedule-task services (Nop.Services.Plugins, .Cms, .ScheduleTasks).
using Nop.Core.Configuration;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public bool Installed { get; set; }
    }

    /// <summary>Which plug-ins are installed: a setting of the store.</summary>
    public class PluginsSettings : ISettings
    {
        public List<string> InstalledPluginSystemNames { get; set; } = new();
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;
        Task SetInstalledAsync(string systemName, bool installed);
    }

    public class PluginService : IPluginService
    {
        private readonly ISettingService _settingService;

        public PluginService(ISettingService settingService) => _settingService = settingService;

        /// <summary>
        /// Always returns a new descriptor, with Installed read from the PluginsSettings list.
        /// nopCommerce reads descriptors of the plug-ins it finds on disk, keeps the installed list
        /// in its own plug-ins file rather than in settings, and returns null for an unknown system
        /// name.
        /// </summary>
        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin =>
            new() { SystemName = systemName, Installed = (await _settingService.LoadSettingAsync<PluginsSettings>()).InstalledPluginSystemNames.Contains(systemName) };

        public async Task SetInstalledAsync(string systemName, bool installed)
        {
            var settings = await _settingService.LoadSettingAsync<PluginsSettings>();
            settings.InstalledPluginSystemNames.Remove(systemName);
            if (installed)
                settings.InstalledPluginSystemNames.Add(systemName);
            await _settingService.SaveSettingAsync(settings);
        }
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync();
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => _taskRepository.Table.FirstOrDefaultAsync(t => t.Type == type);
        public async Task<IList<ScheduleTask>> GetAllTasksAsync() => await _taskRepository.Table.OrderBy(t => t.Id).ToListAsync();
        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);
        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);
        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }
}
