/*
 * Drives a device's web interface through an ordered list of configured HTTP requests and carries
 * state from one request to the next. Each instance keeps three stores: a cookie container, a
 * dictionary of cookies sent as a manual Cookie header, and a dictionary of named tokens. Values
 * captured from responses by JSON path, XML element or regex go into these stores. They are
 * substituted into later headers, cookies and bodies wherever the text _name_ appears. Each step
 * is retried up to its MaxRetries and can be checked against an expected value. A login step is
 * skipped while the last login is recent. Because all of this state lives in the instance, reusing
 * one executor across calls keeps a session alive.
 */
using GalroBex.Models.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalroBex.Services.StickRequest
{
    public class GenericHttpStepExecutor
    {
        private readonly HttpClient _client;
        private readonly CookieContainer _cookieContainer;
        /// <summary>
        /// Holds cookies captured from Set-Cookie headers or from response text, keyed by cookie
        /// name, so a later capture of the same name replaces the earlier one. They are sent on
        /// every later request as one Cookie header.
        /// </summary>
        private readonly Dictionary<string, string> _globalCookies = new();
        /// <summary>
        /// Holds named values that are substituted as _name_ into headers, cookie values and
        /// bodies, and that UseGlobalTokens looks up. They last as long as the executor, so tokens
        /// from one ExecuteStepsAsync call are still present in the next.
        /// </summary>
        private readonly Dictionary<string, string> _globalTokens = new();
        /// <summary>
        /// Records when a login step last ran or was skipped. DateTime.MinValue forces the next
        /// login step to run.
        /// </summary>
        private DateTime dateTimeTimeout = DateTime.MinValue;

        /// <summary>
        /// The handler shares _cookieContainer, so cookies added per step and cookies the server
        /// sets are both sent automatically on later requests to matching URIs. Gzip and deflate
        /// responses are decompressed before they are read.
        /// </summary>
        public GenericHttpStepExecutor()
        {
            _cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler
            {
                CookieContainer = _cookieContainer,
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
            };
            _client = new HttpClient(handler);
        }

        /// <summary>
        /// Runs the steps in ascending Order. Each step's response text is kept under its Id in
        /// stepResults, so a later step can build its body from an earlier one. A step that throws
        /// on every attempt is recorded as null. A step whose expected-value check keeps failing is
        /// not recorded at all, and the next step still runs.
        /// </summary>
        public async Task ExecuteStepsAsync(UserUsbDevice device, List<UsbDeviceHttpStep> steps)
        {
            var stepResults = new Dictionary<Guid, string>();

            foreach (var step in steps.OrderBy(x => x.Order))
            {
                if (step.IsLoginStep)
                {
                    // A login step is skipped while it falls inside its window, and skipping also
                    // restarts the window. Example with a five-minute window: login runs at minute
                    // 0. A call at minute 3 skips and resets the time to 3, so a call at minute 7
                    // skips too. The time is set before the request is sent, so a login that fails
                    // still counts as recent. A null TimeoutForSessions makes the login always
                    // run.
                    if (step.TimeoutForSessions.HasValue && dateTimeTimeout.Add(step.TimeoutForSessions.Value) > DateTime.Now)
                    {

                        dateTimeTimeout = DateTime.Now;
                        continue;
                    }
                    else
                    {
                        dateTimeTimeout = DateTime.Now;
                    }
                }
                // Reset for every step. It stays null when every attempt throws before the
                // response is read.
                string responseContent = null;
                int attempt = 0;
                do
                {
                    attempt++;
                    // Each attempt gets its own 10-second limit, which is passed only to
                    // SendAsync. A timeout surfaces as an exception, and the outer catch treats it
                    // as a failed attempt.
                    var cancellationTokenSource = new CancellationTokenSource(10000);
                    try
                    {

                        // The URL is a plain concatenation of device.WebUrl and step.Url with no
                        // separator added. The method string is used exactly as configured.
                        var request = new HttpRequestMessage(new HttpMethod(step.Method), device.WebUrl + step.Url);

                        // Headers are first read as a JSON object of name to value. If that parse
                        // fails, they are read as name:value pairs separated by semicolons, split
                        // on the first colon only so values that contain colons survive. Both
                        // forms replace token placeholders. TryAddWithoutValidation returns false
                        // instead of throwing when a header cannot be added, so such a header is
                        // silently dropped.
                        if (!string.IsNullOrEmpty(step.Headers))
                        {
                            try
                            {
                                var deserializedDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.Headers);
                                foreach (var header in deserializedDict)
                                {
                                    var headerValue = header.Value;
                                    foreach (var token in _globalTokens)
                                    {
                                        // Example: a token named sid with value abc turns the text
                                        // _sid_ into abc.
                                        headerValue = headerValue.Replace("_" + token.Key + "_", token.Value);
                                    }
                                    request.Headers.TryAddWithoutValidation(header.Key, headerValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                var headerPairs = step.Headers.Split(';');
                                foreach (var pair in headerPairs)
                                {
                                    var keyValue = pair.Split(new[] { ':' }, 2);
                                    if (keyValue.Length == 2)
                                    {
                                        var headerValue = keyValue[1].Trim();
                                        foreach (var token in _globalTokens)
                                        {
                                            headerValue = headerValue.Replace("_" + token.Key + "_", token.Value);
                                        }
                                        request.Headers.TryAddWithoutValidation(keyValue[0].Trim(), headerValue);
                                    }
                                }
                            }
                        }

                        // Cookies accept the same two forms, using = as the fallback pair
                        // separator. They go into the shared container scoped to the step's full
                        // URL rather than into a header, so the container also sends them on later
                        // requests that match that URI.
                        if (!string.IsNullOrEmpty(step.Cookies))
                        {
                            try
                            {
                                var deserializedDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.Cookies);
                                foreach (var cookie in deserializedDict)
                                {
                                    var cookieValue = cookie.Value;
                                    foreach (var token in _globalTokens)
                                    {
                                        cookieValue = cookieValue.Replace("_" + token.Key + "_", token.Value);
                                    }
                                    _cookieContainer.Add(new Uri(device.WebUrl + step.Url), new Cookie(cookie.Key, cookieValue));
                                }
                            }
                            catch (Exception ex)
                            {
                                var cookiePairs = step.Cookies.Split(';');
                                foreach (var pair in cookiePairs)
                                {
                                    var keyValue = pair.Split(new[] { '=' }, 2);
                                    if (keyValue.Length == 2)
                                    {
                                        var cookieValue = keyValue[1].Trim();
                                        foreach (var token in _globalTokens)
                                        {
                                            cookieValue = cookieValue.Replace("_" + token.Key + "_", token.Value);
                                        }
                                        _cookieContainer.Add(new Uri(device.WebUrl + step.Url), new Cookie(keyValue[0].Trim(), cookieValue));
                                    }
                                }
                            }
                        }

                        // Captured cookies are rebuilt into a Cookie header from the current
                        // dictionary on every attempt. Example: sid=1 and lang=en give "sid=1;
                        // lang=en".
                        if (_globalCookies.Count > 0)
                        {
                            var cookieHeader = string.Join("; ", _globalCookies.Select(kv => kv.Key + "=" + kv.Value));
                            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                        }

                        // UseGlobalTokens maps a header name to a token name. For example,
                        // {"X-Token":"csrf"} adds an X-Token header carrying the stored csrf
                        // value. Names with no stored token are skipped, and a malformed map is
                        // ignored.
                        if (!string.IsNullOrEmpty(step.UseGlobalTokens))
                        {
                            try
                            {
                                var tokenConfigs = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.UseGlobalTokens);
                                foreach (var tokenConfig in tokenConfigs)
                                {
                                    if (_globalTokens.TryGetValue(tokenConfig.Value, out var tokenValue))
                                    {
                                        request.Headers.TryAddWithoutValidation(tokenConfig.Key, tokenValue);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        // A dynamic body needs at least one earlier result plus a non-blank result
                        // from the step named by DynamicBodyHttpRequestId. A missing result, or a
                        // null one from a step that failed every attempt, leaves Body unchanged.
                        if (!string.IsNullOrEmpty(step.DynamicBodyFromStepResponseJsonPath) && stepResults.Count > 0)
                        {
                            var prevResponse = stepResults.TryGetValue(step.DynamicBodyHttpRequestId, out var responseData) ? responseData : null;
                            if (!string.IsNullOrWhiteSpace(prevResponse))
                            {
                                try
                                {
                                    // This starts as the whole previous response. If no branch
                                    // below replaces it, for example because no regex is set or
                                    // the regex finds no match, the entire response text is what
                                    // gets substituted and stored.
                                    string tokenValue = prevResponse;
                                    // The parser depends on the shape of the previous response. A
                                    // JSON path is used when the step says the source is JSON and
                                    // the text looks like JSON. Otherwise an XML descendant is
                                    // looked up, with the same property holding the element name.
                                    // Otherwise the first capture group of ExtractRegex is used. A
                                    // JSON response with DynamicBodyIsJson false fails the XML
                                    // check, so it goes to the regex branch.
                                    if (step.DynamicBodyIsJson && IsJson(prevResponse))
                                    {
                                        JToken jToken = JToken.Parse(prevResponse).SelectToken(step.DynamicBodyFromStepResponseJsonPath);
                                        // A JSON path that matches nothing yields null, so the
                                        // body is not rebuilt and no token is stored.
                                        tokenValue = jToken?.ToString();
                                    }
                                    else if (IsXml(prevResponse))
                                    {

                                        try
                                        {
                                            var xml = XDocument.Parse(prevResponse);
                                            var element = xml.Descendants(step.DynamicBodyFromStepResponseJsonPath).FirstOrDefault();
                                            tokenValue = element?.Value;
                                            // An element that is missing or empty falls back to
                                            // the regex. Only capture group 1 is read, so the
                                            // pattern must contain at least one group.
                                            if (string.IsNullOrEmpty(tokenValue) && !string.IsNullOrEmpty(step.ExtractRegex))
                                            {
                                                var match = Regex.Match(prevResponse, step.ExtractRegex);
                                                if (match.Success && match.Groups.Count > 1)
                                                {
                                                    tokenValue = match.Groups[1].Value;
                                                }
                                            }

                                        }
                                        catch
                                        {
                                            // Text that starts with < and ends with > but is not
                                            // well-formed XML, such as an HTML page, lands here
                                            // and uses the regex instead.
                                            if (!string.IsNullOrEmpty(step.ExtractRegex))
                                            {
                                                var match = Regex.Match(prevResponse, step.ExtractRegex);
                                                if (match.Success && match.Groups.Count > 1)
                                                {
                                                    tokenValue = match.Groups[1].Value;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(step.ExtractRegex))
                                        {
                                            var match = Regex.Match(prevResponse, step.ExtractRegex);
                                            if (match.Success && match.Groups.Count > 1)
                                            {
                                                tokenValue = match.Groups[1].Value;
                                            }
                                        }
                                    }

                                    if (tokenValue != null)
                                    {
                                        // The template's _token_jalvolor_ is replaced and the
                                        // result overwrites step.Body on the caller's step object.
                                        // The rebuilt body therefore persists in the list for
                                        // retries and for later calls that reuse it.
                                        step.Body = step.DynamicBodyBuildBodyFromJToken.Replace("_token_jalvolor_", tokenValue);
                                    }
                                    // The extracted value is also saved as a global token, so
                                    // later steps can use it as _name_ in headers, cookies and
                                    // bodies.
                                    if (!string.IsNullOrEmpty(step.TokenNameToStore) && !string.IsNullOrEmpty(tokenValue))
                                    {
                                        _globalTokens[step.TokenNameToStore] = tokenValue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }

                        // A body is sent only when the method string is exactly POST or PUT; the
                        // comparison is case-sensitive. Credential placeholders are replaced
                        // first, then global tokens, so a placeholder inside a token's value is
                        // not expanded as a credential.
                        if (!string.IsNullOrEmpty(step.Body) && (step.Method == "POST" || step.Method == "PUT"))
                        {
                            var body = step.Body.Replace("_username_jalvolor_", device.WebUserName).Replace("_password_jalvolor_", device.WebPassword);
                            foreach (var token in _globalTokens)
                            {
                                body = body.Replace("_" + token.Key + "_", token.Value);
                            }
                            // An explicit ContentType always wins. Otherwise the type is text/xml
                            // when the body looks like XML, and application/json for everything
                            // else, including form-encoded text.
                            var contentType = "application/json";
                            if (IsXml(body) && string.IsNullOrEmpty(step.ContentType))
                            {
                                contentType = "text/xml";
                            }
                            else if (!string.IsNullOrEmpty(step.ContentType))
                            {
                                contentType = step.ContentType;
                            }

                            request.Content = new StringContent(body, Encoding.UTF8, contentType);

                        }

                        var response = await _client.SendAsync(request, cancellationTokenSource.Token);
                        // The body is read whatever the status code. An error page is handled like
                        // any other response, and only the expected-value check below can reject
                        // it.
                        responseContent = await response.Content.ReadAsStringAsync();

                        if (step.StoreCookiesForNextSteps)
                        {
                            if (response.Headers.TryGetValues("Set-Cookie", out var cookieHeaders))
                            {
                                foreach (var cookie in cookieHeaders)
                                {
                                    // Only the name=value part before the first semicolon of each
                                    // Set-Cookie is kept, and attributes such as Path are dropped.
                                    // Example: "sid=ab=c; Path=/" stores sid as "ab=c", because
                                    // the split stops at the first =.
                                    var parts = cookie.Split(';')[0].Split('=', 2);
                                    if (parts.Length == 2)
                                    {
                                        _globalCookies[parts[0].Trim()] = parts[1].Trim();
                                    }
                                }
                            }
                        }

                        // Values are stored from the response even when the check further down
                        // fails, so retries and later steps see the values from the latest
                        // attempt. JSON paths or XML element names are used depending on the
                        // response shape, and regex patterns apply to any response. A parse error
                        // skips the rest of this block without failing the step.
                        try
                        {
                            if (IsJson(responseContent) && !string.IsNullOrEmpty(step.StoreResponseValuesJsonPaths))
                            {
                                var jsonObj = JToken.Parse(responseContent);
                                var mappings = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesJsonPaths);

                                foreach (var kvp in mappings)
                                {
                                    var token = jsonObj.SelectToken(kvp.Value);

                                    if (token != null)
                                    {
                                        _globalTokens[kvp.Key] = token.ToString();
                                    }
                                }
                            }
                            else if (IsXml(responseContent) && !string.IsNullOrEmpty(step.StoreResponseValuesXmlElements))
                            {
                                var xml = XDocument.Parse(responseContent);
                                var mappings = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesXmlElements);

                                foreach (var kvp in mappings)
                                {
                                    var element = xml.Descendants(kvp.Value).FirstOrDefault();
                                    if (element != null)
                                    {
                                        _globalTokens[kvp.Key] = element.Value;
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(step.StoreResponseValuesRegexPatterns))
                            {
                                var regexMappings = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesRegexPatterns);

                                foreach (var kvp in regexMappings)
                                {
                                    var match = Regex.Match(responseContent, kvp.Value);
                                    if (match.Success && match.Groups.Count > 1)
                                    {
                                        _globalTokens[kvp.Key] = match.Groups[1].Value;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // A second name-to-pattern map that also writes capture group 1 into the
                        // tokens. It is guarded separately, so an error here leaves the earlier
                        // storage intact.
                        if (!string.IsNullOrEmpty(step.ExtractRegexes))
                        {
                            try
                            {
                                var regexConfigs = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.ExtractRegexes);
                                foreach (var regexConfig in regexConfigs)
                                {
                                    var match = Regex.Match(responseContent, regexConfig.Value);
                                    if (match.Success && match.Groups.Count > 1)
                                    {
                                        _globalTokens[regexConfig.Key] = match.Groups[1].Value;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        // Captures cookie values from the response body by capture group 1 into
                        // the manual Cookie dictionary. The map's JSON is parsed outside the
                        // per-pattern try, so a malformed map fails the attempt and triggers a
                        // retry.
                        if (!string.IsNullOrEmpty(step.ExtractCookiesFromContent))
                        {
                            var cookieConfigs = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.ExtractCookiesFromContent);
                            foreach (var cookieConfig in cookieConfigs)
                            {
                                try
                                {
                                    var match = Regex.Match(responseContent, cookieConfig.Value);
                                    if (match.Success && match.Groups.Count > 1)
                                    {
                                        _globalCookies[cookieConfig.Key] = match.Groups[1].Value;
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }

                        // When ExpectedJsonPath is set, the step is accepted only if the response
                        // matches. The match is by JSON path when ExpectedIsJsonPath is set and
                        // the response looks like JSON, by XML element name when it looks like
                        // XML, and by substring otherwise. When it is unset, any response that
                        // arrives counts as success.
                        if (!string.IsNullOrEmpty(step.ExpectedJsonPath))
                        {
                            bool isValid = false;
                            try
                            {
                                if (step.ExpectedIsJsonPath && IsJson(responseContent))
                                {
                                    JToken token = JToken.Parse(responseContent).SelectToken(step.ExpectedJsonPath);
                                    var actual = token?.ToString();
                                    isValid = actual == step.ExpectedValue;
                                    // Matching ExpectedGoUserPasswordStep instead means the
                                    // session was lost. Clearing dateTimeTimeout forces the login
                                    // step to run, and a recursive call reruns the whole list from
                                    // the start. This call then returns without recording the
                                    // current step.
                                    if (!isValid && !string.IsNullOrEmpty(step.ExpectedGoUserPasswordStep) && actual == step.ExpectedGoUserPasswordStep)
                                    {
                                        dateTimeTimeout = DateTime.MinValue;
                                        await ExecuteStepsAsync(device, steps);
                                        return;
                                    }
                                }
                                else if (IsXml(responseContent))
                                {
                                    try
                                    {
                                        var xml = XDocument.Parse(responseContent);
                                        var element = xml.Descendants(step.ExpectedJsonPath).FirstOrDefault();
                                        var actual = element?.Value;
                                        isValid = actual == step.ExpectedValue;
                                        if (!isValid && !string.IsNullOrEmpty(step.ExpectedGoUserPasswordStep) && actual == step.ExpectedGoUserPasswordStep)
                                        {
                                            dateTimeTimeout = DateTime.MinValue;
                                            await ExecuteStepsAsync(device, steps);
                                            return;
                                        }
                                    }
                                    catch
                                    {
                                        // Malformed XML falls back to substring matching. The
                                        // session-lost restart is not checked on this path.
                                        isValid = responseContent.Contains(step.ExpectedValue);
                                    }
                                }
                                else
                                {
                                    isValid = responseContent.Contains(step.ExpectedValue);
                                    if (!isValid && !string.IsNullOrEmpty(step.ExpectedGoUserPasswordStep) && responseContent.Contains(step.ExpectedGoUserPasswordStep))
                                    {
                                        dateTimeTimeout = DateTime.MinValue;
                                        await ExecuteStepsAsync(device, steps);
                                        return;
                                    }
                                }

                                // A failed check waits RetryDelayMs before the next attempt,
                                // except after the last one. The continue jumps to the loop
                                // condition. Example with MaxRetries 3 and RetryDelayMs 1000:
                                // attempts 1 and 2 fail with 1 s waits, attempt 3 fails with no
                                // wait, the loop ends and the step stays unrecorded.
                                if (!isValid)
                                {
                                    if (attempt < step.MaxRetries)
                                    {
                                        await Task.Delay(step.RetryDelayMs);
                                    }
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A check that throws counts as a failed check. One case is a null
                                // ExpectedValue reaching Contains.
                                if (attempt < step.MaxRetries)
                                {
                                    await Task.Delay(step.RetryDelayMs);
                                }
                                continue;
                            }
                        }
                        // On success the response is recorded for dynamic bodies, DelayAfterMs
                        // pauses before the next step, and break leaves the retry loop.
                        stepResults.Add(step.Id, responseContent);
                        if (step.DelayAfterMs > 0)
                        {
                            await Task.Delay(step.DelayAfterMs);
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Send failures, timeouts and other exceptions end up here. After the last
                        // attempt the step is recorded with a null response, so any dynamic body
                        // that depends on it is skipped. Before that, the code waits and retries.
                        if (attempt >= step.MaxRetries)
                        {
                            stepResults.Add(step.Id, null!);
                        }
                        else
                        {
                            await Task.Delay(step.RetryDelayMs);
                        }
                    }
                    finally
                    {
                        // Runs on every path, including continue and the restart return, so each
                        // attempt's timer is released.
                        cancellationTokenSource?.Dispose();
                    }
                } while (attempt < step.MaxRetries);
            }
        }

        /// <summary>
        /// Checks shape only, without parsing: trimmed text wrapped in {} or [] counts as JSON.
        /// That is why the parsing that follows still runs inside a try. Null or whitespace returns
        /// false.
        /// </summary>
        private bool IsJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return false;
            content = content.Trim();
            return (content.StartsWith("{") && content.EndsWith("}")) ||
                   (content.StartsWith("[") && content.EndsWith("]"));
        }

        /// <summary>
        /// Any trimmed text that starts with &lt; and ends with &gt; passes, including HTML pages.
        /// Every caller that then parses the text does so inside a try.
        /// </summary>
        private bool IsXml(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return false;
            content = content.Trim();
            return content.StartsWith("<") && content.EndsWith(">");
        }
    }
}
