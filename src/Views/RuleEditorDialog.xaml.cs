/*
 * Edits a single rule in a modal window and hands back a new Rule rather than changing the one
 * passed in. The constructor fills the behavior and browser lists and then loads the rule's values
 * into the controls. Pattern rows are built in code and tracked in _patternRows, and the regex
 * check runs on every value edit and again on Done. Done_Click reads the controls back into
 * ResultRule and keeps stored browser IDs that the hidden-browser filter left without a control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using BrowserChooser.Models;

namespace BrowserChooser.Views;

public partial class RuleEditorDialog : Window
{
    /// <summary>
    /// Stays unset until Done_Click passes both checks, so callers should read it only after a true
    /// dialog result.
    /// </summary>
    public Rule ResultRule { get; private set; }

    private readonly Rule _rule;
    private readonly List<BrowserTarget> _browsers;
    /// <summary>
    /// Mirrors the grids in PatternsPanel one-to-one, in the same order; AddPatternRow and
    /// RemovePatternRow change both together.
    /// </summary>
    private readonly List<PatternRow> _patternRows = new();

    public RuleEditorDialog(Rule rule, List<BrowserTarget> browsers)
    {
        _rule = rule;
        _browsers = browsers;
        // Both combos are filled before LoadRule because LoadRule selects entries by searching
        // their items.
        InitializeComponent();
        PopulateBehaviorCombo();
        PopulateBrowserCombo();
        LoadRule();
    }

    private void PopulateBehaviorCombo()
    {
        // Each item's Tag holds the enum value, which LoadRule and GetSelectedBehavior match on
        // instead of the display text.
        foreach (RuleBehavior behavior in Enum.GetValues<RuleBehavior>())
        {
            BehaviorCombo.Items.Add(new ComboBoxItem { Content = behavior.GetDisplayName(), Tag = behavior });
        }
    }

    private void PopulateBrowserCombo()
    {
        // Hidden browsers are skipped, so a rule that targets one finds no match in LoadRule and
        // leaves the combo unselected.
        foreach (var b in _browsers.Where(b => !b.IsHidden).OrderBy(b => b.SortIndex))
        {
            BrowserCombo.Items.Add(new ComboBoxItem { Content = b.EffectiveDisplayName, Tag = b.Id });
        }
    }

    private void LoadRule()
    {
        RuleNameTextBox.Text = _rule.Name;
        EnabledCheckBox.IsChecked = _rule.IsEnabled;
        EmojiTextBox.Text = _rule.Emoji ?? "";
        PriorityTextBox.Text = _rule.Priority.ToString();

        // Behavior
        for (int i = 0; i < BehaviorCombo.Items.Count; i++)
        {
            if (BehaviorCombo.Items[i] is ComboBoxItem item && item.Tag is RuleBehavior rb && rb == _rule.Action.Behavior)
            {
                BehaviorCombo.SelectedIndex = i;
                break;
            }
        }

        // Browser selection
        if (_rule.Action.BrowserTargetID != null)
        {
            for (int i = 0; i < BrowserCombo.Items.Count; i++)
            {
                if (BrowserCombo.Items[i] is ComboBoxItem item && item.Tag is string id && id == _rule.Action.BrowserTargetID)
                {
                    BrowserCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        // URL patterns
        var conditions = _rule.Condition.UrlConditions.Count > 0 ? _rule.Condition.UrlConditions :
            (_rule.Condition.Url != null ? new List<URLCondition> { _rule.Condition.Url } : new List<URLCondition>());

        foreach (var cond in conditions)
        {
            AddPatternRow(cond.Op, cond.Value);
        }

        // Keeps at least one editable row, even for a rule with no URL conditions.
        if (_patternRows.Count == 0)
        {
            AddPatternRow(URLMatchOperator.Contains, "");
        }

        // Custom browsers
        LoadCustomBrowserCheckboxes();
        // Called directly because the panels must match the loaded behavior even if no
        // selection-change event has run yet.
        UpdateConditionalPanels();
    }

    private void LoadCustomBrowserCheckboxes()
    {
        CustomBrowserCheckboxes.Children.Clear();
        var selectedIDs = _rule.Action.CustomPromptTargetIDs.ToHashSet();
        // Same filter and order as PopulateBrowserCombo; IDs of hidden browsers already in
        // CustomPromptTargetIDs get no checkbox, and Done_Click keeps them.
        foreach (var b in _browsers.Where(b => !b.IsHidden).OrderBy(b => b.SortIndex))
        {
            var cb = new CheckBox
            {
                Content = b.EffectiveDisplayName,
                Tag = b.Id,
                IsChecked = selectedIDs.Contains(b.Id),
                Margin = new Thickness(0, 2, 0, 2),
            };
            CustomBrowserCheckboxes.Children.Add(cb);
        }
    }

    private void AddPatternRow(URLMatchOperator op, string value)
    {
        var row = new PatternRow();
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var opCombo = new ComboBox { Margin = new Thickness(0, 0, 4, 0) };
        foreach (URLMatchOperator o in Enum.GetValues<URLMatchOperator>())
        {
            opCombo.Items.Add(new ComboBoxItem
            {
                Content = o switch
                {
                    URLMatchOperator.Contains => "contains",
                    URLMatchOperator.BeginsWith => "begins with",
                    URLMatchOperator.EndsWith => "ends with",
                    URLMatchOperator.Equals => "equals",
                    URLMatchOperator.Regex => "regex",
                    _ => o.ToString(),
                },
                Tag = o,
            });
        }
        // The index equals the enum's numeric value only while URLMatchOperator values run 0, 1,
        // 2… in declaration order, matching the order Enum.GetValues returns.
        opCombo.SelectedIndex = (int)op;
        Grid.SetColumn(opCombo, 0);
        grid.Children.Add(opCombo);
        row.OperatorCombo = opCombo;

        var valueBox = new TextBox { Text = value, Margin = new Thickness(0, 0, 4, 0) };
        // Only value edits trigger revalidation here.
        valueBox.TextChanged += (_, _) => ValidatePatterns();
        Grid.SetColumn(valueBox, 1);
        grid.Children.Add(valueBox);
        row.ValueTextBox = valueBox;

        var removeBtn = new Button
        {
            Content = "-",
            Width = 24,
            Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(0),
        };
        // The lambda captures this row object, so the button removes its own row wherever it sits
        // in the list.
        removeBtn.Click += (_, _) => RemovePatternRow(row);
        Grid.SetColumn(removeBtn, 2);
        grid.Children.Add(removeBtn);

        var validationIcon = new TextBlock
        {
            Text = "",
            Foreground = (TryFindResource("SystemFillColorCriticalBrush") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Red,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        Grid.SetColumn(validationIcon, 3);
        grid.Children.Add(validationIcon);
        row.ValidationIndicator = validationIcon;

        row.Panel = grid;
        _patternRows.Add(row);
        PatternsPanel.Children.Add(grid);
    }

    private void RemovePatternRow(PatternRow row)
    {
        // The last remaining row cannot be removed, so the list never becomes empty.
        if (_patternRows.Count <= 1) return;
        _patternRows.Remove(row);
        PatternsPanel.Children.Remove(row.Panel);
        // Revalidates so indicators and the result reflect only the rows that remain.
        ValidatePatterns();
    }

    private void AddPattern_Click(object sender, RoutedEventArgs e) => AddPatternRow(URLMatchOperator.Contains, "");
    private void ClearEmoji_Click(object sender, RoutedEventArgs e) => EmojiTextBox.Text = "";

    private void Behavior_Changed(object sender, SelectionChangedEventArgs e) => UpdateConditionalPanels();

    private void UpdateConditionalPanels()
    {
        var behavior = GetSelectedBehavior();
        BrowserSelectionPanel.Visibility = behavior == RuleBehavior.OpenSpecific ? Visibility.Visible : Visibility.Collapsed;
        CustomBrowsersPanel.Visibility = behavior == RuleBehavior.PromptCustom ? Visibility.Visible : Visibility.Collapsed;
    }

    private RuleBehavior GetSelectedBehavior()
    {
        if (BehaviorCombo.SelectedItem is ComboBoxItem item && item.Tag is RuleBehavior rb)
            return rb;
        // PromptAll is the answer when nothing is selected or the item has no RuleBehavior tag.
        return RuleBehavior.PromptAll;
    }

    private bool ValidatePatterns()
    {
        bool allValid = true;
        foreach (var row in _patternRows)
        {
            var op = GetPatternOperator(row);
            var value = row.ValueTextBox.Text;
            // Only regex rows with text are checked; empty regex rows and every other operator
            // always count as valid.
            if (op == URLMatchOperator.Regex && !string.IsNullOrEmpty(value))
            {
                // Building the Regex throws on a malformed pattern, e.g. "(abc" with no closing
                // parenthesis, which marks that row with a warning and fails the whole check.
                try { new Regex(value); row.ValidationIndicator.Text = ""; }
                catch { row.ValidationIndicator.Text = "⚠"; allValid = false; }
            }
            else
            {
                row.ValidationIndicator.Text = "";
            }
        }
        return allValid;
    }

    private static URLMatchOperator GetPatternOperator(PatternRow row)
    {
        if (row.OperatorCombo.SelectedItem is ComboBoxItem item && item.Tag is URLMatchOperator o)
            return o;
        // Defaults to Contains when the row has no tagged selection.
        return URLMatchOperator.Contains;
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Regex errors are reported before priority errors, so only the first failing check's
        // message shows.
        if (!ValidatePatterns())
        {
            ValidationMessage.Text = "Fix regex errors before saving.";
            ValidationMessage.Visibility = Visibility.Visible;
            return;
        }

        // Priority must parse as a whole number: "10" passes, while "1.5" or an empty box stops
        // the save.
        if (!int.TryParse(PriorityTextBox.Text, out var priority))
        {
            ValidationMessage.Text = "Priority must be a valid integer.";
            ValidationMessage.Visibility = Visibility.Visible;
            return;
        }

        var behavior = GetSelectedBehavior();
        // Rows whose value is empty or whitespace are dropped. For example, rows "contains github"
        // and "equals   " give a single condition with the value "github".
        var conditions = _patternRows
            .Where(r => !string.IsNullOrWhiteSpace(r.ValueTextBox.Text))
            .Select(r => new URLCondition(GetPatternOperator(r), r.ValueTextBox.Text.Trim()))
            .ToList();

        // Behaviors other than OpenSpecific and PromptCustom save with a null browser and an empty
        // custom list.
        string? browserId = null;
        List<string> customIds = new();
        if (behavior == RuleBehavior.OpenSpecific)
        {
            // With nothing selected, e.g. when the rule's stored browser is hidden and so never
            // appeared in BrowserCombo, the stored target is kept.
            if (BrowserCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
                browserId = id;
            else
                browserId = _rule.Action.BrowserTargetID;
        }
        else if (behavior == RuleBehavior.PromptCustom)
        {
            // Checked visible browsers come first in display order, followed by any stored IDs of
            // hidden browsers.
            customIds = CustomBrowserCheckboxes.Children.OfType<CheckBox>()
                .Where(cb => cb.IsChecked == true && cb.Tag is string)
                .Select(cb => (string)cb.Tag)
                // Hidden browsers get no checkbox, so their stored IDs are kept as they were.
                .Concat(_rule.Action.CustomPromptTargetIDs.Where(id => _browsers.Any(b => b.Id == id && b.IsHidden)))
                .ToList();
        }

        // A new Rule keeps the same Id, so callers can match it to the rule being replaced.
        ResultRule = new Rule
        {
            Id = _rule.Id,
            Name = RuleNameTextBox.Text.Trim(),
            IsEnabled = EnabledCheckBox.IsChecked == true,
            Emoji = string.IsNullOrWhiteSpace(EmojiTextBox.Text) ? null : EmojiTextBox.Text.Trim(),
            Priority = priority,
            Condition = new RuleCondition(
                conditions.Count > 0 ? conditions[0] : null,
                conditions
            ),
            Action = new RuleAction(behavior, browserId, customIds),
        };
        // Setting DialogResult to true closes a window opened with ShowDialog and reports success
        // to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// A false result leaves ResultRule unset.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private class PatternRow
    {
        /// <summary>
        /// The properties start as null! and AddPatternRow assigns all four before the row is added
        /// to _patternRows.
        /// </summary>
        public Grid Panel { get; set; } = null!;
        public ComboBox OperatorCombo { get; set; } = null!;
        public TextBox ValueTextBox { get; set; } = null!;
        public TextBlock ValidationIndicator { get; set; } = null!;
    }
}
