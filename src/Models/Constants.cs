namespace BrowserChooser.Models;

/// <summary>
/// App-wide string constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Bookmarklet that asks the app to show the browser prompt for the current page.
    /// </summary>
    public const string BookmarkletCode =
        "javascript:void(window.location='x-browser-chooser://prompt.all/'+encodeURIComponent(window.location.href))";
}
