using ElmeNex.Core.Journal;

namespace ElmeNex.Admin;

/// <summary>Русское название события журнала, видимого администратору.</summary>
internal static class JournalEventText
{
    /// <summary>Название события по-русски; неизвестный вид события возвращается как есть.</summary>
    public static string Of(string kind) =>
        kind switch
        {
            JournalEventKind.Attach => "подключён",
            JournalEventKind.Detach => "отключён",
            JournalEventKind.ApplyFailed => "не применено",
            JournalEventKind.Enforced => "применено позже",
            JournalEventKind.AttachBlocked => "узел уже отключён",
            JournalEventKind.RestrictionLifted => "ограничение снято",
            JournalEventKind.PolicyReloaded => "политика перечитана",
            JournalEventKind.PolicyUnavailable => "политика недоступна",
            JournalEventKind.StrictModeConflict => "строгий режим не включён",
            JournalEventKind.UpdateAvailable => "вышел новый выпуск",
            JournalEventKind.UpdateInstalling => "ставится обновление",
            JournalEventKind.UpdateInstallFailed => "обновление не поставилось",
            JournalEventKind.ServiceStarted => "служба запущена",
            JournalEventKind.ServiceStopping => "служба останавливается",
            _ => kind,
        };
}
