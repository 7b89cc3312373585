/*
 * Configuration of one HTTP request in a device step list, as read by GenericHttpStepExecutor.
 * Several string properties hold JSON objects that map names to JSON paths, XML element names,
 * regex patterns or token names.
 */
namespace GalroBex.Services.StickRequest
{
    public class UsbDeviceHttpStep
    {
        public Guid Id { get; set; }
        public int UsbDeviceId { get; set; }
        public int OrderedNumber { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public string? Headers { get; set; }
        public string? Body { get; set; }
        public string? Cookies { get; set; }
        public bool StoreCookiesForNextSteps { get; set; } = false;
        public int DelayAfterMs { get; set; } = 0;
        /// <summary>
        /// The executor sorts by this property. OrderedNumber plays no part in the order.
        /// </summary>
        public int Order { get; set; } = 0;
        public string ExpectedJsonPath { get; set; }
        public string ExpectedValue { get; set; }
        public bool DynamicBodyIsJson { get; set; }
        public bool IsLoginStep { get; set; } = false;
        /// <summary>
        /// Defaults to five minutes and applies only to login steps. Null makes the login run every
        /// time.
        /// </summary>
        public TimeSpan? TimeoutForSessions { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Holds a JSON path or an XML element name, depending on the shape of the source response.
        /// </summary>
        public string DynamicBodyFromStepResponseJsonPath { get; set; }
        public Guid DynamicBodyHttpRequestId { get; set; }
        /// <summary>
        /// The body template; _token_jalvolor_ in it is replaced by the value extracted from the
        /// earlier step's response.
        /// </summary>
        public string DynamicBodyBuildBodyFromJToken { get; set; }
        public string? ContentType { get; set; }
        public string? ExtractRegex { get; set; }
        public string? ExtractRegexes { get; set; }
        public bool ExpectedIsJsonPath { get; set; } = false;
        public string? TokenNameToStore { get; set; }
        public string? UseGlobalTokens { get; set; }
        public string? ExtractCookiesFromContent { get; set; }
        public string? StoreResponseValuesJsonPaths { get; set; }
        public string? StoreResponseValuesXmlElements { get; set; }
        public string? StoreResponseValuesRegexPatterns { get; set; }
        /// <summary>
        /// Counts total attempts, not extra retries. A value below 1 still gives one attempt.
        /// </summary>
        public int MaxRetries { get; set; } = 3;
        public int RetryDelayMs { get; set; } = 1000;
        /// <summary>
        /// A response value that signals a lost session and restarts the list with a fresh login.
        /// An empty string disables it.
        /// </summary>
        public string ExpectedGoUserPasswordStep { get; set; } = string.Empty;
    }
}
