using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrowserChooser.Services;

/// <summary>
/// Cleans links before they are routed: drops tracking parameters, recognises link shorteners and
/// follows their redirects to the real address.
/// </summary>
public static class URLProcessing
{
    // Click identifiers that ad and mail platforms append; utm_* parameters are matched by prefix.
    private static readonly HashSet<string> _clickIdentifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid", "gclid", "dclid", "gbraid", "wbraid", "msclkid", "mc_eid", "igshid", "yclid", "twclid", "ttclid"
    };

    private static readonly HashSet<string> _shortenerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "bit.ly", "bitly.com", "t.co", "tinyurl.com", "goo.gl", "ow.ly", "is.gd", "v.gd", "buff.ly", "lnkd.in",
        "rebrand.ly", "cutt.ly", "tiny.cc", "rb.gy", "t.ly", "shorturl.at", "trib.al", "dlvr.it"
    };

    // Redirects are read one at a time, so each hop can be checked against the shortener list; the
    // time-out keeps an unanswering server from holding the link for long.
    private static readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Returns the URL without its utm_* and click-identifier query parameters; the others keep
    /// their order and encoding, the fragment stays, and an emptied query leaves no '?'.
    /// </summary>
    public static Uri StripTrackingParameters(Uri url)
    {
        var parameters = url.Query.TrimStart('?').Split('&');
        var kept = parameters.Where(p => !IsTrackingParameter(Uri.UnescapeDataString(p.Split('=')[0]))).ToArray();
        // An untouched URL is handed back as it is rather than rebuilt.
        if (kept.Length == parameters.Length) return url;

        var query = kept.Length > 0 ? "?" + string.Join("&", kept) : "";
        return new Uri(url.GetLeftPart(UriPartial.Path) + query + url.Fragment);
    }

    /// <summary>
    /// Whether the host, ignoring case and a leading "www.", is a known link shortener or one of
    /// the user's custom short hosts.
    /// </summary>
    public static bool IsShortURL(Uri url, HashSet<string> customHosts)
    {
        var host = url.Host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        return _shortenerHosts.Contains(host) || customHosts.Contains(host);
    }

    /// <summary>
    /// Follows the redirects of a short link, one hop at a time, while the URL is short and fewer
    /// than <paramref name="maxRedirects"/> were followed. Any answer but a redirect, an error or a
    /// time-out ends it with the URL reached so far.
    /// </summary>
    public static async Task<Uri> ExpandShortURL(Uri url, int maxRedirects, HashSet<string> customHosts)
    {
        for (var followed = 0; followed < maxRedirects && IsShortURL(url, customHosts); followed++)
        {
            try
            {
                // HEAD spares the body; GET is the fallback for servers that refuse HEAD.
                using var head = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                using var response = head.StatusCode is HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    ? await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                    : head;
                if ((int)response.StatusCode is < 300 or >= 400 || response.Headers.Location == null) break;
                // A relative Location is resolved against the URL that gave it.
                url = new Uri(url, response.Headers.Location);
            }
            catch (Exception)
            {
                break;
            }
        }
        return url;
    }

    private static bool IsTrackingParameter(string name)
    {
        return name.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || _clickIdentifiers.Contains(name);
    }
}
