/*
 * Shows the devices seen in the journal over a chosen date range, and lets an administrator add an
 * allow, read-only or block rule for a selected device. LoadAsync reads the journal and the policy
 * file on worker threads. It keeps the sorted summary, the parsed policy and the policy's raw text
 * in fields. ApplyFilter then rebuilds the grid rows from that summary. UpdateButtons enables rule
 * creation only when a row is selected, the policy loaded and the chosen scope is usable. AddRule
 * confirms the change and hands it to Save, which writes against the loaded version and reloads on
 * success.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElmeNex.Admin.ViewModels;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Rules;

namespace ElmeNex.Admin.Views;

public partial class DevicesView : UserControl {
    public static readonly RoutedCommand RefreshCommand = new("RefreshCommand", typeof(DevicesView));
    public static readonly RoutedCommand FocusSearchCommand = new("FocusSearchCommand", typeof(DevicesView));

    /// <summary>
    /// Used both for the initial From date and as the fallback when the From picker is cleared.
    /// </summary>
    private const int DefaultDays = 30;

    private readonly AdminOptions _options;
    private readonly Action _onPolicyChanged;
    /// <summary>
    /// Bound to the grid as its ItemsSource; ApplyFilter clears and refills it, so the grid only
    /// ever shows a filtered copy of _summary.
    /// </summary>
    private readonly ObservableCollection<DeviceRow> _rows = [];
    private PolicyDocument? _policy;
    /// <summary>
    /// Raw policy text as last read; Save passes it with the loaded version so PolicyWriter can
    /// report a conflict even when the version number is unchanged.
    /// </summary>
    private string _policyText = "";
    private IReadOnlyList<DeviceSummaryRow> _summary = [];
    /// <summary>
    /// Bumped by each LoadAsync; a run only writes results if its number is still current. Example:
    /// load 1 starts, a click starts load 2, and load 1 finishing later sees 1 != 2 and discards
    /// its results.
    /// </summary>
    private int _loadGeneration;

    public DevicesView(AdminOptions options, Action onPolicyChanged) {
        _options = options;
        _onPolicyChanged = onPolicyChanged;
        InitializeComponent();
        Grid.ItemsSource = _rows;
        FromDate.SelectedDate = DateTime.Today.AddDays(-DefaultDays);
        ToDate.SelectedDate = DateTime.Today;
        UpdateButtons();
        // Fire-and-forget is acceptable here because LoadAsync catches its own failures and
        // reports them in StatusText.
        _ = LoadAsync();
    }

    /// <summary>Called after the policy has been changed elsewhere.</summary>
    public void ReloadAfterExternalChange() => _ = LoadAsync();

    private async Task LoadAsync() {
        // Dates and paths are captured on the UI thread before Task.Run, because the worker
        // lambdas must not touch the controls.
        var generation = ++_loadGeneration;
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today.AddDays(-DefaultDays));
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var directory = _options.LogDirectory;
        var policyPath = _options.PolicyPath;
        LoadButton.IsEnabled = false;
        StatusText.Text = "Чтение журнала…";
        try {
            // The journal is read first and the policy after it; a failure in either lands in the
            // catch, which empties the list.
            var summary = await Task.Run(() => DeviceSummary.Build(JournalReader.ReadDirectory(directory, from, to)));
            var read = await Task.Run(() => PolicyFile.Read(policyPath));
            if (generation != _loadGeneration) return;
            _policy = read.Policy;
            _policyText = read.Text;
            // Newest activity first; ApplyFilter keeps this order.
            _summary = summary.OrderByDescending(static r => r.LastSeen).ToList();
            ApplyFilter();
        }
        catch (Exception ex) {
            if (generation != _loadGeneration) return;
            _summary = [];
            _rows.Clear();
            StatusText.Text = "Не удалось построить сводку: " + ex.Message;
        }
        finally {
            // Only the newest run re-enables the button, so an older run finishing does not unlock
            // it while a newer load is still in progress.
            if (generation == _loadGeneration) {
                LoadButton.IsEnabled = true;
                UpdateButtons();
            }
        }
    }

    private void OnLoadClick(object sender, RoutedEventArgs e) => _ = LoadAsync();

    /// <summary>
    /// Filter events can fire while InitializeComponent is still building the XAML, before Grid and
    /// the other named controls exist.
    /// </summary>
    private void OnFilterChanged(object sender, RoutedEventArgs e) {
        if (Grid is null) return;
        ApplyFilter();
    }

    private void ApplyFilter() {
        var wantedClass = ParseClass(SelectedTag(ClassBox));
        var ruleFilter = SelectedTag(RuleBox);
        var needle = SearchBox.Text?.Trim() ?? "";
        _rows.Clear();
        foreach (var row in _summary) {
            if (wantedClass is { } wanted && row.Class != wanted) continue;
            // The tag "with" keeps rows that some rule decides, and any other non-empty tag keeps
            // rows decided by the class default. Without a loaded policy HasRule is false, so
            // "with" shows nothing.
            if (ruleFilter.Length > 0 && HasRule(row) != (ruleFilter is "with")) continue;
            if (needle.Length > 0 && !Matches(row, needle)) continue;
            _rows.Add(ToRow(row));
        }
        StatusText.Text = _policy is null
            ? $"Носителей: {_rows.Count} из {_summary.Count}. Политика недоступна – правила выдавать нельзя."
            : $"Носителей: {_rows.Count} из {_summary.Count}. Версия политики: {_policy.Version}.";
        UpdateButtons();
    }

    private static bool Matches(DeviceSummaryRow row, string needle) =>
        Contains(row.Serial, needle) || Contains(row.Product, needle) || Contains(row.LastUser, needle);

    private static bool Contains(string? value, string needle) =>
        value is not null && value.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the engine's verdict names a rule; a verdict from the class default has a
    /// null RuleId.
    /// </summary>
    private bool HasRule(DeviceSummaryRow row) =>
        _policy is { } policy && RuleEngine.Decide(AsDevice(row), policy).RuleId is not null;

    private static DeviceInfo AsDevice(DeviceSummaryRow row) => new(
        row.InstanceId, row.Serial, row.SerialTrusted, row.Vid, row.Pid, row.Vendor, row.Product,
        row.Class, [], row.Interfaces);

    /// <summary>
    /// Returns "" when nothing is selected or the tag is not a string, and callers treat "" as no
    /// filter.
    /// </summary>
    private static string SelectedTag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Any unrecognised tag, including the "any" reset, yields null, meaning no class filter.
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "Фильтр по явно выбранному классу: «любой» – это сброс фильтра.")]
    private static DeviceClass? ParseClass(string tag) => tag switch {
        "flash" => DeviceClass.Flash,
        "external_hdd" => DeviceClass.ExternalHdd,
        "token" => DeviceClass.Token,
        "other" => DeviceClass.Other,
        _ => null,
    };

    /// <summary>
    /// Ignored while LoadButton is disabled, that is while a load started by this view is still
    /// running.
    /// </summary>
    private void OnRefreshCommand(object sender, ExecutedRoutedEventArgs e) {
        if (LoadButton.IsEnabled) _ = LoadAsync();
    }

    private void OnFocusSearchCommand(object sender, ExecutedRoutedEventArgs e) => SearchBox.Focus();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (Grid is null) return;
        // A trusted, non-blank serial switches the scope to the narrower per-serial rule whenever
        // such a row is selected.
        if (Selected?.Source.SerialTrusted == true && !string.IsNullOrWhiteSpace(Selected.Source.Serial)) {
            BySerial.IsChecked = true;
        }
        UpdateButtons();
    }

    private void OnScopeChanged(object sender, RoutedEventArgs e) {
        if (Grid is not null) UpdateButtons();
    }

    private void UpdateButtons() {
        var row = Selected;
        var hasPolicy = _policy is not null;
        // A serial rule needs a trusted, non-blank serial; a model rule needs both VID and PID.
        var serialSelectable = row?.Source.SerialTrusted == true && !string.IsNullOrWhiteSpace(row.Source.Serial);
        var modelSelectable = !string.IsNullOrWhiteSpace(row?.Source.Vid) && !string.IsNullOrWhiteSpace(row?.Source.Pid);

        BySerial.IsEnabled = serialSelectable;
        ByModel.IsEnabled = modelSelectable;
        // Moves a stale serial choice over to model scope. If neither scope is selectable, nothing
        // changes and scopeWorks stays false.
        if (!serialSelectable && BySerial.IsChecked == true && modelSelectable) ByModel.IsChecked = true;

        var scopeWorks = (BySerial.IsChecked == true && serialSelectable)
            || (ByModel.IsChecked == true && modelSelectable);
        // All three rule buttons share one condition: a selected row, a loaded policy and a
        // checked scope that is selectable.
        var ready = row is not null && hasPolicy && scopeWorks;
        AllowButton.IsEnabled = ready;
        ReadOnlyButton.IsEnabled = ready;
        BlockButton.IsEnabled = ready;
        RuleGroup.Header = row is null ? "Создание правила" : "Создать правило для: " + Describe(row);

        if (row is null) {
            Calm("Носитель не выделен: выберите строку в таблице.");
            return;
        }
        // Warnings are checked in order of severity, and each branch returns so only one message
        // is shown.
        if (!serialSelectable) {
            Warn("У этого носителя нет доверенного серийного номера: Windows присваивает такому "
                + "устройству идентификатор, привязанный к разъёму. Правило по серийнику для него не "
                + "совпадёт никогда. Допустимо только правило по модели – оно подействует на все "
                + "носители этой модели, включая чужие.");
            return;
        }
        if (ByModel.IsChecked == true) {
            Warn("Правило по модели подействует на все носители с этими VID и PID, а не только на выбранный экземпляр.");
            return;
        }
        Calm("Правило по серийнику совпадёт только с этим носителем.");
    }

    /// <summary>
    /// Falls back to the key when the product name is blank, and appends the serial only when it is
    /// trusted.
    /// </summary>
    private static string Describe(DeviceRow row) {
        var title = string.IsNullOrWhiteSpace(row.Product) ? row.Key : row.Product;
        return row.SerialTrusted && !string.IsNullOrWhiteSpace(row.Serial) ? title + " · " + row.Serial : title;
    }

    private void Calm(string text) {
        WarningText.Text = text;
        WarningText.Foreground = (Brush)FindResource("InkMutedBrush");
    }

    private void Warn(string text) {
        WarningText.Text = text;
        WarningText.Foreground = (Brush)FindResource("DangerBrush");
    }

    private DeviceRow? Selected => Grid.SelectedItem as DeviceRow;

    private void OnAllowClick(object sender, RoutedEventArgs e) => AddRule(DeviceAction.Allow);

    private void OnReadOnlyClick(object sender, RoutedEventArgs e) => AddRule(DeviceAction.ReadOnly);

    private void OnBlockClick(object sender, RoutedEventArgs e) => AddRule(DeviceAction.Block);

    /// <summary>
    /// Returns silently without a selection or a policy; RuleFactory's InvalidOperationException is
    /// shown to the user as a warning instead of propagating.
    /// </summary>
    private void AddRule(DeviceAction action) {
        if (Selected is not { } row || _policy is not { } current) return;
        PolicyRule rule;
        try {
            rule = ByModel.IsChecked == true
                ? RuleFactory.ForModel(row.Source, action, OwnerBox.Text, current.Rules)
                : RuleFactory.ForSerial(row.Source, action, OwnerBox.Text, current.Rules);
        }
        catch (InvalidOperationException ex) {
            MessageBox.Show(ex.Message, ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An existing rule with the same subject is replaced: the new rule takes over its Id, and
        // the old entry is dropped before the new one is appended.
        var replacing = current.Rules.FirstOrDefault(r => r.Match.SameSubject(rule.Match));
        if (replacing is not null) rule = rule with { Id = replacing.Id };
        var target = ByModel.IsChecked == true
            ? "всех носителей VID " + rule.Match.Vid + ", PID " + rule.Match.Pid
            : "носителя с серийником " + rule.Match.Serial;

        // This updated document is only a preview for ShadowNote; Save rebuilds the same list from
        // the original policy.
        var without = current.Rules.Where(r => replacing is null || r.Id != replacing.Id);
        var updated = current with { Rules = without.Append(rule).ToList() };
        var note = ShadowNote(row.Source, updated, rule);
        var confirmation = replacing is null
            ? $"Правило {rule.Id}: {ActionText.Of(action)} для {target}."
            : $"Для {target} уже есть правило {replacing.Id}: {ActionText.Of(replacing.Action)}.\n\n"
              + $"Заменить его на {ActionText.Of(action)}?";
        if (note is not null) confirmation += "\n\n" + note;
        if (replacing is null) confirmation += "\n\nДописать в политику?";
        // Anything but OK leaves the policy untouched.
        if (MessageBox.Show(confirmation, ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        Save(current, rule, replacing);
    }

    /// <summary>
    /// Returns a note when the selected device would still be decided by another rule or by the
    /// class default with a different action; otherwise null.
    /// </summary>
    internal static string? ShadowNote(DeviceSummaryRow row, PolicyDocument updated, PolicyRule rule) {
        // Evaluates the device against the updated policy. Example: a new Allow rule, but another
        // rule still yields Block, produces a note naming that rule and Block. A verdict from the
        // new rule or with the same action yields null.
        var verdict = RuleEngine.Decide(AsDevice(row), updated);
        if (verdict.RuleId == rule.Id || verdict.Action == rule.Action) return null;
        var by = verdict.RuleId is null ? "умолчание для класса носителя" : "правило " + verdict.RuleId;
        return $"На выбранный носитель это правило не подействует: для него останется в силе {by} "
               + $"– {ActionText.Of(verdict.Action)}.";
    }

    /// <summary>
    /// Writes with the version and text from the last load, so the writer can detect a policy that
    /// changed since then.
    /// </summary>
    private async void Save(PolicyDocument policy, PolicyRule rule, PolicyRule? replacing = null) {
        var without = policy.Rules.Where(r => replacing is null || r.Id != replacing.Id);
        var updated = policy with { Rules = without.Append(rule).ToList() };
        var path = _options.PolicyPath;
        var text = _policyText;
        // Rule buttons stay off during the write; UpdateButtons restores them from the current
        // selection afterwards.
        AllowButton.IsEnabled = ReadOnlyButton.IsEnabled = BlockButton.IsEnabled = false;
        StatusText.Text = "Сохранение правила…";
        var result = await Task.Run(() => PolicyWriter.Save(path, updated, policy.Version, text));
        UpdateButtons();
        if (result.Saved) {
            StatusText.Text = replacing is null
                ? $"Правило {rule.Id} дописано. Версия политики: {result.CurrentVersion}."
                : $"Правило {rule.Id} заменено. Версия политики: {result.CurrentVersion}.";
            // The owner is notified first, then the view reloads so _policy and _policyText match
            // the saved file.
            _onPolicyChanged();
            _ = LoadAsync();
        }
        else if (result.Conflict) {
            StatusText.Text = "Правило не сохранено: политику изменили.";
            // A different version means another save went through; the same version with a
            // conflict means the file content changed without a version bump.
            var found = result.CurrentVersion is { } current && current != policy.Version
                ? $"Политику изменил другой администратор: на шаре версия {current}, у вас была {policy.Version}."
                : "Политику изменили в обход окна: номер версии тот же, а содержимое файла другое.";
            if (MessageBox.Show(found + "\n\nПеречитать политику? Правило не сохранено.",
                    ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) _ = LoadAsync();
        }
        else {
            StatusText.Text = "Правило не сохранено: " + result.Error;
            MessageBox.Show("Не удалось сохранить политику: " + result.Error, ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The model column shows VID:PID with a dash for a missing half, or "" when both are missing.
    /// Example: Vid "0951" with Pid null gives "0951:–". Source keeps the summary row for rule
    /// building.
    /// </summary>
    private static DeviceRow ToRow(DeviceSummaryRow row) => new(
        row.Key,
        row.Serial ?? "",
        row.SerialTrusted,
        row.Vid is null && row.Pid is null ? "" : (row.Vid ?? "–") + ":" + (row.Pid ?? "–"),
        row.Product ?? "",
        DeviceClassText.Of(row.Class),
        row.LastUser ?? "",
        row.FirstSeen.ToString("yyyy-MM-dd"),
        row.LastSeen.ToString("yyyy-MM-dd"),
        row.AttachCount,
        StatusOf(row)) { Source = row };

    /// <summary>
    /// Example: a connected device whose last decision was Block with LastApplied false shows
    /// "подключён · " + the Block text + " (не применено)". Allow never gets the suffix, and a
    /// device with no decision shows only its connection state.
    /// </summary>
    internal static string StatusOf(DeviceSummaryRow row) {
        var connection = row.Connected ? "подключён" : "отключён";
        if (row.LastDecision is not { } decision) return connection;
        var suffix = decision == DeviceAction.Allow || row.LastApplied ? "" : " (не применено)";
        return connection + " · " + ActionText.Of(decision) + suffix;
    }
}
