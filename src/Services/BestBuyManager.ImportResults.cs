/*
 * Reconciles local Best Buy offer records with the outcome of an offer import.
 * ProcessImportResultAsync loads the offers tagged with an import id and fetches the import
 * status. It then either keeps waiting, detaches offers from an import pending too long, or clears
 * the import tags and records per-offer errors. Those errors come from a failed status or from the
 * import's error report, which ParseErrorReport turns into a case-insensitive SKU-to-error map
 * using the quote-aware ParseCsv. ApplyShopOffer and MarkOfferNotFoundAsync copy remote offer
 * state onto a local offer or mark it removed, and both can reset LastPrice and LastStock.
 */
using MelveVo.Plugin.Marketplace.BestBuy.Api;
using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using System.Globalization;
using System.Text;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents Best Buy import processing
/// </summary>
public partial class BestBuyManager
{
    #region Methods

    /// <summary>
    /// Processes the result of a Best Buy offer import
    /// </summary>
    /// <param name="account">Best Buy account</param>
    /// <param name="importId">Import identifier</param>
    protected virtual async Task ProcessImportResultAsync(BestBuyAccount account, long importId)
    {
        // Only offers still carrying this import id are handled; when none remain, no remote call
        // is made.
        var offers = await _offerService.GetOffersByImportIdAsync(account.Id, importId);
        if (!offers.Any())
            return;

        // The invariant-culture id is the reference attached to every import-level log entry
        // below.
        var importText = importId.ToString(CultureInfo.InvariantCulture);
        var response = await _bestBuyHttpClient.GetOfferImportAsync(account, importId);
        // When the status request fails, the offers keep their import id, so a later run can check
        // the same import again.
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, BestBuyLogType.Import, BestBuyLogLevel.Error,
                $"Unable to check Best Buy import {importId}: {response.Error}", response.FormatDetails(), 0, 0, importText);
            return;
        }

        var import = response.Data;
        // The status is trimmed and upper-cased before comparing with the complete and failed
        // constants; a null import or status falls into the pending branch.
        var status = import?.Status?.Trim().ToUpperInvariant();
        var checkedOnUtc = DateTime.UtcNow;
        var details = response.FormatDetails();
        if (status != BestBuyDefaults.ImportStatusComplete && status != BestBuyDefaults.ImportStatusFailed)
        {
            // Min skips offers without a send time. If none has one, the fallback to now makes the
            // check true and the method keeps waiting. Offers are detached only once the oldest
            // send time is older than now minus PendingImportTimeout.
            if ((offers.Min(offer => offer.ImportSentOnUtc) ?? checkedOnUtc) >= checkedOnUtc - BestBuyDefaults.PendingImportTimeout)
                return;

            // Clearing ImportId, ImportSentOnUtc and LastStatusCheckUtc stops
            // GetOffersByImportIdAsync from returning these offers for this import again.
            foreach (var offer in offers)
            {
                offer.ImportId = null;
                offer.ImportSentOnUtc = null;
                offer.LastStatusCheckUtc = null;

                await _offerService.UpdateOfferAsync(offer);
            }

            await _logService.LogAsync(account, BestBuyLogType.Import, BestBuyLogLevel.Warning,
                $"Best Buy import {importId} finished with status {import?.Status} after {BestBuyDefaults.PendingImportTimeout.TotalHours:0.#} hours; {offers.Count} offers will be rechecked.",
                details, 0, 0, importText);
            return;
        }

        // Keys match case-insensitively, and TryAdd keeps the first error for a SKU.
        var errorBySku = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        string? importError = null;
        // A failed import gives every offer the same error. The per-line report is fetched only
        // for completed imports that have error lines and a report flagged as available. Import is
        // non-null here because status was derived from it.
        if (status == BestBuyDefaults.ImportStatusFailed)
            importError = $"Best Buy import {importId} failed: {(string.IsNullOrWhiteSpace(import!.ReasonStatus) ? import.Status : import.ReasonStatus)}";
        else if (import!.LinesInError > 0 && import.HasErrorReport == true)
        {
            var errorReportResponse = await _bestBuyHttpClient.GetOfferImportErrorReportAsync(account, importId);
            var errorReport = errorReportResponse.IsSuccess
                ? ParseErrorReport(errorReportResponse.Data, errorReportResponse.ContentType)
                : null;
            // When the report cannot be fetched or parsed, a warning is logged with the body or
            // error capped at 2000 characters. ErrorBySku then stays empty, so every offer is
            // handled as succeeded below.
            if (errorReport is null)
            {
                var responseText = errorReportResponse.Bytes is null
                    ? errorReportResponse.Error
                    : Encoding.UTF8.GetString(errorReportResponse.Bytes);
                await _logService.LogAsync(account, BestBuyLogType.Import, BestBuyLogLevel.Warning,
                    $"Unable to read Best Buy import {importId} error report.", CommonHelper.EnsureMaximumLength(responseText, 2000),
                    0, 0, importText);
            }
            else
            {
                foreach (var (sku, error) in errorReport)
                    errorBySku.TryAdd(sku, error);
            }
        }

        // Counts offers that received an error, not counting removed offers.
        var failed = 0;
        foreach (var offer in offers)
        {
            // Every offer is detached from the import, whatever its outcome.
            offer.ImportId = null;
            offer.ImportSentOnUtc = null;

            var error = importError;
            // A null Reference is looked up as an empty string because Dictionary lookups throw on
            // a null key.
            if (error is null && errorBySku.TryGetValue(offer.Reference ?? string.Empty, out var offerError))
                error = $"Best Buy import {importId}: {offerError}";

            // Removed offers are saved with their import tags cleared; any error is only logged as
            // a warning and not counted.
            if (offer.Status == BestBuyOfferStatus.Removed)
            {
                await _offerService.UpdateOfferAsync(offer);
                if (!string.IsNullOrEmpty(error))
                    await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Warning,
                        $"Ignored Best Buy offer error for removed offer {GetOfferText(offer)}: {error}", details,
                        0, offer.ProductId, offer.Gtin);
                continue;
            }

            if (!string.IsNullOrEmpty(error))
            {
                failed++;
                // Active and Inactive offers keep their status but get LastError, capped at 4000
                // characters. LastPrice and LastStock are nulled, the same reset ApplyShopOffer
                // applies when remote values differ. Other statuses are handed to FailOfferAsync
                // with the flag set to true.
                if (offer.Status is BestBuyOfferStatus.Active or BestBuyOfferStatus.Inactive)
                {
                    offer.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
                    offer.LastPrice = null;
                    offer.LastStock = null;

                    await _offerService.UpdateOfferAsync(offer);
                    await _logService.LogAsync(account, BestBuyLogType.Offer, BestBuyLogLevel.Error,
                        $"Processing failed for {GetOfferText(offer)}: {error}", details,
                        0, offer.ProductId, offer.Gtin);
                }
                else
                    await FailOfferAsync(account, offer, error, details, true);

                continue;
            }

            // Successful offers only have LastStatusCheckUtc nulled; LastError and the stored
            // price and stock are left as they were.
            offer.LastStatusCheckUtc = null;
            await _offerService.UpdateOfferAsync(offer);
        }

        // A failed import logs at Error level. Any failed offer or any reported error line logs at
        // Warning, even when the errors hit only removed offers or the report was unreadable.
        // Otherwise the level is Information, and missing counters print as 0.
        await _logService.LogAsync(account, BestBuyLogType.Import,
            status == BestBuyDefaults.ImportStatusFailed
                ? BestBuyLogLevel.Error
                : failed > 0 || import.LinesInError > 0
                    ? BestBuyLogLevel.Warning
                    : BestBuyLogLevel.Information,
            status == BestBuyDefaults.ImportStatusFailed
                ? importError
                : $"Best Buy import {importId}: success {import.LinesInSuccess ?? 0}, errors {import.LinesInError ?? 0}, inserted {import.OfferInserted ?? 0}, updated {import.OfferUpdated ?? 0}, deleted {import.OfferDeleted ?? 0}.",
            details, 0, 0, importText);
    }

    /// <summary>
    /// Parses Best Buy import error report and returns SKU => error dictionary if succeed
    /// </summary>
    /// <param name="bytes">Error report bytes</param>
    /// <param name="contentType">Error report content type</param>
    /// <returns>SKU => error dictionary</returns>
    protected static IDictionary<string, string>? ParseErrorReport(byte[]? bytes, string? contentType)
    {
        // Null means the report is unusable, and the caller then logs the raw response.
        if (bytes is null || bytes.Length == 0)
            return null;

        // Content beginning with "PK" is a ZIP container, such as a spreadsheet, and is rejected.
        if (bytes.Length > 1 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K')
            return null;

        // A leading byte-order mark is stripped, and text starting with '<' (XML or HTML) is
        // rejected.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        if (text.TrimStart().StartsWith('<'))
            return null;

        // The text is parsed only if the content type mentions csv or the text holds a semicolon
        // or a comma.
        if (contentType?.Contains("csv", StringComparison.InvariantCultureIgnoreCase) != true &&
            !text.Contains(';') &&
            !text.Contains(','))
            return null;

        try
        {
            // The header line decides the delimiter: semicolon only if it appears more often than
            // comma, with ties going to comma. For example, "sku;error;price,eur" has two
            // semicolons and one comma, so ';' is used.
            var firstLine = text.Split('\n')[0];
            var delimiter = firstLine.Count(character => character == ';') > firstLine.Count(character => character == ',')
                ? ';'
                : ',';
            var rows = ParseCsv(text, delimiter);
            // A header plus at least one data row is required.
            if (rows.Count < 2)
                return null;

            var header = rows[0].Select(column => column.Trim().ToLowerInvariant()).ToList();
            // SKU columns match the listed names exactly after trimming and lower-casing, and the
            // first match wins.
            var skuIndex = header.FindIndex(column => column is "sku" or "reference" or "seller_product_id" or "constructeur" or "manufacturer");
            // A column containing both "error" and "lin", such as "error_line", is preferred over
            // any other column containing "error".
            var errorIndex = header.FindIndex(column => column.Contains("error") && column.Contains("lin"));
            if (errorIndex < 0)
                errorIndex = header.FindIndex(column => column.Contains("error"));

            if (skuIndex < 0 || errorIndex < 0)
                return null;

            var result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var row in rows.Skip(1))
            {
                // Rows too short to reach both columns, or with a blank SKU, are skipped.
                if (row.Count <= Math.Max(skuIndex, errorIndex) || string.IsNullOrWhiteSpace(row[skuIndex]))
                    continue;

                var sku = row[skuIndex].Trim();
                var error = row[errorIndex].Trim();
                // Repeated SKUs are joined with " | ", so rows "A,x" and "A,y" give "x | y". An
                // empty earlier error is simply replaced.
                result[sku] = result.TryGetValue(sku, out var previousError) && !string.IsNullOrEmpty(previousError)
                    ? previousError + " | " + error
                    : error;
            }

            return result;
        }
        catch
        {
            // Any exception during parsing also yields null.
            return null;
        }
    }

    /// <summary>
    /// Parses CSV content handling quoted values
    /// </summary>
    /// <param name="text">CSV text</param>
    /// <param name="delimiter">Delimiter character</param>
    /// <returns>Rows and columns</returns>
    protected static IList<List<string>> ParseCsv(string text, char delimiter)
    {
        // The text is scanned one character at a time: value accumulates the current field, and
        // quoted tracks whether the scan is inside quotes.
        var rows = new List<List<string>>();
        var row = new List<string>();
        var value = new StringBuilder();
        var quoted = false;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                // Inside quotes, a doubled quote adds one literal quote and skips the second. A
                // single quote closes the quoted part, and delimiters and line breaks inside
                // quotes stay literal.
                if (character == '"')
                {
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        value.Append('"');
                        index++;
                    }
                    else
                        quoted = false;

                    continue;
                }

                value.Append(character);
                continue;
            }

            // A quote outside quotes opens quoted mode anywhere in a field and is not kept, so
            // a"b"c yields abc.
            if (character == '"')
            {
                quoted = true;
                continue;
            }

            if (character == delimiter)
            {
                row.Add(value.ToString());
                value.Clear();
                continue;
            }

            if (character is '\n' or '\r')
            {
                // A \r\n pair counts as one line break, and a lone \r or \n also ends the row.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    index++;

                row.Add(value.ToString());
                value.Clear();

                // Rows whose fields are all blank, such as empty lines, are dropped.
                if (row.Any(value => !string.IsNullOrWhiteSpace(value)))
                    rows.Add(row);

                row = [];
                continue;
            }

            value.Append(character);
        }

        // The last row is flushed because the text may not end with a line break; after a trailing
        // break, the leftover empty row is dropped.
        row.Add(value.ToString());
        if (row.Any(value => !string.IsNullOrWhiteSpace(value)))
            rows.Add(row);

        return rows;
    }

    /// <summary>
    /// Applies Best Buy offer state to the local offer and returns the previous offer status
    /// </summary>
    /// <param name="offer">Offer to update</param>
    /// <param name="shopOffer">Best Buy offer state</param>
    /// <returns>Previous offer status</returns>
    protected static BestBuyOfferStatus ApplyShopOffer(BestBuyOffer offer, ShopOffer shopOffer)
    {
        // The status is captured before being overwritten so the caller can detect a transition.
        var previousStatus = offer.Status;
        // Remote id, SKU and title replace local values only when present. SKU is trimmed and
        // capped at 50 characters, and title at 400.
        offer.BestBuyOfferId = shopOffer.OfferId ?? offer.BestBuyOfferId;
        offer.ProductSku = string.IsNullOrWhiteSpace(shopOffer.ProductSku)
            ? offer.ProductSku
            : CommonHelper.EnsureMaximumLength(shopOffer.ProductSku.Trim(), 50);
        offer.ProductTitle = string.IsNullOrWhiteSpace(shopOffer.ProductTitle)
            ? offer.ProductTitle
            : CommonHelper.EnsureMaximumLength(shopOffer.ProductTitle.Trim(), 400);
        // A successful read resets the retry state.
        offer.LastStatusCheckUtc = DateTime.UtcNow;
        offer.Attempts = 0;
        offer.NextAttemptOnUtc = null;

        // Only an Active value of exactly true counts as active; null or false marks the offer
        // inactive.
        if (shopOffer.Active == true)
        {
            offer.Status = BestBuyOfferStatus.Active;
            offer.LastError = null;
        }
        else
        {
            offer.Status = BestBuyOfferStatus.Inactive;
            // Blank reasons are dropped and the rest are joined with " | ". With no reasons, a
            // fixed message is used, and the result is capped at 4000 characters.
            var reasons = shopOffer.InactivityReasons?
                .Where(reason => !string.IsNullOrWhiteSpace(reason))
                .ToList()
                ?? [];
            offer.LastError = CommonHelper.EnsureMaximumLength(reasons.Any()
                ? string.Join(" | ", reasons)
                : "Offre inactive sur Best Buy.", 4000);
        }

        // If either the price or the quantity differs, both are cleared. For example, a stored
        // price of 10 against a remote 12 nulls both, even when stock matches.
        if (shopOffer.Price != offer.LastPrice || shopOffer.Quantity != offer.LastStock)
        {
            offer.LastPrice = null;
            offer.LastStock = null;
        }

        return previousStatus;
    }

    /// <summary>
    /// Marks a missing Best Buy offer as removed
    /// </summary>
    /// <param name="offer">Offer</param>
    protected virtual async Task MarkOfferNotFoundAsync(BestBuyOffer offer)
    {
        // The offer becomes Removed with a fixed message, its data hash and stored price and stock
        // cleared and the check time stamped. ProcessImportResultAsync then only logs later import
        // errors for it.
        offer.Status = BestBuyOfferStatus.Removed;
        offer.LastError = "Offre absente du feed actif Best Buy.";
        offer.DataHash = null;
        offer.LastPrice = null;
        offer.LastStock = null;
        offer.LastStatusCheckUtc = DateTime.UtcNow;
        await _offerService.UpdateOfferAsync(offer);
    }

    #endregion
}
