using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using ElmeNex.Core.Models;
using ElmeNex.Core.Updates;

namespace ElmeNex.Admin;

/// <summary>
/// Окно «О программе»: значок, версия запущенной программы,
/// предупреждение об «AS IS» и сайт.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>Многоразмерный значок программы.</summary>
    private static readonly Uri IconUri = new("pack://application:,,,/ElmeNex.Admin;component/ElmeNex.ico");

    /// <summary>Создаёт окно и заполняет его сведениями о программе.</summary>
    public AboutWindow()
    {
        InitializeComponent();

        var version = ProductVersion.OfRunningProgram()?.ToString() ?? "неизвестна";
        NameText.Text = ProductInfo.Name;
        VersionText.Text = $"Версия {version}";
        DisclaimerTitleText.Text = ProductInfo.DisclaimerTitle;
        DisclaimerText.Text = ProductInfo.Disclaimer;
        CreditText.Text = "Developed by Oblevan special for Evralia";
        SiteLink.NavigateUri = new Uri("https://usb-gate.example");
        SiteLink.Inlines.Add("https://usb-gate.example");
    }

    /// <inheritdoc />
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The frame is picked here rather than in the constructor so that the DPI of the monitor
        // actually showing the window is used.
        SelectLogoFrame();
    }

    /// <inheritdoc />
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // After a move to a monitor with another scale, the frame is picked again so the logo is
        // not blurred or oversized.
        SelectLogoFrame();
    }

    /// <summary>Подбирает из значка кадр по ширине <see cref="System.Windows.Controls.Image"/> в точках монитора.</summary>
    private void SelectLogoFrame()
    {
        try
        {
            // Wanted width in device pixels. For example, a logo 64 units wide at 150% scale needs
            // 96 pixels.
            var wanted = Logo.Width * VisualTreeHelper.GetDpi(this).DpiScaleX;
            var decoder = BitmapDecoder.Create(IconUri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var width = ChooseFrameWidth(decoder.Frames.Select(frame => frame.PixelWidth).ToList(), wanted);
            // ChooseFrameWidth returns one of the listed widths, so a matching frame exists. If
            // several frames share that width, the first is used.
            Logo.Source = decoder.Frames.First(frame => frame.PixelWidth == width);
        }
        catch (Exception)
        {
            // значок не прочитался — на месте картинки останется пустое место, окно от этого не страдает
        }
    }

    /// <summary>Наименьшая ширина кадра не меньше нужной, а если такой нет — наибольшая.</summary>
    internal static int ChooseFrameWidth(IReadOnlyList<int> widths, double wanted)
    {
        // Example: widths 16, 48, 32, 256. Wanted 40 gives 48, and wanted 300 gives 256. An empty
        // list throws on ordered[^1], which the caller's catch absorbs.
        var ordered = widths.OrderBy(width => width).ToList();
        return ordered.FirstOrDefault(width => width >= wanted, ordered[^1]);
    }

    private void OnSiteNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled so WPF does no navigation of its own. The link opens only through the
        // shell below.
        e.Handled = true;
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser instead of
            // treating it as an executable name.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Не удалось открыть сайт: {ex.Message}", ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
