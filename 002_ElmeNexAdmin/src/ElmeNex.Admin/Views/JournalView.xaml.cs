/*
 * Reads journal events from the configured log folder for a date range on a background thread,
 * filters them in memory and shows them newest first in a grid. LoadAsync fills _loaded, and
 * ApplyFilter derives _filtered and the bound _rows from it; export writes _filtered to CSV. A
 * generation counter lets results from a superseded load be dropped. When the grid is empty, a
 * panel explains why and may offer one action, either resetting filters or switching to a week,
 * kept in _emptyAction for the panel's button.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ElmeNex.Core;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;

namespace ElmeNex.Admin.Views;

public partial class JournalView : UserControl
{
    public static readonly RoutedCommand RefreshCommand = new("RefreshCommand", typeof(JournalView));
    public static readonly RoutedCommand FocusSearchCommand = new("FocusSearchCommand", typeof(JournalView));
    public static readonly RoutedCommand ExportCommand = new("ExportCommand", typeof(JournalView));

    /// <summary>
    /// WeekIndex is the PeriodBox position chosen by "show week". WeekDays is how many days back
    /// the week lookup reaches, so the week covers today plus six earlier days.
    /// </summary>
    private const int WeekIndex = 1;
    private const int WeekDays = 6;

    private readonly AdminOptions _options;
    private readonly Action _onOptionsChanged;
    private readonly ObservableCollection<JournalRow> _rows = [];
    private IReadOnlyList<JournalEvent> _loaded = [];
    private IReadOnlyList<JournalEvent> _filtered = [];
    /// <summary>
    /// True while OnPeriodChanged writes both date pickers, so OnDateChanged does not treat those
    /// writes as a manual edit.
    /// </summary>
    private bool _settingPeriod;
    /// <summary>
    /// Incremented by each load; async work compares its captured value against it and drops its
    /// results if a newer load has started.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Invoked by the empty panel's button; null when no button is shown.
    /// </summary>
    private Action? _emptyAction;

    public JournalView(AdminOptions options, Action onOptionsChanged)
    {
        _options = options;
        _onOptionsChanged = onOptionsChanged;
        InitializeComponent();
        Grid.ItemsSource = _rows;
        FromDate.SelectedDate = DateTime.Today;
        ToDate.SelectedDate = DateTime.Today;
        // Fire-and-forget: LoadAsync catches its own read errors. The first load covers today
        // only.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The generation, dates and folder are captured before awaiting, so picker changes during
        // the read do not affect this load.
        var generation = ++_loadGeneration;
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var directory = _options.LogDirectory;
        SetBusy(true, "Чтение журнала…");
        try
        {
            var events = await Task.Run(() => JournalReader.ReadDirectory(directory, from, to));
            // A newer load started meanwhile. For example, if load 1 finishes after load 2 began,
            // load 1's events are discarded so they cannot overwrite load 2.
            if (generation != _loadGeneration)
            {
                return;
            }

            _loaded = events;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration)
            {
                return;
            }

            _loaded = [];
            _rows.Clear();
            StatusText.Text = "Не удалось прочитать журнал: " + ex.Message;
            UpdateSelectionText();
            ShowEmpty(StatusText.Text, null, null);
        }
        finally
        {
            // Only the latest load clears the busy state, so an older load cannot re-enable the
            // buttons while a newer read is still running.
            if (generation == _loadGeneration)
            {
                SetBusy(false);
            }
        }
    }

    private void ApplyFilter()
    {
        var filter = new JournalFilter(
            ParseClass(SelectedTag(ClassBox)),
            ParseAction(SelectedTag(DecisionBox)),
            UserBox.Text,
            SearchBox.Text);
        // The list is materialized so the status count and a later export see the same ordered
        // set.
        _filtered = filter.Apply(_loaded).OrderByDescending(e => e.Ts).ToList();

        _rows.Clear();
        foreach (var evt in _filtered)
        {
            _rows.Add(ToRow(evt));
        }

        StatusText.Text = $"Показано событий: {_filtered.Count} из {_loaded.Count}";
        UpdateSelectionText();
        UpdateEmptyState();
    }

    /// <summary>
    /// There are three cases: rows shown hides the panel; events loaded but all filtered out offers
    /// a reset; nothing loaded says so and probes a wider period.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (_rows.Count > 0)
        {
            HideEmpty();
            return;
        }

        if (_loaded.Count > 0)
        {
            ShowEmpty("Под фильтры не подошло ни одного события.", "Сбросить фильтры", ResetFilters);
            return;
        }

        ShowEmpty(PeriodPhrase() + " событий нет.", null, null);
        // The current generation is passed in so a probe that finishes late cannot replace a newer
        // view.
        _ = OfferWiderPeriodAsync(_loadGeneration);
    }

    private async Task OfferWiderPeriodAsync(int generation)
    {
        // Skips a non-numeric period tag or a period already a week or longer.
        if (!int.TryParse(SelectedTag(PeriodBox), out var days) || days >= WeekDays)
        {
            return;
        }

        var directory = _options.LogDirectory;
        var to = DateOnly.FromDateTime(DateTime.Today);
        var from = DateOnly.FromDateTime(DateTime.Today.AddDays(-WeekDays));
        IReadOnlyList<JournalEvent> week;
        try
        {
            week = await Task.Run(() => JournalReader.ReadDirectory(directory, from, to));
        }
        catch
        {
            return;
        }

        // The offer is shown only if no newer load ran, the week has events and the grid is still
        // empty.
        if (generation != _loadGeneration || week.Count == 0 || _rows.Count > 0)
        {
            return;
        }

        ShowEmpty($"{PeriodPhrase()} событий нет. За неделю их {week.Count}.", "Показать неделю", ShowWeek);
    }

    private string PeriodPhrase() => SelectedTag(PeriodBox) switch
    {
        "0" => "За сегодня",
        "6" => "За неделю",
        "29" => "За месяц",
        _ => "За выбранный период"
    };

    /// <summary>
    /// Changing the selection fires OnPeriodChanged, which sets the dates and reloads.
    /// </summary>
    private void ShowWeek() => PeriodBox.SelectedIndex = WeekIndex;

    /// <summary>
    /// Each reset can raise OnFilterChanged, so the filter is reapplied as the fields clear.
    /// </summary>
    private void ResetFilters()
    {
        ClassBox.SelectedIndex = 0;
        DecisionBox.SelectedIndex = 0;
        UserBox.Text = string.Empty;
        SearchBox.Text = string.Empty;
    }

    private void ShowEmpty(string text, string? actionText, Action? action)
    {
        EmptyText.Text = text;
        _emptyAction = action;
        EmptyButton.Content = actionText ?? string.Empty;
        // With no action text, the button is hidden.
        EmptyButton.Visibility = actionText is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyPanel.Visibility = Visibility.Visible;
    }

    private void HideEmpty()
    {
        EmptyPanel.Visibility = Visibility.Collapsed;
        _emptyAction = null;
    }

    private void OnEmptyActionClick(object sender, RoutedEventArgs e) => _emptyAction?.Invoke();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelectionText();

    private void UpdateSelectionText()
    {
        if (Grid.SelectedItem is not JournalRow row)
        {
            SelectionText.Text = string.Empty;
            return;
        }

        // Identity falls back from serial to VID:PID to a fixed label.
        var identity = !string.IsNullOrEmpty(row.Serial) ? row.Serial
            : !string.IsNullOrEmpty(row.VidPid) ? row.VidPid
            : "без серийника";
        SelectionText.Text = string.IsNullOrEmpty(row.InstanceId)
            ? "Выделена строка: " + identity
            : "Выделена строка: " + identity + ", экземпляр " + row.InstanceId;
    }

    private void OnRefreshCommand(object sender, ExecutedRoutedEventArgs e)
    {
        // The shortcut follows the button's enabled state, which SetBusy turns off during a load.
        if (LoadButton.IsEnabled)
        {
            _ = LoadAsync();
        }
    }

    private void OnFocusSearchCommand(object sender, ExecutedRoutedEventArgs e) => SearchBox.Focus();

    private void OnExportCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (ExportButton.IsEnabled)
        {
            OnExportClick(sender, e);
        }
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        // Change events raised before the control is loaded are ignored; the constructor's load
        // does the first pass.
        if (!IsLoaded)
        {
            return;
        }

        ApplyFilter();
    }

    private void OnPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // A non-numeric tag leaves the dates alone and does not reload.
        if (!IsLoaded || !int.TryParse(SelectedTag(PeriodBox), out var days))
        {
            return;
        }

        _settingPeriod = true;
        // For example, tag "29" gives a range from 29 days ago through today.
        FromDate.SelectedDate = DateTime.Today.AddDays(-days);
        ToDate.SelectedDate = DateTime.Today;
        _settingPeriod = false;
        _ = LoadAsync();
    }

    private void OnDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _settingPeriod)
        {
            return;
        }

        // A manual date edit selects the last period item; if that item's tag is not numeric,
        // OnPeriodChanged returns without a reload.
        PeriodBox.SelectedIndex = PeriodBox.Items.Count - 1;
    }

    private void OnLoadClick(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void OnFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Папка журнала (можно указать папку машины на шаре)",
            InitialDirectory = Directory.Exists(_options.LogDirectory) ? _options.LogDirectory : string.Empty
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The chosen folder is saved, the owner is notified, and the journal is reloaded from the
        // new folder.
        _options.LogDirectory = dialog.FolderName;
        _onOptionsChanged();
        _ = LoadAsync();
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Выгрузка журнала",
            Filter = "CSV для Excel (*.csv)|*.csv",
            FileName = $"elmenex-{DateTime.Today:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // File.Create overwrites an existing file; the stream is disposed when the try block
            // ends.
            using var stream = File.Create(dialog.FileName);
            // Only the filtered, newest-first events are exported, not everything loaded.
            CsvExport.Write(_filtered, stream);
            StatusText.Text = $"Выгружено событий: {_filtered.Count} в {dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось выгрузить: " + ex.Message, ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A null status leaves StatusText as is, which keeps the counts ApplyFilter wrote before the
    /// final SetBusy(false).
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        LoadButton.IsEnabled = !busy;
        FolderButton.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
        if (status is not null)
        {
            StatusText.Text = status;
        }
    }

    /// <summary>
    /// Gives an empty string when nothing is selected or the tag is not a string; the parsers below
    /// map that to null.
    /// </summary>
    private static string SelectedTag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    private static DeviceClass? ParseClass(string tag) => tag switch
    {
        "flash" => DeviceClass.Flash,
        "external_hdd" => DeviceClass.ExternalHdd,
        "token" => DeviceClass.Token,
        "other" => DeviceClass.Other,
        _ => null
    };

    private static DeviceAction? ParseAction(string tag) => tag switch
    {
        "allow" => DeviceAction.Allow,
        "readonly" => DeviceAction.ReadOnly,
        "block" => DeviceAction.Block,
        _ => null
    };

    /// <summary>
    /// Missing device or decision fields become empty strings. Blank volume letters are skipped and
    /// the rest are comma-joined. Without a RuleId, the rule column shows "умолчание" and the
    /// following flag is true.
    /// </summary>
    private static JournalRow ToRow(JournalEvent e) => new(
        e.Ts.ToString("yyyy-MM-dd HH:mm:ss"),
        JournalEventText.Of(e.Event),
        e.User ?? string.Empty,
        e.Device is null ? string.Empty : DeviceClassText.Of(e.Device.Class),
        e.Device?.Serial ?? string.Empty,
        VidPidText(e.Device),
        e.Device?.Product ?? string.Empty,
        e.Device is null ? string.Empty : string.Join(", ", e.Device.Volumes.Select(v => v.Letter).Where(l => !string.IsNullOrWhiteSpace(l))),
        e.Decision is null ? string.Empty : ActionText.Of(e.Decision.Action),
        string.IsNullOrEmpty(e.Decision?.RuleId) ? "умолчание" : e.Decision.RuleId,
        string.IsNullOrEmpty(e.Decision?.RuleId),
        e.Message ?? string.Empty,
        e.Device?.InstanceId ?? string.Empty);

    /// <summary>
    /// If both are null or there is no device, the result is empty; otherwise a missing half shows
    /// a dash, e.g. Vid "A" and Pid null give "A:–".
    /// </summary>
    private static string VidPidText(DeviceInfo? device) =>
        device?.Vid is null && device?.Pid is null ? string.Empty : (device?.Vid ?? "–") + ":" + (device?.Pid ?? "–");
}
