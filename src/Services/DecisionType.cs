namespace BrowserChooser.Services;

/// <summary>
/// What the routing engine decided to do with an incoming URL.
/// </summary>
public enum DecisionType
{
    /// <summary>
    /// Open goes to one target; the others either pick the best browser or show the prompt.
    /// </summary>
    Open,
    PromptAll,
    PromptRunning,
    PromptCustom,
    BestAll,
    BestRunning
}
