/*
 * Shows the installed program version, asks the release site whether a newer package exists, and
 * downloads and launches that package at the user's request. A check runs once when the window
 * loads and again on each click of the check link. A found release is kept in a field that later
 * enables installing and opening the release notes. Checking and installing share one cancellation
 * source, which closing the window cancels. Busy recomputes which controls are enabled around
 * every operation. On a machine where checking is disallowed, the window only shows why and does
 * nothing else.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using ElmeNex.Admin.Updates;
using ElmeNex.Core.Models;
using ElmeNex.Core.Updates;

namespace ElmeNex.Admin;

/// <summary>
/// Каталог выпусков на сайте: проверяется и ставится обновление <i>программы</i>,
/// если она установлена обратно-совместимо и ставится этот пакет.
/// </summary>
/// <remarks>
/// Окно само ничего не обновляет по тихому — любое действие начало пользователя.
/// Проверка идёт только когда открыли окно: обращение на сайт выпусков должно попадать
/// на экран пользователю, у которого включена проверка, и только в тот момент, когда он
/// сам захотел.
///
/// <para>Работает порожняком на машине, где проверка выключена установкой
/// (<c>UPDATECHECK=0</c>): такая машина должна чиститься переустановкой пакета, и
/// любая попытка «договориться» обратно превращала бы параметр в переключатель,
/// который кто-то потом переключит.</para>
/// </remarks>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Fixed at construction: when false, no check is ever started and the check link stays
    /// disabled.
    /// </summary>
    private readonly bool _allowedOnThisMachine;
    /// <summary>
    /// Asked before installing, because a successful install shuts the whole application down.
    /// </summary>
    private readonly Func<bool> _hasUnsavedPolicyChanges;

    /// <summary>
    /// Non-null only after a check returned Available; it is what Busy and the notes link rely on.
    /// </summary>
    private ReleaseManifest? _available;
    /// <summary>
    /// The source of the running check or download, so that OnClosing can cancel it; null when
    /// idle.
    /// </summary>
    private CancellationTokenSource? _work;

    public UpdateWindow(bool allowedOnThisMachine, Func<bool>? hasUnsavedPolicyChanges = null)
    {
        InitializeComponent();

        _allowedOnThisMachine = allowedOnThisMachine;
        // Without a callback the unsaved-changes prompt is never shown.
        _hasUnsavedPolicyChanges = hasUnsavedPolicyChanges ?? (() => false);

        InstalledText.Text = UpdateText.Installed(ProductVersion.OfRunningProgram());
        StatusText.Text = "Проверяю обновления…";

        if (!_allowedOnThisMachine)
        {
            StatusText.Text = "Проверка обновлений выключена на этой машине параметром установки "
                + "UPDATECHECK=0. Снять запрет можно только переустановкой пакета.";
            CheckLink.IsEnabled = false;
            return;
        }

        // The first check waits until the window is loaded, so the status line is on screen while
        // the site is asked.
        Loaded += async (_, _) => await CheckAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling makes the awaited call throw OperationCanceledException, which the running
        // method catches and ignores; the window still closes.
        _work?.Cancel();
        base.OnClosing(e);
    }

    private async void OnCheckClick(object sender, RoutedEventArgs e) => await CheckAsync();

    private async void OnInstallClick(object sender, RoutedEventArgs e) => await InstallAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private async Task CheckAsync()
    {
        // Without a known installed version there is nothing to compare, so the method returns
        // before Busy and leaves the controls as they were.
        if (ProductVersion.OfRunningProgram() is not { } installed)
        {
            StatusText.Text = "Версия установленной программы неизвестна: сравнивать с выпуском на сайте нечего.";
            return;
        }

        Busy(true);
        NotesLine.Visibility = Visibility.Collapsed;
        DowntimeNote.Visibility = Visibility.Collapsed;
        // Cleared first so that Busy(false) in the finally block cannot re-enable Install for a
        // release from an earlier check.
        _available = null;
        StatusText.Text = "Спрашиваю https://updates.example…";

        using var work = new CancellationTokenSource();
        _work = work;
        try
        {
            using var http = UpdateHttp.Create(UpdateHttp.CheckTimeout);
            var checker = new UpdateChecker(http);
            Show(await checker.CheckAsync(installed, work.Token));
        }
        catch (OperationCanceledException)
        {
            // закрыли окно
        }
        finally
        {
            _work = null;
            // Runs after Show, so Install ends up enabled exactly when Show stored a release.
            Busy(false);
        }
    }

    private void Show(UpdateCheckResult result)
    {
        // Any outcome other than Available and UpToDate is treated as a failure and shows
        // result.Error.
        switch (result.Outcome)
        {
            case UpdateOutcome.Available:
                _available = result.Release!;
                StatusText.Text = UpdateText.Available(result.Release!);
                InstalledText.Text = UpdateText.Details(result.Release!, ProductVersion.OfRunningProgram());
                InstallButton.IsEnabled = true;
                DowntimeNote.Visibility = Visibility.Visible;
                if (result.Release!.NotesUrl is { } notes)
                {
                    NotesLink.NavigateUri = notes;
                    NotesLine.Visibility = Visibility.Visible;
                }
                break;

            case UpdateOutcome.UpToDate:
                StatusText.Text = UpdateText.UpToDate(result.Release!);
                InstalledText.Text = UpdateText.ReleasedOn(result.Release!);
                break;

            default:
                StatusText.Text = result.Error;
                InstalledText.Text = UpdateText.Installed(ProductVersion.OfRunningProgram());
                break;
        }
    }

    private async Task InstallAsync()
    {
        // Install does nothing until a check has found a release.
        if (_available is not { } release)
            return;

        // Несохранённые правки политики переживают обновление только если они уже
        // лежат в файле: окно управления закроется, и несохранённое в нём пропадёт.
        if (_hasUnsavedPolicyChanges()
            && MessageBox.Show(this,
                   "В политике есть несохранённые правки. Установка закроет окно управления, и они пропадут."
                   + "\n\nПродолжить без сохранения?",
                   ProductInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        Busy(true);
        DownloadBar.Value = 0;
        DownloadBar.Visibility = Visibility.Visible;
        StatusText.Text = "Скачиваю " + UpdateText.Size(release.Size) + "…";

        using var work = new CancellationTokenSource();
        _work = work;
        try
        {
            using var http = UpdateHttp.Create(UpdateHttp.DownloadTimeout);
            var download = new UpdateDownload(http);
            // Progress<int> is created on the UI thread, so its callback updates the bar on that
            // thread.
            var progress = new Progress<int>(value => DownloadBar.Value = value);

            var result = await download.ToFileAsync(
                release, PackageInstall.Prepare(release), progress, work.Token);

            // A failed download returns here; the finally block still hides the bar and restores
            // the controls.
            if (result.Error is not null)
            {
                StatusText.Text = result.Error;
                return;
            }

            StatusText.Text = "Пакет скачан и сверен с манифестом.";
            MessageBox.Show(this,
                "Сейчас запустится установщик, а это окно закроется: заменить программу, пока она работает,"
                + " установщик не может."
                + "\n\nСлужба на время установки остановится и снимет запреты, а после установки поднимется сама"
                + " и вернёт их. Значок в области уведомлений закроется и вернётся сам."
                + " Путь к файлу политики сохранится.",
                ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText.Text = "Запускаю установщик…";

            // A non-null return is an error text. Only a null return leads to shutdown.
            if (PackageInstall.Start(result.Path!, release, quiet: false) is { } startError)
            {
                StatusText.Text = startError;
                return;
            }

            // Ends the whole application, not just this window, because the installer cannot
            // replace the program while it runs.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // закрыли окно
        }
        finally
        {
            _work = null;
            DownloadBar.Visibility = Visibility.Hidden;
            Busy(false);
        }
    }

    private void Busy(bool busy)
    {
        // The check link stays disabled while work runs and on disallowed machines; for example,
        // busy=false with allowed=false still gives a disabled link.
        CheckLink.IsEnabled = !busy && _allowedOnThisMachine;
        InstallButton.IsEnabled = !busy && _available is not null;
        // Close stays enabled even while busy, because closing is how running work gets cancelled.
        CloseButton.IsEnabled = true;
    }

    private void OnNotesNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled so the hyperlink does not navigate on its own; the address is taken from
        // the stored release instead.
        e.Handled = true;
        var uri = _available?.NotesUrl;
        if (uri is null)
            return;

        try
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось открыть сайт: " + ex.Message,
                ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
