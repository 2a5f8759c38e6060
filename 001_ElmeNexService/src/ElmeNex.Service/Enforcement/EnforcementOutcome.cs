namespace ElmeNex.Service.Enforcement;

/// <summary>
/// Результат попытки применить решение к носителю.
/// </summary>
/// <param name="Succeeded">Решение доведено до целевого состояния.</param>
/// <param name="Error">Что пошло не так — для журнала.</param>
/// <param name="NativeCode">Код Windows, если он известен.</param>
/// <param name="DeviceGone">
/// Носитель исчез между опознанием и действием. Повторять нечего.
/// </param>
/// <param name="MarkLeft">
/// Отмечать ли отсутствие сразу.
/// </param>
public sealed record EnforcementOutcome(
    bool Succeeded,
    string? Error,
    int? NativeCode,
    bool DeviceGone = false,
    bool MarkLeft = false)
{
    /// <summary>Готово.</summary>
    public static readonly EnforcementOutcome Ok = new(true, null, null);

    /// <summary>Носитель ушёл до действия.</summary>
    public static readonly EnforcementOutcome Gone = new(
        false, "носитель извлечён до применения решения", null,
        DeviceGone: true);

    /// <summary>С ошибкой.</summary>
    public static EnforcementOutcome Failed(
        string error, int? nativeCode = null, bool markLeft = false)
        => new(false, error, nativeCode, MarkLeft: markLeft);
}
