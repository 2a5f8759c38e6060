/*
 * A WPF control that reads the policy file on a background thread, fills general settings, class
 * defaults and a rule grid from it, and keeps rule edits in a working list until save. Build lays
 * the form values and that list over the last loaded document. The check button runs the rule
 * engine on the result against a device taken from recent journal attach events. Saving hands the
 * writer the loaded version and file text so it can report a conflict; success calls the owner
 * callback and reloads. A generation counter drops stale reloads, and a suspend flag stops form
 * filling from marking edits.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Rules;
using ElmeNex.Core.Updates;

namespace ElmeNex.Admin.Views;

/// <summary>
/// Визуальный редактор политики: общие настройки, действия по умолчанию для классов носителей, правила,
/// проверка решения для носителя и сохранение со сверкой версии.
/// </summary>
public partial class PolicyView : UserControl
{
    public static readonly RoutedCommand SaveCommand = new("SaveCommand", typeof(PolicyView));

    /// <summary>За сколько последних дней собирать носители – чтобы не грузить годовой журнал ради списка</summary>
    private const int RecentDays = 7;

    private readonly AdminOptions _options;
    /// <summary>
    /// Called only after a successful save, not after reloads.
    /// </summary>
    private readonly Action _onPolicyChanged;
    /// <summary>
    /// Display rows rebuilt from _editedRules by RefreshRules; the rows themselves are never
    /// edited.
    /// </summary>
    private readonly ObservableCollection<RuleRow> _rules = new();

    /// <summary>Политика с диска – с её версией сверяемся при сохранении</summary>
    private PolicyDocument? _loaded;

    /// <summary>Текст файла на момент загрузки – по нему при сохранении видно правку в обход версии</summary>
    private string? _loadedText;

    /// <summary>Рабочий список правил: правки живут здесь до сохранения</summary>
    private List<PolicyRule> _editedRules = new();

    /// <summary>
    /// Set by control edits, rule changes and deletions; cleared only at the end of a successful
    /// load.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while ReloadAsync writes loaded values into controls, so the change events that filling
    /// raises are ignored by OnEdited.
    /// </summary>
    private bool _suspendEdits;
    /// <summary>
    /// Bumped by every ReloadAsync. If read A takes 1 and read B takes 2 before A finishes, A sees
    /// 1 != 2 and leaves the form to B.
    /// </summary>
    private int _loadGeneration;

    public PolicyView(AdminOptions options, Action onPolicyChanged)
    {
        _options = options;
        _onPolicyChanged = onPolicyChanged;

        InitializeComponent();

        RulesGrid.ItemsSource = _rules;
        // Items must exist before ReloadAsync selects them by tag.
        FillActions(FlashBox);
        FillActions(HddBox);
        FillActions(OtherBox);

        // Both loads start without awaiting; each updates its own controls when it finishes.
        _ = ReloadAsync();
        _ = LoadDevicesAsync();
    }

    /// <summary>Есть несохранённые правки</summary>
    public bool HasUnsavedChanges => _dirty;

    /// <summary>
    /// Политику на диске изменили извне (вкладка «Носители»). При несохранённых правках только предупреждаем
    /// и не трогаем их, иначе перечитываем.
    /// </summary>
    public void ReloadAfterExternalChange()
    {
        // Only the status changes; _loaded keeps the old version and text, so a later save is
        // compared against them.
        if (_dirty)
        {
            StatusText.Text =
                "Политику изменила вкладка «Носители». Нажмите «Перечитать», чтобы увидеть новое правило – " +
                "ваши несохранённые правки при этом будут потеряны.";
            return;
        }
        _ = ReloadAsync();
    }

    private static void FillActions(ComboBox box)
    {
        // These tags are what SelectTag matches and ParseAction reads back; ActionNames.Of must
        // return the same strings, or loading leaves the box unchanged.
        box.Items.Add(new ComboBoxItem { Content = ActionText.Of(DeviceAction.Allow), Tag = "allow" });
        box.Items.Add(new ComboBoxItem { Content = ActionText.Of(DeviceAction.ReadOnly), Tag = "readonly" });
        box.Items.Add(new ComboBoxItem { Content = ActionText.Of(DeviceAction.Block), Tag = "block" });
    }

    private async Task ReloadAsync()
    {
        var generation = ++_loadGeneration;
        var path = _options.PolicyPath;
        ReloadButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        StatusText.Text = "Чтение политики…";

        // The file is read off the UI thread; the await resumes on the UI thread, so controls can
        // be set below.
        var read = await Task.Run(() => PolicyFile.Read(path));
        // A newer reload owns the buttons and form, so this stale one exits leaving them as they
        // are.
        if (generation != _loadGeneration) return;
        ReloadButton.IsEnabled = true;

        _loaded = read.Policy;
        _loadedText = read.Text;

        // A null policy keeps save disabled, and since _loaded is null, OnEdited and Build do
        // nothing.
        if (_loaded is null)
        {
            StatusText.Text = "Политика недоступна или испорчена: " + path;
            SaveButton.IsEnabled = false;
            return;
        }

        _suspendEdits = true;
        try
        {
            // Any mode other than Enforce is shown as audit.
            SelectTag(ModeBox, _loaded.EnforcementMode == EnforcementMode.Enforce ? "enforce" : "audit");
            NotifyBox.IsChecked = _loaded.NotifyUser;
            UpdatesBox.IsChecked = _loaded.CheckUpdates;
            // Build parses this text back with InstallWindow.TryParse; empty means no install
            // window.
            UpdateWindowBox.Text = _loaded.InstallUpdates?.ToString() ?? string.Empty;
            StrictBox.IsChecked = _loaded.StrictMode;
            RetentionBox.Text = _loaded.Log.RetentionDays.ToString(CultureInfo.InvariantCulture);
            SharePathBox.Text = _loaded.Log.SharePath ?? string.Empty;

            SelectTag(FlashBox, ActionNames.Of(_loaded.Defaults[DeviceClass.Flash]));
            SelectTag(HddBox, ActionNames.Of(_loaded.Defaults[DeviceClass.ExternalHdd]));
            SelectTag(OtherBox, ActionNames.Of(_loaded.Defaults[DeviceClass.Other]));

            // A copy, so rule edits never touch the loaded document's list.
            _editedRules = _loaded.Rules.ToList();
            RefreshRules();
        }
        finally
        {
            // Reset in finally so an exception while filling does not leave edits ignored for
            // good.
            _suspendEdits = false;
        }

        SaveButton.IsEnabled = true;
        SetDirty(false);
        StatusText.Text = $"Загружена версия {_loaded.Version}. Правил: {_editedRules.Count}.";
    }

    private static string ConflictText(PolicySaveResult result, int loadedVersion)
    {
        // Loaded 5, share 6 gives the other-administrator text; share 5 or an unknown version
        // gives the out-of-band text.
        if (result.CurrentVersion is { } version && version != loadedVersion)
            return $"Политику изменил другой администратор: на шаре версия {version}, у вас была {loadedVersion}.";
        return "Политику изменили в обход окна: номер версии тот же, а содержимое файла другое.";
    }

    private void RefreshRules()
    {
        _rules.Clear();
        foreach (var rule in _editedRules)
        {
            // Serial rules show the serial, others VID and PID; Source keeps the rule so
            // ChangeRule and deletion find it by Id.
            _rules.Add(new RuleRow(
                rule.Id,
                rule.Match.Serial is null ? $"VID {rule.Match.Vid}, PID {rule.Match.Pid}" : "серийник " + rule.Match.Serial,
                ActionText.Of(rule.Action),
                rule.Owner ?? string.Empty,
                rule.Note ?? string.Empty) { Source = rule });
        }
        // Clearing the rows drops the grid selection, so the rule action panel is refreshed here.
        UpdateRuleActions();
    }

    /// <summary>
    /// Носители для проверки берутся из журнала событий: события attach несут описание устройства.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var directory = _options.LogDirectory;
        var from = DateOnly.FromDateTime(DateTime.Today.AddDays(-RecentDays));
        var to = DateOnly.FromDateTime(DateTime.Today);

        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread before
            // ItemsSource is set.
            var devices = await Task.Run(() => JournalReader.ReadDirectory(directory, from, to))
                .ConfigureAwait(true);

            // Sorting newest first before DistinctBy keeps, for each InstanceId compared
            // case-insensitively, the description from its latest attach.
            var choices = devices
                .Where(e => e.Event == JournalEventKind.Attach && e.Device is not null)
                .OrderByDescending(e => e.Ts)
                .Select(e => e.Device!)
                .DistinctBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                .Select(d => new DeviceChoice(Describe(d), d))
                .ToList();

            DeviceBox.ItemsSource = choices;
            if (choices.Count > 0) DeviceBox.SelectedIndex = 0;
        }
        catch (Exception e)
        {
            // On failure the earlier device list stays and the error shows where check results go.
            CheckResult.Text = "Не удалось прочитать список носителей: " + e.Message;
        }
    }

    private static string Describe(DeviceInfo d)
    {
        // A device with no product and serial "X1" appears as its instance id followed by "– X1".
        var name = string.IsNullOrWhiteSpace(d.Product) ? d.InstanceId : d.Product;
        var serial = string.IsNullOrWhiteSpace(d.Serial) ? "без серийника" : d.Serial;
        return name + " – " + serial;
    }

    private void OnRuleSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateRuleActions();

    private void UpdateRuleActions()
    {
        if (RulesGrid.SelectedItem is RuleRow row)
        {
            RuleActions.IsEnabled = true;
            RuleSubject.Text = $"Правило {row.Id} · {row.Match}";
        }
        else
        {
            RuleActions.IsEnabled = false;
            RuleSubject.Text = "Правило не выделено";
        }
    }

    /// <summary>
    /// The shortcut goes through the same gate as the button, so it does nothing while loading,
    /// saving or after a failed read.
    /// </summary>
    private void OnSaveCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (SaveButton.IsEnabled) OnSaveClick(sender, e);
    }

    /// <summary>Ссылки справки открываются в браузере по умолчанию</summary>
    private void OnReferenceNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute is required to hand a URL to the default browser rather than start it as
        // an executable.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnEdited(object sender, RoutedEventArgs e)
    {
        // Ignores events raised by form filling and any edits while no policy is loaded.
        if (_suspendEdits || _loaded is null) return;
        SetDirty(true);
    }

    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        // Hidden rather than Collapsed keeps the badge's layout space, so the form does not shift.
        DirtyBadge.Visibility = dirty ? Visibility.Visible : Visibility.Hidden;
        SaveButton.FontWeight = dirty ? FontWeights.Bold : FontWeights.Normal;
    }

    private void OnReloadClick(object sender, RoutedEventArgs e)
    {
        // Asks only when there are unsaved edits; Cancel keeps them.
        if (_dirty && MessageBox.Show("Несохранённые правки будут потеряны. Перечитать политику?",
                ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        _ = ReloadAsync();
        _ = LoadDevicesAsync();
    }

    private void OnRuleAllowClick(object sender, RoutedEventArgs e) => ChangeRule(DeviceAction.Allow);
    private void OnRuleReadOnlyClick(object sender, RoutedEventArgs e) => ChangeRule(DeviceAction.ReadOnly);
    private void OnRuleBlockClick(object sender, RoutedEventArgs e) => ChangeRule(DeviceAction.Block);

    private void ChangeRule(DeviceAction action)
    {
        if (RulesGrid.SelectedItem is not RuleRow row) return;
        // Rows are matched to working rules by Id; index < 0 means the rule is gone. With
        // duplicate Ids only the first is changed.
        var index = _editedRules.FindIndex(r => r.Id == row.Source.Id);
        if (index < 0) return;
        // The record copy replaces the list entry; the loaded document's rules stay untouched.
        _editedRules[index] = _editedRules[index] with { Action = action };
        // Rebuilding the rows clears the selection, so the next action needs a new selection.
        RefreshRules();
        SetDirty(true);
    }

    private void OnRuleDeleteClick(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row) return;
        if (MessageBox.Show($"Удалить правило {row.Id} ({row.Match})?",
                ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // Every rule with this Id is removed, unlike ChangeRule, which changes only the first.
        _editedRules.RemoveAll(r => r.Id == row.Source.Id);
        RefreshRules();
        SetDirty(true);
    }

    /// <summary>
    /// Проверка решения для выбранного носителя – локально, по текущим (в том числе несохранённым) правкам.
    /// Если ни одно правило не сработало, решение берётся по умолчанию для класса. Ничего не применяется.
    /// </summary>
    private void OnCheckClick(object sender, RoutedEventArgs e)
    {
        if (DeviceBox.SelectedItem is not DeviceChoice choice)
        {
            CheckResult.Text = "Носитель не выбран.";
            return;
        }

        // An invalid field makes Build show a message and return null, and nothing is checked.
        var policy = Build();
        if (policy is null) return;

        var decision = RuleEngine.Decide(choice.Device, policy);
        var rule = decision.RuleId is null ? "по умолчанию для класса" : "правило " + decision.RuleId;
        var unsaved = _dirty ? " (по несохранённым правкам)" : string.Empty;

        CheckResult.Text = $"Решение: {ActionNames.Of(decision.Action)}, {rule}, причина {decision.Reason}{unsaved}. " +
                           "Ничего не применено.";
    }

    /// <summary>
    /// Текущие правки поверх последней загруженной версии: то, что редактор не показывает, переносится как есть.
    /// </summary>
    private PolicyDocument? Build()
    {
        if (_loaded is null) return null;

        // NumberStyles.None accepts digits only: "30" passes, while " 30", "+30" or "1,000" fail,
        // and zero is rejected below.
        if (!int.TryParse(RetentionBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var retentionDays) ||
            retentionDays <= 0)
        {
            MessageBox.Show("Срок хранения должен быть целым числом больше нуля.", ProductInfo.Name,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // Пусто – часов установки нет (null). Иначе – формат «ЧЧ:ММ-ЧЧ:ММ».
        InstallWindow? installUpdates = null;
        // Whitespace-only text counts as empty and leaves the window null.
        if (!string.IsNullOrWhiteSpace(UpdateWindowBox.Text))
        {
            if (!InstallWindow.TryParse(UpdateWindowBox.Text.Trim(), out var window))
            {
                MessageBox.Show("Часы установки обновлений записываются как «02:00-05:00». " +
                                "Пусто – служба обновления не ставит.", ProductInfo.Name,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            installUpdates = window;
        }

        // The with expression keeps Version and any fields the editor does not show from the
        // loaded document.
        return _loaded with
        {
            InstallUpdates = installUpdates,
            EnforcementMode = SelectedTag(ModeBox) == "enforce" ? EnforcementMode.Enforce : EnforcementMode.Audit,
            NotifyUser = NotifyBox.IsChecked == true,
            CheckUpdates = UpdatesBox.IsChecked == true,
            StrictMode = StrictBox.IsChecked == true,
            Defaults = new Dictionary<DeviceClass, DeviceAction>
            {
                [DeviceClass.Flash] = ParseAction(SelectedTag(FlashBox)),
                [DeviceClass.ExternalHdd] = ParseAction(SelectedTag(HddBox)),
                [DeviceClass.Other] = ParseAction(SelectedTag(OtherBox)),
            },
            Rules = _editedRules.ToList(),
            Log = new LogSettings(retentionDays,
                string.IsNullOrWhiteSpace(SharePathBox.Text) ? null : SharePathBox.Text.Trim()),
        };
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_loaded is null) return;
        var edited = Build();
        if (edited is null) return;

        // Confirmation comes before the form is disabled; a refusal leaves the edits in place.
        if (!ConfirmEnforce(_loaded, edited)) return;

        var path = _options.PolicyPath;
        // Copied to locals so the background save uses the values from this moment even if a
        // reload replaces the fields.
        var loaded = _loaded;
        var loadedText = _loadedText;

        // Правки на время сохранения закрыты: после него форма перечитывается с диска.
        IsEnabled = false;
        SaveButton.IsEnabled = false;
        StatusText.Text = "Сохранение политики…";
        // The writer gets the loaded version and text and decides whether the file changed since
        // loading.
        var result = await Task.Run(() => PolicyWriter.Save(path, edited, loaded.Version, loadedText));
        // The form is re-enabled whatever the outcome, so unsaved edits stay editable after a
        // failure.
        IsEnabled = true;
        SaveButton.IsEnabled = true;

        if (result.Saved)
        {
            StatusText.Text = $"Политика сохранена. Версия: {result.CurrentVersion}.";
            // The owner is told first, then the form reloads to take the new version and text.
            _onPolicyChanged();
            _ = ReloadAsync();
            return;
        }

        StatusText.Text = "Политика не сохранена.";
        // On a conflict the edits are discarded only if the administrator agrees to reload.
        if (result.Conflict)
        {
            if (MessageBox.Show(ConflictText(result, loaded.Version) + "\n\nПеречитать политику? Ваши правки будут потеряны.",
                    ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                _ = ReloadAsync();
            return;
        }

        MessageBox.Show("Не удалось сохранить политику: " + result.Error, ProductInfo.Name,
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Переход из audit в enforce требует явного согласия администратора: после сохранения служба начнёт
    /// реально ограничивать носители на всех машинах с этой политикой.
    /// </summary>
    private static bool ConfirmEnforce(PolicyDocument loaded, PolicyDocument edited)
    {
        // Only an audit-to-enforce change prompts; staying in enforce or switching to audit saves
        // without asking.
        if (edited.EnforcementMode != EnforcementMode.Enforce) return true;
        if (loaded.EnforcementMode == EnforcementMode.Enforce) return true;

        // Lists only classes that are not Allow: with Flash set to Block and the others Allow, one
        // line appears.
        var defaults = edited.Defaults.Where(pair => pair.Value != DeviceAction.Allow)
            .Select(pair => "  " + DeviceClassText.Of(pair.Key) + ": " + ActionNames.Of(pair.Value)).ToList();
        var defaultText = defaults.Count == 0
            ? "  по умолчанию ничего не ограничено, действуют только правила"
            : string.Join("\n", defaults);

        return MessageBox.Show(
                "Включается применение решений. С этого момента служба начнёт реально ограничивать " +
                "носители на всех машинах, где действует эта политика.\n\n" +
                $"По умолчанию:\n{defaultText}\n\nПравил в политике: {edited.Rules.Count}.\n\nВключить?",
                ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>
    /// With no selection this is empty, which ParseAction reads as Allow and Build reads as audit
    /// mode.
    /// </summary>
    private static string SelectedTag(ComboBox box) =>
        ((ComboBoxItem?)box.SelectedItem)?.Tag as string ?? string.Empty;

    /// <summary>
    /// A tag with no matching item leaves the current selection unchanged.
    /// </summary>
    private static void SelectTag(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag as string == tag)
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// An empty or unknown tag falls back to Allow.
    /// </summary>
    private static DeviceAction ParseAction(string tag) => tag switch
    {
        "readonly" => DeviceAction.ReadOnly,
        "block" => DeviceAction.Block,
        _ => DeviceAction.Allow,
    };
}
