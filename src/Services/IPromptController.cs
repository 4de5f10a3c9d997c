using System;
using System.Collections.Generic;
using BrowserChooser.Models;

namespace BrowserChooser.Services;

/// <summary>
/// Shows the browser picker for a URL and reports the user's choice.
/// </summary>
public interface IPromptController
{
    bool IsPresented { get; }

    List<BrowserTarget> Candidates { get; }

    /// <summary>
    /// onSelect receives the browser the user picks; candidates is the list shown.
    /// </summary>
    void Present(
        Uri url,
        List<BrowserTarget> candidates,
        string title,
        PromptStyle style,
        bool showBrowserNames,
        bool showURL,
        int iconSize,
        PromptStyleSettings styleSettings,
        Action<BrowserTarget> onSelect);

    /// <summary>
    /// Lets the choice be made without the prompt UI.
    /// </summary>
    void Choose(BrowserTarget browser);

    void Dismiss();
}
