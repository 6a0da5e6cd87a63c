/*
 * Checks web access by downloading the URL once through an HttpClient built per instance, with a
 * proxy or without one and a 5-second timeout. The check passes only on 200 OK with a body that is
 * not reported as under 5000 bytes. Any exception, including a timeout, becomes a failed result,
 * so ExecuteBody never throws. The message says whether a proxy was used.
 */
using System.Net;
using System.Net.Http;

namespace SetupChecker.logic;

/// <summary>
/// Check that you can download a file from the specified URL.
/// </summary>
public class WebAccessCheckLogic : CheckLogicBase
{
    private readonly HttpClient _httpClient;

    public WebAccessCheckLogic(string url, IWebProxy proxy)
    {
        Name = "WebAccessCheckLogic";
        Url = url;
        Proxy = proxy;

        // With a null proxy, UseProxy is false, so requests bypass any proxy, including the system
        // default.
        HttpClientHandler handler = new HttpClientHandler()
        {
            UseProxy = Proxy != null,
            Proxy = Proxy,
        };
        _httpClient = new HttpClient(handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(5);
    }

    private string Url { get; }

    private IWebProxy? Proxy { get; }

    protected override async Task<CheckResult> ExecuteBody()
    {
        string howToConnect = Proxy != null ? "with proxy" : "without proxy";
        try
        {
            var res = await _httpClient.GetAsync(Url);
            if (res.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return new CheckResult(false, $"Status code is {res.StatusCode} (not 200 OK) {howToConnect}", "", ShowErrorIfFail);
            }

            // ContentLength is nullable and a lifted comparison with null is false, so a response
            // without a Content-Length header passes; a reported 4999 bytes fails.
            if (res.Content.Headers.ContentLength < 5000)
            {
                return new CheckResult(false, $"The response is too small ({res.Content.Headers.ContentLength} bytes) {howToConnect}", "", ShowErrorIfFail);
            }

            return new CheckResult(true, "Can access to " + Url + " " + howToConnect, "", ShowErrorIfFail);
        }
        catch (Exception e)
        {
            // The full exception text, including its stack trace, goes into the message.
            return new CheckResult(false, $"Exception occured: {e} {howToConnect}", "", ShowErrorIfFail);
        }
    }

    /// <summary>
    /// This check never skips.
    /// </summary>
    public override Task<bool> IsSkip()
    {
        return Task.FromResult(false);
    }
}
