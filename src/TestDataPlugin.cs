/*
 * Asks the licence server once per object and caches the resulting status, message and trial end.
 * Status and message reads run CheckAsync, which returns the cached values when a status is
 * already set. RefreshRegisterAsync clears the status to force a new request. Every request goes
 * through AskServerAsync, which appends each exchange to a debug log and failures to an error
 * list. Neither the log nor the list is ever emptied.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.BestBuy;

/// <summary>
/// Licence client: asks the licence server, at the address from the application's configuration
/// (<see cref="LicenseServerUrlKey"/>), about the serial number and the store URL. Anything but an
/// answer that grants the licence leaves a status that the manager blocks.
/// </summary>
public class TestDataPlugin
{
    public const string LicenseServerUrlKey = "MelveVo:LicenseServerUrl";

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    /// <summary>
    /// Both accumulate over every request this object makes, so HasErrors stays true after a later
    /// successful check.
    /// </summary>
    private readonly List<string> _errors = [];
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Null until the first check. Once set, CheckAsync returns at once without asking the server.
    /// </summary>
    private LicenseStatus? _status;
    private string _message;
    private string _trialPeriodEnd;

    public TestDataPlugin(IConfiguration configuration, IHttpClientFactory httpClientFactory,
        ISettingService settingService, IStoreContext storeContext)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;
    }

    /// <summary>
    /// Sends the serial number and the store URL to the licence server; returns its JSON answer, or null with the error recorded
    /// </summary>
    private async Task<JObject> AskServerAsync(string path)
    {
        var serverUrl = _configuration[LicenseServerUrlKey];
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _errors.Add("No licence server address is configured.");
            return null;
        }

        var settings = await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>();
        // The serial number is sent as an empty string when the setting is null. The store URL is
        // empty when there is no current store.
        var request = new { plugin = BestBuyDefaults.SystemName, serialNumber = settings.SerialNumber ?? string.Empty, storeUrl = await GetStoreUrlAsync() };
        try
        {
            using var client = _httpClientFactory.CreateClient(nameof(TestDataPlugin));
            client.Timeout = TimeSpan.FromSeconds(BestBuyDefaults.RequestTimeoutSeconds);
            // TrimEnd keeps a single slash between the configured address and the path when the
            // address ends in '/'.
            using var response = await client.PostAsJsonAsync(serverUrl.TrimEnd('/') + path, request);
            var body = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"POST {path}: {(int)response.StatusCode} {body}");
            // An empty body counts as an empty object. A body that is not JSON throws a
            // JsonException, caught below, even on a success status.
            var answer = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            if (response.IsSuccessStatusCode)
                return answer;

            // The server's "message" field is used when present; otherwise the raw body is.
            _errors.Add($"The licence server refused the request ({(int)response.StatusCode}): {answer.Value<string>("message") ?? body}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // An HttpClient timeout arrives as TaskCanceledException. Any other exception type
            // propagates to the caller.
            _debug.AppendLine($"POST {path}: {ex.Message}");
            _errors.Add($"The licence server did not answer: {ex.Message}");
        }

        return null;
    }

    private async Task CheckAsync()
    {
        if (_status.HasValue)
            return;

        var settings = await _settingService.LoadSettingAsync<BestBuyMarketplaceSettings>();
        var answer = await AskServerAsync("/api/license/check");
        // The "status" field is matched case-insensitively against LicenseStatus names. A missing,
        // unknown or failed answer falls back to TrialExpired when no serial number is set, and to
        // Expired otherwise.
        _status = Enum.TryParse<LicenseStatus>(answer?.Value<string>("status"), true, out var status)
            ? status
            : string.IsNullOrWhiteSpace(settings.SerialNumber) ? LicenseStatus.TrialExpired : LicenseStatus.Expired;
        _trialPeriodEnd = answer?.Value<string>("trialPeriodEnd") ?? string.Empty;
        // For the two expired states, the text adds the last recorded error, which may come from
        // an earlier request, or else the server's message. Any other status shows the server's
        // message as it is.
        _message = _status is LicenseStatus.Expired or LicenseStatus.TrialExpired
            ? $"The licence of the Best Buy marketplace plugin is not valid ({_status}). {_errors.LastOrDefault() ?? answer?.Value<string>("message")}".Trim()
            : answer?.Value<string>("message") ?? string.Empty;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        await CheckAsync();
        // CheckAsync always assigns _status, so Value is set here.
        return _status.Value;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        await CheckAsync();
        return _message;
    }

    /// <summary>
    /// This reads only the cache: it returns an empty string until a check has run.
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEnd ?? string.Empty;
    }

    public async Task RefreshRegisterAsync()
    {
        // Clearing the status makes CheckAsync reload the settings and ask the server again.
        _status = null;
        await CheckAsync();
    }

    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await AskServerAsync("/api/license/renew-trial");
        if (answer == null)
            return false;

        await RefreshRegisterAsync();
        // Returns true only when the renewal request succeeds and the fresh check then reports
        // Trial. A failed renewal returns false and leaves the cached status unchanged.
        return _status == LicenseStatus.Trial;
    }

    public string GetDebug()
    {
        return _debug.ToString();
    }

    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }
}
