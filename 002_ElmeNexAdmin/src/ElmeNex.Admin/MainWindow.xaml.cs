/*
 * Builds the admin window around one shared AdminOptions instance that the journal, devices and
 * policy tabs and the status bar all read. When the devices tab or the policy tab reports a policy
 * change, the status bar is refreshed and the other tab is told to reload. The status bar parses
 * the policy file on a thread-pool thread and shows its version and mode. Closing asks for
 * confirmation while the policy tab holds unsaved edits.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using ElmeNex.Admin.Views;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;

namespace ElmeNex.Admin;

/// <summary>
/// Окно администратора: вкладки «Журнал», «Мониторинг» и «Политика» с полями пути к политике и к
/// журналу. Пути берутся из <see cref="AdminOptions"/> — реестра или файла рядом с программой.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once when the window is created, so every tab and the status bar show the same paths.
    /// </summary>
    private readonly AdminOptions _options = AdminOptions.Load();
    private readonly PolicyView _policyView;
    private readonly DevicesView _devicesView;

    /// <summary>Создаёт окно и открывает все три вкладки.</summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = $"{ProductInfo.Name} – управление";
        // The two callbacks are cross-wired: a change saved in one tab reloads the other tab, so
        // neither keeps showing a stale copy.
        _policyView = new PolicyView(_options, OnPolicyChangedInPolicyTab);
        _devicesView = new DevicesView(_options, OnPolicyChangedInDevicesTab);
        JournalHost.Content = new JournalView(_options, RefreshStatus);
        DevicesHost.Content = _devicesView;
        PolicyHost.Content = _policyView;
        RefreshStatus();
    }

    /// <inheritdoc />
    protected override void OnClosing(CancelEventArgs e)
    {
        // Only the policy tab's draft is checked; choosing Cancel or dismissing the message box
        // keeps the window open.
        if (_policyView.HasUnsavedChanges
            && MessageBox.Show(
                "В политике есть несохранённые правки. Закрыть окно и потерять их?",
                ProductInfo.Name,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private void OnPolicyChangedInDevicesTab()
    {
        RefreshStatus();
        _policyView.ReloadAfterExternalChange();
    }

    private void OnPolicyChangedInPolicyTab()
    {
        RefreshStatus();
        _devicesView.ReloadAfterExternalChange();
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void OnUpdatesClick(object sender, RoutedEventArgs e)
    {
        // Passing a delegate means the flag is read each time the update window calls it, not
        // fixed when the window opens.
        new UpdateWindow(_options.CheckUpdates, () => _policyView.HasUnsavedChanges) { Owner = this }
            .ShowDialog();
    }

    private async void RefreshStatus()
    {
        PolicyPathText.Text = $"Политика: {_options.PolicyPath}";
        LogDirectoryText.Text = $"Журнал: {_options.LogDirectory}";

        // Copying the path into a local keeps the background read working on a plain string rather
        // than touching the options object.
        var path = _options.PolicyPath;
        // The file read and parse run off the UI thread; the labels below are set after the await
        // resumes.
        var (version, mode) = await Task.Run(() => ReadPolicyHeader(path));
        PolicyVersionText.Text = $"Версия: {version}";
        PolicyModeText.Text = $"Режим: {mode}";
    }

    /// <summary>Версия и режим политики для строки состояния.</summary>
    internal static (string Version, string Mode) ReadPolicyHeader(string path)
    {
        if (PolicyStore.IsPlaceholder(path))
        {
            return ("путь не задан", "–");
        }

        try
        {
            if (!File.Exists(path))
            {
                return ("файл не найден", "–");
            }

            var result = PolicyParser.Parse(File.ReadAllText(path));
            if (!result.IsValid)
            {
                return ("ошибка разбора", "–");
            }

            var policy = result.Policy!;
            // Any mode other than Enforce is shown as observation.
            var mode = policy.EnforcementMode == EnforcementMode.Enforce
                ? "применение решений"
                : "наблюдение";
            return (policy.Version.ToString(), mode);
        }
        catch (Exception e)
        {
            // Any read or parse exception becomes status text, so a refresh does not throw.
            return ($"недоступна: {e.Message}", "–");
        }
    }
}
