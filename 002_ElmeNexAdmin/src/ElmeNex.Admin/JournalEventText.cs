namespace ElmeNex.Admin;

/// <summary>Русское название события журнала, видимого администратору.</summary>
internal static class JournalEventText
{
    /// <summary>Название события по-русски; неизвестный вид события возвращается как есть.</summary>
    public static string Of(string kind) =>
        kind switch
        {
            "attach" => "подключён",
            "detach" => "отключён",
            "apply_failed" => "не применено",
            "enforced" => "применено позже",
            "attach_blocked" => "узел уже отключён",
            "restriction_lifted" => "ограничение снято",
            "policy_reloaded" => "политика перечитана",
            "policy_unavailable" => "политика недоступна",
            "strict_mode_conflict" => "строгий режим не включён",
            "update_available" => "вышел новый выпуск",
            "update_installing" => "ставится обновление",
            "update_install_failed" => "обновление не поставилось",
            "service_started" => "служба запущена",
            "service_stopping" => "служба останавливается",
            _ => kind,
        };
}
