namespace ElmeNex.Core.Models;

/// <summary>
/// Product identity — names, legal and attribution texts, the same for the service and the agent.
///
/// These are identifiers and ready texts, not UI strings from the localization package; they are kept in one place so that the service, the agent and the installer all show the same thing.
/// </summary>
public static class ProductInfo
{
    /// <summary>
    /// The name of the product; it is shown when the mouse hovers over the icon in the notification area.
    /// </summary>
    public const string Name = "DrasaLio USB";

    /// <summary>
    /// The folder name in Program Files and ProgramData.
    ///
    /// The service's data folder and the update package folder are built from it, so these paths are kept in one place.
    /// </summary>
    public const string FolderName = "DrasaLio USB";

    /// <summary>
    /// Limitation of liability. The same text is in docs/DISCLAIMER.txt and in the NOTICE.txt of the installer.
    /// </summary>
    public const string Disclaimer =
        "Данное программное обеспечение распространяется свободно. "
        + "Программное обеспечение поставляется по принципу \"AS IS\" (\"как есть\"). "
        + "Никакие гарантии не прилагаются и не предусматриваются. "
        + "Вы используете данное программное обеспечение на свой страх и риск. "
        + "Автор не отвечает ни за какие потери или искажения данных, "
        + "нарушения работоспособности других программ и системы, "
        + "а также за любую упущенную выгоду в процессе использования "
        + "или неправильного использования данного программного продукта.";

    /// <summary>
    /// The topic of the limitation of liability section is shown next to the text.
    /// </summary>
    public const string DisclaimerTitle = "Ограничение ответственности";

    /// <summary>
    /// Developer website — the product's home page on the internet.
    /// </summary>
    public const string Site = "https://usb-control.example";

    /// <summary>
    /// Attribution line: who developed the product.
    /// </summary>
    public const string Credit = "Developed by Ivan Petrov special for Contoso";
}
