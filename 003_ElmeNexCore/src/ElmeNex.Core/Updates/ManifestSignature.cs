using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ElmeNex.Core.Updates;

/// <summary>
/// Открытый ключ проверки подписи. Он вшит в ядро как ресурс: манифест и msi
/// лежат на сервере, значит рядом с ними класть ключ нельзя — его подменил
/// бы тот же сервер.
/// </summary>
public static class ManifestSignature
{
    private const string ResourceName = "ElmeNex.Core.Updates.public-key.pem";

    /// <summary>Открытый ключ из сборки, PEM с переводами строк.</summary>
    public static string PublicKeyPem { get; } = ReadEmbeddedKey();

    /// <summary>
    /// Подпись действительна, если она верна для байтов манифеста ровно как
    /// они лежат на сервере.
    /// </summary>
    public static bool Verify(byte[] manifest, string signatureBase64, string? publicKeyPem = null)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem((publicKeyPem ?? PublicKeyPem).AsSpan());
            return key.VerifyData(manifest, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception error) when (error is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private static string ReadEmbeddedKey()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"В сборке нет встроенного ресурса {ResourceName}: открытый ключ " +
                "выпусков подключается к ElmeNex.Core из releases/public-key.pem.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
