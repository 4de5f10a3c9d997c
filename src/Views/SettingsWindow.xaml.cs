using System.Windows;
using System.Windows.Controls;
using BrowserChooser.Infrastructure;
using BrowserChooser.Models;
using BrowserChooser.Services;

namespace BrowserChooser.Views;

/// <summary>
/// The settings window: browsers, rules, the prompt's look, link handling, updates and the
/// bookmarklet. There is no Save button, so every edit goes to the store through
/// <see cref="AppStore.Update"/> as it is made.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppStore _store;
    // Messages of the prompt boxes that now hold a value that does not parse; one box being fixed
    // must not hide another box's message.
    private readonly List<string> _promptErrors = new();
    // True while the code itself fills controls, so their change events don't write back to the
    // store; it starts true to cover InitializeComponent and the constructor.
    private bool _loading = true;

    /// <summary>
    /// Fills every tab from the store's current state.
    /// </summary>
    public SettingsWindow(AppStore store)
    {
        _store = store;
        InitializeComponent();

        var settings = store.State.Settings;
        PromptStyleCombo.SelectedIndex = (int)settings.PromptStyle;
        ShowBrowserNamesCheckBox.IsChecked = settings.ShowBrowserNames;
        ShowURLCheckBox.IsChecked = settings.ShowURL;
        IconSizeTextBox.Text = settings.PromptIconSize.ToString();
        BrowserCountTextBox.Text = settings.PromptBrowserCount?.ToString() ?? "";
        BackgroundColorTextBox.Text = settings.PromptStyleSettings.BackgroundColor;
        OpacityTextBox.Text = settings.PromptStyleSettings.Opacity.ToString();
        StripTrackingCheckBox.IsChecked = settings.StripTrackingParameters;
        ExpandShortURLsCombo.SelectedIndex = (int)settings.ExpandShortURLsMode;
        CustomShortURLHostsTextBox.Text = string.Join(Environment.NewLine, settings.CustomShortURLHosts);
        CheckForUpdatesCheckBox.IsChecked = settings.CheckForUpdates;
        VersionText.Text = "Version " + AppVersion.GetDisplayVersion();
        BookmarkletTextBox.Text = Constants.BookmarkletCode;
        _loading = false;

        LoadBrowsers(selectId: null);
        LoadRules();
    }

    private void SaveSettings(Action<AppSettings> change) => _store.Update(state => change(state.Settings));

    // Browsers

    private void LoadBrowsers(string? selectId)
    {
        BrowsersList.Items.Clear();
        foreach (var browser in _store.State.Browsers.OrderBy(b => b.SortIndex))
        {
            var item = new ListBoxItem { Content = browser.EffectiveDisplayName, Tag = browser.Id };
            BrowsersList.Items.Add(item);
            if (browser.Id == selectId) BrowsersList.SelectedItem = item;
        }
    }

    private void BrowsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var browser = BrowsersList.SelectedItem is ListBoxItem { Tag: string id }
            ? _store.State.Browsers.First(b => b.Id == id)
            : null;
        BrowserDetailsPanel.IsEnabled = browser != null;
        _loading = true;
        AliasTextBox.Text = browser?.Alias ?? "";
        HiddenCheckBox.IsChecked = browser?.IsHidden == true;
        _loading = false;
    }

    // The browser is looked up again inside Update, so the change lands on the store's own state,
    // and the list entry is relabelled in place so typing keeps the selection.
    private void UpdateSelectedBrowser(Action<BrowserTarget> change)
    {
        if (BrowsersList.SelectedItem is not ListBoxItem { Tag: string id } item) return;
        _store.Update(state => change(state.Browsers.First(b => b.Id == id)));
        item.Content = _store.State.Browsers.First(b => b.Id == id).EffectiveDisplayName;
    }

    private void AliasTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // A blank alias is stored as null, so the browser's own name shows again.
        var alias = string.IsNullOrWhiteSpace(AliasTextBox.Text) ? null : AliasTextBox.Text.Trim();
        UpdateSelectedBrowser(b => b.Alias = alias);
    }

    private void HiddenCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var hidden = HiddenCheckBox.IsChecked == true;
        UpdateSelectedBrowser(b => b.IsHidden = hidden);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelectedBrowser(-1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelectedBrowser(1);

    private void MoveSelectedBrowser(int step)
    {
        if (BrowsersList.SelectedItem is not ListBoxItem { Tag: string id }) return;
        _store.Update(state =>
        {
            var ordered = state.Browsers.OrderBy(b => b.SortIndex).ToList();
            var from = ordered.FindIndex(b => b.Id == id);
            var to = Math.Clamp(from + step, 0, ordered.Count - 1);
            (ordered[from], ordered[to]) = (ordered[to], ordered[from]);
            // Every index is rewritten as the position, rather than two indexes swapped, so two
            // browsers that shared an index still move apart.
            for (var i = 0; i < ordered.Count; i++) ordered[i].SortIndex = i;
        });
        LoadBrowsers(id);
    }

    // Rules

    private void LoadRules()
    {
        RulesList.Items.Clear();
        foreach (var rule in _store.State.Rules.OrderByDescending(r => r.Priority))
        {
            var label = $"{rule.Emoji} {rule.Name}".Trim() + " — " + rule.Action.Behavior.GetDisplayName()
                + (rule.IsEnabled ? "" : " (disabled)");
            RulesList.Items.Add(new ListBoxItem { Content = label, Tag = rule.Id });
        }
    }

    private Guid? SelectedRuleId() => (RulesList.SelectedItem as ListBoxItem)?.Tag as Guid?;

    private void AddRule_Click(object sender, RoutedEventArgs e) =>
        EditRule(new Rule(Guid.NewGuid(), "New Rule", isEnabled: true, priority: 0, new RuleCondition(),
            new RuleAction(RuleBehavior.PromptAll)));

    private void EditRule_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRuleId() is { } id) EditRule(_store.State.Rules.First(r => r.Id == id));
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRuleId() is not { } id) return;
        _store.Update(state => state.Rules.RemoveAll(r => r.Id == id));
        LoadRules();
    }

    // Add and Edit share this: the result replaces the stored rule of its Id, and a new rule,
    // whose Id is not stored yet, is appended.
    private void EditRule(Rule rule)
    {
        // The dialog gets copies of the browsers, so it holds none of the store's objects.
        var dialog = new RuleEditorDialog(rule, _store.State.Browsers.Select(b => b.Clone()).ToList()) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var result = dialog.ResultRule;
        _store.Update(state =>
        {
            var index = state.Rules.FindIndex(r => r.Id == result.Id);
            if (index >= 0) state.Rules[index] = result;
            else state.Rules.Add(result);
        });
        LoadRules();
    }

    // Prompt

    private void PromptStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var style = (PromptStyle)PromptStyleCombo.SelectedIndex;
        SaveSettings(s => s.PromptStyle = style);
    }

    private void ShowBrowserNamesCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var show = ShowBrowserNamesCheckBox.IsChecked == true;
        SaveSettings(s => s.ShowBrowserNames = show);
    }

    private void ShowURLCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var show = ShowURLCheckBox.IsChecked == true;
        SaveSettings(s => s.ShowURL = show);
    }

    private void IconSizeTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        SavePromptValue(int.TryParse(IconSizeTextBox.Text, out var size),
            "Icon size must be a whole number.", s => s.PromptIconSize = size);

    private void BrowserCountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var text = BrowserCountTextBox.Text.Trim();
        int? count = int.TryParse(text, out var n) ? n : null;
        SavePromptValue(text.Length == 0 || count != null,
            "Browsers shown must be a whole number, or empty for all.", s => s.PromptBrowserCount = count);
    }

    private void BackgroundColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var color = BackgroundColorTextBox.Text.Trim();
        // The forms the prompt window's hex reader takes: 3, 4, 6 or 8 hex digits after a '#'
        // that may be left out.
        var hex = color.TrimStart('#');
        SavePromptValue(hex.Length is 3 or 4 or 6 or 8 && hex.All(Uri.IsHexDigit),
            "Background colour must be a hex colour such as #FFFFFF.", s => s.PromptStyleSettings.BackgroundColor = color);
    }

    private void OpacityTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        SavePromptValue(double.TryParse(OpacityTextBox.Text, out var opacity),
            "Opacity must be a number, such as 0.95.", s => s.PromptStyleSettings.Opacity = opacity);

    // Saves a prompt box's value only when it parses, and otherwise shows why, the way
    // RuleEditorDialog shows its ValidationMessage.
    private void SavePromptValue(bool valid, string error, Action<AppSettings> change)
    {
        if (_loading) return;
        _promptErrors.Remove(error);
        if (valid) SaveSettings(change);
        else _promptErrors.Add(error);
        PromptValidationMessage.Text = string.Join(Environment.NewLine, _promptErrors);
        PromptValidationMessage.Visibility = _promptErrors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Links

    private void StripTrackingCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var strip = StripTrackingCheckBox.IsChecked == true;
        SaveSettings(s => s.StripTrackingParameters = strip);
    }

    private void ExpandShortURLsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var mode = (ExpandShortURLsMode)ExpandShortURLsCombo.SelectedIndex;
        SaveSettings(s => s.ExpandShortURLsMode = mode);
    }

    private void CustomShortURLHostsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // TrimEntries also drops the '\r' of Windows line ends.
        var hosts = CustomShortURLHostsTextBox.Text
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        SaveSettings(s => s.CustomShortURLHosts = hosts);
    }

    // Updates and about

    private void CheckForUpdatesCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var enabled = CheckForUpdatesCheckBox.IsChecked == true;
        SaveSettings(s => s.CheckForUpdates = enabled);
        // The update loop read the setting once at startup, so it is told of the change too.
        ((App)Application.Current).SetAutoUpdateChecksEnabled(enabled);
    }

    private void CheckNow_Click(object sender, RoutedEventArgs e) =>
        ((App)Application.Current).CheckForUpdatesManually();

    private void CopyBookmarklet_Click(object sender, RoutedEventArgs e) =>
        Clipboard.SetText(Constants.BookmarkletCode);
}
