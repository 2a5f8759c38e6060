using System.Windows;
using ElmeNex.Core.Models;

namespace ElmeNex.Admin;

/// <summary>
/// Точка входа и глобальный перехватчик исключений. Любая ошибка внутри вкладок не должна закрывать окно
/// администратора посреди работы с черновиком списков — пользователь видит текст ошибки и может сохранить
/// или перечитать политику.
/// </summary>
public partial class App : Application
{
    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only exceptions raised on the UI dispatcher reach this handler.
        DispatcherUnhandledException += OnUnhandledException;
    }

    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            $"Ошибка: {e.Exception.Message}\n\nОкно остаётся открытым. Если в политике есть несохранённые правки, "
            + "сохраните или перечитайте её.",
            ProductInfo.Name,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Without this flag, the application would shut down after the message.
        e.Handled = true;
    }
}
