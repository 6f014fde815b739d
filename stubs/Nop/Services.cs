// Stand-in for nopCommerce's Nop.Services: the services the plug-in calls, each doing its plain work over the repositories.
using System.ComponentModel;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) => Key = key;
        public string Key { get; }
    }
}

namespace Nop.Services.Configuration
{
    using Nop.Core.Caching;

    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey { get; } = new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings are rows named "type.property" (lower case) holding the value as text.</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string Key(Type type, string property) => (type.Name + "." + property).ToLowerInvariant();

        /// <summary>
        /// Strings and value types go through their type converter, and everything else is stored
        /// as JSON. nopCommerce converts every property through its type converter, so lists are
        /// stored comma separated, and it skips properties whose type has no such converter.
        /// </summary>
        private static string ToText(object value) =>
            value == null ? null : value is string or ValueType ? TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);

        private static object FromText(Type type, string text) =>
            type == typeof(string) || type.IsValueType ? TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text) : JsonConvert.DeserializeObject(text, type);

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            var rows = await _settingRepository.Table.Where(s => s.Name.StartsWith(typeof(T).Name.ToLower() + ".")).ToListAsync();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var row = rows.Where(s => s.Name == Key(typeof(T), property.Name) && (s.StoreId == storeId || s.StoreId == 0))
                    .OrderByDescending(s => s.StoreId).FirstOrDefault();
                if (row?.Value != null)
                    property.SetValue(settings, FromText(property.PropertyType, row.Value));
            }

            return settings;
        }

        private async Task SetAsync(string name, string value, int storeId)
        {
            var row = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == name && s.StoreId == storeId);
            if (row == null)
                await _settingRepository.InsertAsync(new Setting { Name = name, Value = value, StoreId = storeId });
            else
            {
                row.Value = value;
                await _settingRepository.UpdateAsync(row);
            }
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetAsync(Key(typeof(T), property.Name), ToText(property.GetValue(settings)), storeId);
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings
        {
            var member = (MemberExpression)keySelector.Body;
            await SetAsync(Key(typeof(T), member.Member.Name), ToText(keySelector.Compile()(settings)), storeId);
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLower() + ".";
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        }

        /// <summary>
        /// Does nothing: this service reads settings straight from the table on every load, so
        /// there is no cache to clear. nopCommerce's service removes its cached settings here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
