using System;
using System.Collections.Generic;
using BrowserChooser.Models;

namespace BrowserChooser.Services;

/// <summary>
/// What the rules engine knows about one incoming link when it decides: the URL as it will be
/// opened, where it came from, the keys held, the API method, whether the URL is short, and the
/// process names of the browsers running.
/// </summary>
public sealed record IncomingContext(
    Uri Url,
    string? SourceBundleID,
    HashSet<ModifierKey> Modifiers,
    string? ApiMethod,
    bool IsShortURL,
    HashSet<string> RunningBrowsers);
