// Stand-in for the host's plug-in services, written from the plug-in's calls: descriptors read from each
// Plugins/{SystemName}/plugin.json beside the program, installed state kept in the database.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public enum LoadPluginsMode
    {
        All,
        InstalledOnly,
        NotInstalledOnly
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
        public string InstalledVersion { get; set; }
        public Type PluginType { get; set; }
    }

    /// <summary>
    /// A plug-in that is installed, with the version it was installed or last updated at.
    /// </summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        TPlugin GetPluginInstance<TPlugin>(PluginDescriptor descriptor) where TPlugin : class, IPlugin;
        Task InstallPluginAsync(PluginDescriptor descriptor);
        Task UninstallPluginAsync(PluginDescriptor descriptor);
        Task UpdatePluginsAsync();
    }

    public class PluginService : IPluginService
    {
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly IMigrationManager _migrationManager;
        private readonly IServiceProvider _serviceProvider;

        public PluginService(IRepository<InstalledPlugin> installedPluginRepository, IMigrationManager migrationManager, IServiceProvider serviceProvider)
        {
            _installedPluginRepository = installedPluginRepository;
            _migrationManager = migrationManager;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// This stub reads every plugin.json and the installed table again on each call, while
        /// nopCommerce loads its descriptors once at start-up. A plugin.json whose FileName matches
        /// no loaded IPlugin assembly is dropped.
        /// </summary>
        private IList<PluginDescriptor> ReadDescriptors()
        {
            var installed = _installedPluginRepository.Table.ToList();
            var folder = Path.Combine(AppContext.BaseDirectory, "Plugins");
            if (!System.IO.Directory.Exists(folder))
                return new List<PluginDescriptor>();

            return System.IO.Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories).Select(file =>
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
                var assemblyName = Path.GetFileNameWithoutExtension(descriptor.FileName);
                descriptor.PluginType = TypeFinder.FindClassesOfType<IPlugin>().FirstOrDefault(t => t.Assembly.GetName().Name == assemblyName);
                var row = installed.FirstOrDefault(p => p.SystemName == descriptor.SystemName);
                descriptor.Installed = row != null;
                descriptor.InstalledVersion = row?.Version;
                return descriptor;
            }).Where(d => d.PluginType != null).ToList();
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode)).FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase));

        public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            Task.FromResult<IList<PluginDescriptor>>(ReadDescriptors()
                .Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType))
                .Where(d => loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))
                .ToList());

        public TPlugin GetPluginInstance<TPlugin>(PluginDescriptor descriptor) where TPlugin : class, IPlugin
        {
            var plugin = ActivatorUtilities.CreateInstance(_serviceProvider, descriptor.PluginType) as TPlugin;
            if (plugin != null)
                plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        /// <summary>
        /// This stub runs InstallAsync at once and applies none of the assembly's Installation
        /// migrations. nopCommerce only marks the plug-in, then after a restart applies those
        /// migrations before it calls InstallAsync.
        /// </summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            await GetPluginInstance<IPlugin>(descriptor).InstallAsync();
            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
        }

        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            await GetPluginInstance<IPlugin>(descriptor).UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
            await _installedPluginRepository.DeleteAsync(_installedPluginRepository.Table.Where(p => p.SystemName == descriptor.SystemName).ToList());
        }

        /// <summary>
        /// For each installed plug-in whose plugin.json carries another version: its Update migrations, then its
        /// UpdateAsync, then the new version is recorded.
        /// </summary>
        public async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in ReadDescriptors().Where(d => d.Installed && d.InstalledVersion != d.Version))
            {
                _migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly, MigrationProcessType.Update);
                await GetPluginInstance<IPlugin>(descriptor).UpdateAsync(descriptor.InstalledVersion, descriptor.Version);
                var row = _installedPluginRepository.Table.First(p => p.SystemName == descriptor.SystemName);
                row.Version = descriptor.Version;
                await _installedPluginRepository.UpdateAsync(row);
            }
        }
    }

    public interface IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        /// <summary>
        /// This stub ignores customer and storeId. nopCommerce's plug-in manager uses them to
        /// filter plug-ins by access rights and store, and it caches the instances it creates,
        /// where this stub makes new ones on each call.
        /// </summary>
        Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
    }

    /// <summary>
    /// Creates the installed plug-ins of a kind.
    /// </summary>
    public class PluginManager<TPlugin> : IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        private readonly IPluginService _pluginService;

        public PluginManager(IPluginService pluginService) => _pluginService = pluginService;

        public async Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            await _pluginService.GetPluginDescriptorBySystemNameAsync<TPlugin>(systemName) is { } descriptor
                ? _pluginService.GetPluginInstance<TPlugin>(descriptor)
                : null;

        public async Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
            (await _pluginService.GetPluginDescriptorsAsync<TPlugin>()).Select(_pluginService.GetPluginInstance<TPlugin>).ToList();
    }
}
