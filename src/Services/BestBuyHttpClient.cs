/*
 * Calls a Mirakl-style marketplace REST API over a shared HttpClient, building each URL from the
 * account, adding the shop id and API key, and passing every endpoint method through SendAsync.
 * SendAsync repeats GET requests after timeouts, network errors and 5xx responses, repeats any
 * method after 429, honours Retry-After, and turns error bodies into readable messages through
 * ParseError. Offer imports are serialized per account through static locks and timestamps shared
 * by every instance, so imports for one account are spaced by the import interval. Debug logging
 * depends on a setting that is read once per instance and then cached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents the low-level BestBuy Marketplace API client (REST + JSON only).
/// </summary>
public partial class BestBuyHttpClient
{
    #region JSON settings

    /// <summary>
    /// Gets the shared JSON settings for Mirakl BestBuy payloads
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal,
        MissingMemberHandling = MissingMemberHandling.Ignore
    };

    #endregion

    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;

    /// <summary>
    /// Cached after the first IsDebugEnabledAsync call, so a change to the setting is seen only by
    /// new instances.
    /// </summary>
    private bool? _showDebugInfo;
    /// <summary>
    /// Static and keyed by account id; holds the UTC time of the last offer import sent, whether or
    /// not it succeeded.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DateTime> _lastOfferImport = new();
    /// <summary>
    /// One semaphore per account id, created on first use and shared by all instances.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _importLocks = new();

    #endregion

    #region Ctor

    /// <summary>
    /// Mutates the injected HttpClient; the infinite client timeout leaves timing to the
    /// per-request linked token in SendAsync, so the client's default timeout cannot cut a request
    /// short first.
    /// </summary>
    public BestBuyHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        //configure client
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(BestBuyDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(BestBuyDefaults.JsonContentType));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    #endregion

    #region Private members

    /// <summary>
    /// Match is unanchored and returns the first qualifying run, e.g. in "Error E_API_KEY" the word
    /// "Error" fails on its lowercase letters and "E_API_KEY" is returned.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Z][A-Z_]{6,}")]
    private static partial System.Text.RegularExpressions.Regex GetMiraklCodeRegex();

    protected async Task<bool> IsDebugEnabledAsync()
    {
        // Concurrent first calls may each load the settings before the cached value is set.
        _showDebugInfo ??= (await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>()).showDebugInfo;

        return _showDebugInfo.Value;
    }

    protected async Task LogMessageAsync(string message)
    {
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Response is null after timeouts and network errors, so those retries always use the backoff.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta;

        // A Retry-After date already in the past gives a negative delay, which SendAsync treats as
        // retry now because it only waits on positive delays.
        if (retryAfter?.Date is { } date)
            return date - DateTimeOffset.UtcNow;

        //exponential backoff
        return TimeSpan.FromSeconds(2 * Math.Pow(2, attempt - 1));
    }

    #endregion

    #region Utilities

    /// <summary>
    /// A 20-character key becomes "****" plus its last four characters; a key of 12 characters or
    /// fewer becomes just "****" so none of it shows.
    /// </summary>
    public static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        return key.Length > 12 ? "****" + key.Substring(key.Length - 4) : "****";
    }

    /// <summary>
    /// Null or empty values are dropped, which lets callers pass optional parameters as null; keys
    /// are not escaped, and spaces become "+". Example: shop=42, offer_sku=null, max=10 gives
    /// "?shop=42&amp;max=10", and an all-empty query gives "" with no "?".
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value).Replace("%20", "+")}")
            .ToList();

        return parameters?.Any() == true ? $"?{string.Join("&", parameters)}" : string.Empty;
    }

    /// <summary>
    /// Unspecified kinds are taken as already UTC rather than converted; Local values are shifted
    /// to UTC.
    /// </summary>
    protected static string FormatDate(DateTime value) =>
        (value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime())
        .ToString(BestBuyDefaults.DateFormat, CultureInfo.InvariantCulture);

    public static string GetBaseUrl(BestBuyAccount account)
    {
        // Trailing slashes are removed because SendAsync appends the path directly to this value.
        if (!string.IsNullOrWhiteSpace(account.CustomApiUrl))
            return account.CustomApiUrl.Trim().TrimEnd('/');

        return BestBuyDefaults.GetApiHost(account.Marketplace, account.UseTestEnvironment);
    }

    /// <summary>
    /// A status of 0 means no HTTP response was received. Example: a 400 whose parsed Message is
    /// "Invalid request." with one error of Field "sku" and Message "required" yields "BestBuy API
    /// error 400 — Invalid request — sku: required" and no error code.
    /// </summary>
    public static (string Message, string ErrorCode) ParseError(int statusCode, string body)
    {
        var prefix = statusCode > 0 ? $"BestBuy API error {statusCode}" : "BestBuy request failed.";
        string message = null;
        string errorCode = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // JSON that is not an object, such as an array, or that fails to parse falls
                // through to the raw-body message below.
                if (JToken.Parse(body) is JObject jObject)
                {
                    var miraklError = jObject.ToObject<MiraklError>(JsonSerializer.Create(SerializerSettings));
                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(miraklError?.Message))
                        parts.Add(miraklError.Message.Trim().TrimEnd('.'));

                    // Errors with neither a message nor a field are skipped; an error with only a
                    // message appears without a "field:" prefix.
                    var details = miraklError?.Errors?
                        .Where(item => !string.IsNullOrWhiteSpace(item?.Message) || !string.IsNullOrWhiteSpace(item?.Field))
                        .Select(item => string.IsNullOrWhiteSpace(item.Field) ? item.Message?.Trim() : $"{item.Field}: {item.Message?.Trim()}")
                        .ToList();
                    if (details?.Any() == true)
                        parts.Add(string.Join(" | ", details));

                    if (parts.Any())
                    {
                        message = $"{prefix} — {string.Join(" — ", parts)}";
                        //only accept a real Mirakl code (like E_API_KEY): at least seven
                        //characters, all uppercase with underscores
                        var code = GetMiraklCodeRegex().Match(miraklError?.Message ?? string.Empty);
                        // The code is looked for only in the top-level message, never in the
                        // per-field errors.
                        errorCode = code.Success ? code.Value : null;
                    }
                }
            }
            catch
            {
                //leave the raw body below
            }

            // Raw bodies are cut to 500 characters so large HTML or text error pages stay
            // readable.
            if (message is null)
                message = $"{prefix} — {(body.Length > 500 ? body.Substring(0, 500) : body)}";
        }

        if (message is null)
            message = prefix;

        // The 401 hint is added whether or not the body could be parsed.
        if (statusCode == (int)HttpStatusCode.Unauthorized)
            message += " Check the OC- API key, environment, and base URL in plugin settings.";

        return (message, errorCode);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns a response object instead of throwing for HTTP, timeout and network failures; only
    /// cancellation by the caller's token escapes as an exception.
    /// </summary>
    public virtual async Task<BestBuyResponse<TResult>> SendAsync<TResult>(BestBuyAccount account, HttpMethod method, string path,
        IDictionary<string, string> query = null, object body = null, TimeSpan? timeout = null, bool emptyBody = false, bool authenticate = true,
        CancellationToken cancellationToken = default)
    {
        // Copies the caller's dictionary so adding "shop" never changes it.
        var queryParameters = new Dictionary<string, string>(query ?? new Dictionary<string, string>());
        if (authenticate && !string.IsNullOrWhiteSpace(account.ShopId))
            queryParameters["shop"] = account.ShopId.Trim();

        var url = GetBaseUrl(account) + path + BuildQuery(queryParameters);
        // Serialized once and reused unchanged on every attempt.
        var json = body == null ? null : JsonConvert.SerializeObject(body, SerializerSettings);

        //only GET requests are repeated on timeouts, network and server errors
        var isIdempotent = method == HttpMethod.Get;

        var attempt = 1;
        while (true)
        {
            // A fresh result each pass means the returned value describes only the final attempt.
            var result = new BestBuyResponse<TResult> { Method = method.Method, Url = url, RequestBody = json };

            // Without a key no request is sent, and the result has no status code.
            if (authenticate && string.IsNullOrWhiteSpace(account.ApiKey))
            {
                result.Error = "BestBuy API key (OC-…) is not configured.";
                return result;
            }

            // A new HttpRequestMessage is built per attempt because one instance cannot be sent
            // twice.
            using var request = new HttpRequestMessage(method, url);
            if (authenticate)
                request.Headers.TryAddWithoutValidation(BestBuyDefaults.AuthorizationHeader, account.ApiKey.Trim());

            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, BestBuyDefaults.JsonContentType);
            else if (emptyBody)
            {
                //send an empty body with an explicit Content-Length of 0
                request.Content = new ByteArrayContent(Array.Empty<byte>());
                request.Content.Headers.ContentLength = 0;
            }

            // Linking lets either the caller's token or the per-request timeout cancel; the
            // timeout covers both sending and reading the body.
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timeoutValue = timeout ?? TimeSpan.FromSeconds(BestBuyDefaults.RequestTimeoutSeconds);
            requestTimeout.CancelAfter(timeoutValue);

            HttpResponseMessage response = null;
            var canRetry = false;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var bytes = await response.Content.ReadAsByteArrayAsync(requestTimeout.Token);
                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.IsSuccess = response.IsSuccessStatusCode;
                result.ContentType = response.Content.Headers.ContentType?.MediaType;
                result.Bytes = bytes;
                result.Body = bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);

                if (result.IsSuccess)
                {
                    // Byte-array results take the raw body and skip JSON; a blank success body
                    // leaves Data at its default.
                    if (typeof(TResult) == typeof(byte[]))
                        result.Data = (TResult)(object)bytes;
                    else if (!string.IsNullOrWhiteSpace(result.Body))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(result.Body, SerializerSettings);
                        }
                        catch (Exception ex)
                        {
                            // A success status with unreadable JSON is reported as failure and is
                            // not retried.
                            result.IsSuccess = false;
                            result.Error = "Invalid JSON response from BestBuy: " + ex.Message;
                        }
                    }
                }
                else
                {
                    (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);
                    // 429 is retried for any method, 5xx only for GET, and other 4xx never.
                    canRetry = response.StatusCode == HttpStatusCode.TooManyRequests || (isIdempotent && result.StatusCode >= (int)HttpStatusCode.InternalServerError);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                stopwatch.Stop();
                result.Error = $"Request timeout after {timeoutValue.TotalSeconds:0}s.";
                canRetry = isIdempotent;
            }
            catch (HttpRequestException ex)
            {
                stopwatch.Stop();
                result.Error = "Network error: " + ex.Message;
                canRetry = isIdempotent;
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            if (await IsDebugEnabledAsync())
            {
                // Successful binary responses are logged as a size and content type instead of
                // their bytes.
                var responseText = typeof(TResult) == typeof(byte[]) && result.IsSuccess
                    ? $"<{result.Bytes?.Length ?? 0} bytes {result.ContentType}>"
                    : BestBuyLogService.Truncate(result.Body, 20000);
                await _zendatraLogger.LogMessageAsync($"=== BestBuy | Attempt {attempt} === " +
                    $"{method.Method} {url} => {result.StatusCode} ({result.DurationMs}ms) | Key: {(authenticate ? MaskKey(account.ApiKey?.Trim()) : "n/a")}{Environment.NewLine}" +
                    $"Request: {BestBuyLogService.Truncate(json, 20000)}{Environment.NewLine}Response: {responseText}{(string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error)}");
            }

            // The delay is read before the response is disposed because it needs the Retry-After
            // header.
            var delay = canRetry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
            response?.Dispose();

            // A Retry-After longer than MaxRetryDelay returns the failed result at once instead of
            // waiting.
            if (!canRetry || attempt >= BestBuyDefaults.MaxAttemptsPerRequest || delay > BestBuyDefaults.MaxRetryDelay)
                return result;

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);

            attempt++;
        }
    }

    /// <summary>
    /// Sent without key or shop parameter, so it works before an API key is configured.
    /// </summary>
    public virtual async Task<BestBuyResponse<VersionInfo>> GetVersionAsync(BestBuyAccount account) =>
        await SendAsync<VersionInfo>(account, HttpMethod.Get, BestBuyDefaults.VersionPath, timeout: TimeSpan.FromSeconds(30), authenticate: false);

    public virtual async Task<BestBuyResponse<ShopAccount>> GetAccountAsync(BestBuyAccount account) =>
        await SendAsync<ShopAccount>(account, HttpMethod.Get, BestBuyDefaults.AccountPath, timeout: TimeSpan.FromSeconds(30));

    public virtual async Task<BestBuyResponse<PlatformConfiguration>> GetPlatformConfigurationAsync(BestBuyAccount account) =>
        await SendAsync<PlatformConfiguration>(account, HttpMethod.Get, BestBuyDefaults.PlatformConfigurationPath, timeout: TimeSpan.FromSeconds(30));

    public virtual async Task<BestBuyResponse<CarrierList>> GetCarriersAsync(BestBuyAccount account) =>
        await SendAsync<CarrierList>(account, HttpMethod.Get, BestBuyDefaults.CarriersPath, timeout: TimeSpan.FromSeconds(30));

    public virtual async Task<BestBuyResponse<LogisticClassList>> GetLogisticClassesAsync(BestBuyAccount account) =>
        await SendAsync<LogisticClassList>(account, HttpMethod.Get, BestBuyDefaults.LogisticClassesPath, timeout: TimeSpan.FromSeconds(30));

    public virtual async Task<BestBuyResponse<ShippingTypeList>> GetShippingTypesAsync(BestBuyAccount account) =>
        await SendAsync<ShippingTypeList>(account, HttpMethod.Get, BestBuyDefaults.ShippingTypesPath, timeout: TimeSpan.FromSeconds(30));

    public virtual async Task<BestBuyResponse<OfferStateList>> GetOfferStatesAsync(BestBuyAccount account) =>
        await SendAsync<OfferStateList>(account, HttpMethod.Get, BestBuyDefaults.OfferStatesPath, timeout: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Only the first CatalogCheckBatchSize references are sent and the rest are dropped, so
    /// callers must split larger lists; each is written as "Type|Value" and joined with commas
    /// before BuildQuery escapes them.
    /// </summary>
    public virtual async Task<BestBuyResponse<ProductList>> GetProductsAsync(BestBuyAccount account, IList<(string Type, string Value)> references)
    {
        var query = new Dictionary<string, string>
        {
            ["id_product"] = string.Join(",", references.Take(BestBuyDefaults.CatalogCheckBatchSize).Select(reference => $"{reference.Type}|{reference.Value}"))
        };

        return await SendAsync<ProductList>(account, HttpMethod.Get, BestBuyDefaults.ProductsPath, query);
    }

    /// <summary>
    /// Holds the account's lock for the wait and the whole send, so a second import for the same
    /// account waits for both.
    /// </summary>
    public virtual async Task<BestBuyResponse<OfferImportCreated>> PostOffersAsync(BestBuyAccount account, OfferImportRequest request)
    {
        //offer imports are throttled per account to one per import interval
        var importLock = _importLocks.GetOrAdd(account.Id, _ => new SemaphoreSlim(1, 1));
        await importLock.WaitAsync();
        try
        {
            if (_lastOfferImport.TryGetValue(account.Id, out var lastImport))
            {
                // Measures from the last send; a negative result means the interval has already
                // passed and no wait is needed.
                var wait = lastImport.Add(BestBuyDefaults.OfferImportInterval) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await LogMessageAsync($"BestBuy | Store {account.Id}: waiting {wait.TotalSeconds:0}s before the next offer import.");
                    // The sleep is capped at one interval even if the computed wait is longer.
                    await Task.Delay(wait > BestBuyDefaults.OfferImportInterval ? BestBuyDefaults.OfferImportInterval : wait);
                }
            }

            var result = await SendAsync<OfferImportCreated>(account, HttpMethod.Post, BestBuyDefaults.OffersPath, body: request, timeout: TimeSpan.FromSeconds(120));
            // Set after every send, failed ones included, so a failed import also starts a new
            // interval.
            _lastOfferImport[account.Id] = DateTime.UtcNow;

            // A success without an import id is turned into a failure, since the import could not
            // be polled later.
            if (result.IsSuccess && result.Data?.ImportId == null)
            {
                result.IsSuccess = false;
                result.Error = "BestBuy did not return an import_id.";
            }

            return result;
        }
        finally
        {
            importLock.Release();
        }
    }

    public virtual async Task<BestBuyResponse<OfferImportStatus>> GetOfferImportAsync(BestBuyAccount account, long importId) =>
        await SendAsync<OfferImportStatus>(account, HttpMethod.Get, BestBuyDefaults.OfferImportsPath + "/" + importId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Fetched as raw bytes so the report is returned in whatever format the server sends.
    /// </summary>
    public virtual async Task<BestBuyResponse<byte[]>> GetOfferImportErrorReportAsync(BestBuyAccount account, long importId) =>
        await SendAsync<byte[]>(account, HttpMethod.Get, BestBuyDefaults.OfferImportsPath + "/" + importId.ToString(CultureInfo.InvariantCulture) + "/error_report");

    /// <summary>
    /// A null sku is dropped from the query; max 0 becomes 1 and offset -5 becomes 0.
    /// </summary>
    public virtual async Task<BestBuyResponse<OfferList>> GetOffersAsync(BestBuyAccount account, string sku = null, int max = 100, int offset = 0)
    {
        var query = new Dictionary<string, string>
        {
            ["offer_sku"] = sku,
            ["max"] = Math.Clamp(max, 1, BestBuyDefaults.PageSize).ToString(CultureInfo.InvariantCulture),
            ["offset"] = Math.Max(0, offset).ToString(CultureInfo.InvariantCulture)
        };

        return await SendAsync<OfferList>(account, HttpMethod.Get, BestBuyDefaults.OffersPath, query);
    }

    /// <summary>
    /// Order ids beyond MaxOrderIdsPerQuery are dropped, and a null or empty list or a missing
    /// start date leaves those parameters out.
    /// </summary>
    public virtual async Task<BestBuyResponse<OrderList>> GetOrdersAsync(BestBuyAccount account, DateTime? startDate = null, IList<string> orderIds = null, int limit = 100, int offset = 0)
    {
        var query = new Dictionary<string, string>
        {
            ["start_update_date"] = startDate.HasValue ? FormatDate(startDate.Value) : null,
            ["order_ids"] = orderIds?.Any() == true ? string.Join(",", orderIds.Take(BestBuyDefaults.MaxOrderIdsPerQuery)) : null,
            ["order_tax_mode"] = BestBuyDefaults.OrderTaxModeExcluded,
            ["sort"] = BestBuyDefaults.OrdersSort,
            ["max"] = Math.Clamp(limit, 1, BestBuyDefaults.PageSize).ToString(CultureInfo.InvariantCulture),
            ["offset"] = Math.Max(0, offset).ToString(CultureInfo.InvariantCulture)
        };

        return await SendAsync<OrderList>(account, HttpMethod.Get, BestBuyDefaults.OrdersPath, query);
    }

    /// <summary>
    /// The order id is escaped because it is a path segment; as a PUT this call is retried only
    /// after a 429.
    /// </summary>
    public virtual async Task<BestBuyResponse<JToken>> AcceptOrderAsync(BestBuyAccount account, string orderId, AcceptOrderRequest request) =>
        await SendAsync<JToken>(account, HttpMethod.Put, BestBuyDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderId) + "/accept", body: request);

    public virtual async Task<BestBuyResponse<JToken>> UpdateTrackingAsync(BestBuyAccount account, string orderId, TrackingRequest request) =>
        await SendAsync<JToken>(account, HttpMethod.Put, BestBuyDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderId) + "/tracking", body: request);

    /// <summary>
    /// Sends an empty body with Content-Length 0 rather than no content at all.
    /// </summary>
    public virtual async Task<BestBuyResponse<JToken>> ShipOrderAsync(BestBuyAccount account, string orderId) =>
        await SendAsync<JToken>(account, HttpMethod.Put, BestBuyDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderId) + "/ship", emptyBody: true);

    public virtual async Task<BestBuyResponse<JToken>> CancelOrderAsync(BestBuyAccount account, string orderId) =>
        await SendAsync<JToken>(account, HttpMethod.Put, BestBuyDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderId) + "/cancel", emptyBody: true);

    #endregion
}
