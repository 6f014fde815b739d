using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Writes and manages Best Buy integration logs.
    /// </summary>
    public class BestBuyLogService
    {
        #region Fields

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IRepository<BestBuyLog> _logRepository;
        protected readonly ISettingService _settingService;

        #endregion

        #region Ctor

        public BestBuyLogService(ZENDATRALogger zendatraLogger,
            IRepository<BestBuyLog> logRepository,
            ISettingService settingService)
        {
            _zendatraLogger = zendatraLogger;
            _logRepository = logRepository;
            _settingService = settingService;
        }

        #endregion

        #region Utilities

        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength) + $"{System.Environment.NewLine}(truncated, original length {text.Length})";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes a log entry to the database AND optionally to a log file.
        /// The log file is controlled by the "Show debug information in log file" setting.
        /// Database logs are controlled by the LogMode setting.
        /// </summary>
        /// <param name="account">Account</param>
        /// <param name="logType">Log type</param>
        /// <param name="logLevel">Log level</param>
        /// <param name="message">Short message</param>
        /// <param name="details">Detailed text such as request and response bodies</param>
        /// <param name="orderId">Related order id</param>
        /// <param name="productId">Related product id</param>
        /// <param name="sku">Related SKU / ExternalProductId</param>
        public virtual async Task LogAsync(BestBuyAccount account,
            BestBuyLogType logType,
            BestBuyLogLevel logLevel,
            string message,
            string details = null,
            int orderId = 0,
            int productId = 0,
            string sku = null)
        {
            try
            {
                var settings = await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>();

                //file logging is independent of database logging mode
                if (settings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync($"[BestBuy] {logType} {logLevel} " +
                        $"AccountId={account?.Id ?? 0}, OrderId={orderId}, ProductId={productId}, Sku={sku} - {message}" +
                        (string.IsNullOrEmpty(details) ? string.Empty : System.Environment.NewLine + Truncate(details, 20000)));
                }

                //database logging respects the log mode
                var shouldLog = settings.LogMode switch
                {
                    IntegrationLogMode.WarningsAndErrors => logLevel >= BestBuyLogLevel.Warning,
                    IntegrationLogMode.ErrorsOnly => logLevel >= BestBuyLogLevel.Error,
                    _ => true
                };

                if (!shouldLog)
                    return;

                await _logRepository.InsertAsync(new BestBuyLog
                {
                    AccountId = account?.Id ?? 0,
                    StoreId = account?.StoreId ?? 0,
                    LogType = logType,
                    LogLevel = logLevel,
                    OrderId = orderId,
                    ProductId = productId,
                    Sku = Nop.Core.CommonHelper.EnsureMaximumLength(sku, 400),
                    Message = Nop.Core.CommonHelper.EnsureMaximumLength(message, 4000),
                    Details = Truncate(details, BestBuyDefaults.MaxLoggedBodyLength),
                    CreatedOnUtc = System.DateTime.UtcNow
                });
            }
            catch (System.Exception ex)
            {
                //logging should never break the calling code
                await _zendatraLogger.LogMessageAsync("[BestBuy] Unable to write a log entry: " + ex.Message);
            }
        }

        /// <summary>
        /// Search logs
        /// </summary>
        public virtual async Task<Nop.Core.IPagedList<BestBuyLog>> SearchAsync(
            System.DateTime? createdFromUtc = null,
            System.DateTime? createdToUtc = null,
            int? accountId = null,
            int? logTypeId = null,
            int? logLevelId = null,
            int? orderId = null,
            int? productId = null,
            string searchText = null,
            int pageIndex = 0,
            int pageSize = int.MaxValue)
        {
            var query = _logRepository.Table;

            if (createdFromUtc.HasValue)
                query = query.Where(l => l.CreatedOnUtc >= createdFromUtc.Value);

            if (createdToUtc.HasValue)
                query = query.Where(l => l.CreatedOnUtc <= createdToUtc.Value);

            if (accountId.HasValue)
                query = query.Where(l => l.AccountId == accountId.Value);

            if (logTypeId.HasValue)
                query = query.Where(l => l.LogTypeId == logTypeId.Value);

            if (logLevelId.HasValue)
                query = query.Where(l => l.LogLevelId == logLevelId.Value);

            if (orderId.HasValue)
                query = query.Where(l => l.OrderId == orderId.Value);

            if (productId.HasValue)
                query = query.Where(l => l.ProductId == productId.Value);

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText.Trim();
                query = query.Where(l => l.Sku.Contains(text) || l.Message.Contains(text));
            }

            query = query.OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id);

            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        /// <summary>
        /// Gets the number of log entries related to a specific order
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        public virtual async Task<int> CountByOrderAsync(int orderId)
        {
            return await _logRepository.Table.CountAsync(l => l.OrderId == orderId);
        }

        /// <summary>
        /// Gets the number of log entries related to a specific product
        /// </summary>
        /// <param name="productId">Product identifier</param>
        public virtual async Task<int> CountByProductAsync(int productId)
        {
            return await _logRepository.Table.CountAsync(l => l.ProductId == productId);
        }

        public virtual async Task<BestBuyLog> GetByIdAsync(int id)
        {
            return await _logRepository.GetByIdAsync(id);
        }

        public virtual async Task DeleteAsync(BestBuyLog logItem)
        {
            await _logRepository.DeleteAsync(logItem);
        }

        public virtual async Task DeleteAsync(int[] ids)
        {
            await _logRepository.DeleteAsync(l => ids.Contains(l.Id));
        }

        public virtual async Task<int> DeleteOlderThanAsync(System.DateTime createdBeforeUtc)
        {
            return await _logRepository.DeleteAsync(l => l.CreatedOnUtc < createdBeforeUtc);
        }

        public virtual async Task ClearAsync()
        {
            //faster than deleting every row one by one on large log tables
            await _logRepository.TruncateAsync();
        }

        #endregion
    }
}
