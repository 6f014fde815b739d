using System;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services
{
    /// <summary>
    /// Captures everything about a Best Buy API request so the plugin can log
    /// the exact request/response and surface Best Buy's own error detail.
    /// </summary>
    /// <typeparam name="TResult">The type the response body is deserialized into.</typeparam>
    public class BestBuyResponse<TResult>
    {
        /// <summary>True when the HTTP call and the response deserialization both succeeded.</summary>
        public bool IsSuccess { get; set; }

        /// <summary>The HTTP status returned by Best Buy (0 when the request never reached it).</summary>
        public int StatusCode { get; set; }

        /// <summary>The HTTP method sent (GET, POST, ...).</summary>
        public string Method { get; set; }

        /// <summary>The full URL that was requested.</summary>
        public string Url { get; set; }

        /// <summary>The request body sent, as raw content.</summary>
        public string RequestBody { get; set; }

        /// <summary>The raw response body returned by Best Buy.</summary>
        public string Body { get; set; }

        /// <summary>The exact response bytes Best Buy returned - the file for a label or
        /// template download. Set only for binary (not JSON) responses.</summary>
        public byte[] Bytes { get; set; }

        /// <summary>The Content-Type Best Buy returned, e.g. application/pdf.</summary>
        public string ContentType { get; set; }

        /// <summary>The body deserialized into <typeparamref name="TResult"/> (set when successful).</summary>
        public TResult Data { get; set; }

        /// <summary>The best human-readable error message we could derive.</summary>
        public string Error { get; set; }

        /// <summary>Best Buy's error code for a failed call.</summary>
        public string ErrorCode { get; set; }

        /// <summary>How long the round-trip took, in milliseconds.</summary>
        public int DurationMs { get; set; }

        /// <summary>True when this failed call returned Best Buy's given <c>code</c>, either as the
        /// parsed error code or embedded in the raw error text.</summary>
        public bool HasErrorCode(string code)
        {
            if (IsSuccess || string.IsNullOrEmpty(code))
                return false;

            return string.Equals(ErrorCode, code, StringComparison.InvariantCulture) ||
                Error?.Contains(code, StringComparison.InvariantCulture) == true;
        }

        /// <summary>
        /// Builds the human-readable block written to the activity log: the request that went
        /// out, how long it took and what Best Buy answered, truncated to the logged length limit.
        /// </summary>
        public string FormatDetails()
        {
            var log = new System.Text.StringBuilder();

            log.AppendLine($"{Method} {Url}");

            if (!string.IsNullOrEmpty(RequestBody))
                log.AppendLine(Indent(RequestBody));

            log.AppendLine();
            log.AppendLine(StatusCode > 0 ? $"Response {StatusCode} in {DurationMs} ms" : "Request never reached Best Buy");

            //binary responses (a label or template file) contain no text - the raw bytes are what
            //we need, so they are never logged or parsed as text
            if (typeof(TResult) == typeof(byte[]) && IsSuccess)
                log.AppendLine($"Received {Bytes?.Length ?? 0} byte {ContentType} file");
            else if (!string.IsNullOrEmpty(Body))
                log.AppendLine(Indent(Body));

            if (!string.IsNullOrEmpty(Error))
            {
                log.AppendLine();
                log.AppendLine($"Error: {Error}");
            }

            return BestBuyLogService.Truncate(log.ToString().TrimEnd(), BestBuyDefaults.MaxLoggedBodyLength);
        }

        /// <summary>Pretty-prints a JSON payload so it is readable in the log table.</summary>
        private static string Indent(string bodyText)
        {
            try
            {
                var token = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(bodyText, BestBuyHttpClient.SerializerSettings);
                return token?.ToString(Formatting.Indented) ?? bodyText;
            }
            catch
            {
                return bodyText;
            }
        }
    }
}
