using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElmeNex.Service;

/// <summary>
/// Создание каталога данных службы с заданным ею дескриптором безопасности и проверка
/// его на подмену.
/// </summary>
internal static class DataDirectory
{
    /// <summary>
    /// Дескриптор каталога: защищён от наследования, полный доступ - системе и
    /// администраторам, пользователям - только чтение.
    /// </summary>
    public const string Sddl = "D:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;BU)";

    /// <summary>
    /// Права, наличие которых у правила считается доступом на запись.
    /// </summary>
    private const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Возвращает <c>true</c>, если каталога не было и он создан с дескриптором
    /// <see cref="Sddl"/>; если каталог уже существует, возвращает <c>false</c>.
    /// </summary>
    public static bool EnsureCreated(string path)
    {
        // An existing directory is returned as is, without touching its descriptor. Only
        // FindTampering tells whether it can be used.
        if (Directory.Exists(path))
        {
            return false;
        }

        var security = new DirectorySecurity();
        // The SDDL is parsed before anything is created, so a malformed descriptor throws while
        // the disk is still untouched.
        security.SetSecurityDescriptorSddlForm(Sddl);

        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent))
        {
            // Parents get default inherited permissions. Only the last directory in the path
            // receives Sddl.
            Directory.CreateDirectory(parent);
        }

        // The descriptor is applied at creation, so there is no moment when the directory carries
        // inherited permissions.
        new DirectoryInfo(path).Create(security);
        return true;
    }

    /// <summary>
    /// Проверяет каталог и его подкаталоги. Возвращает описание найденной подмены или
    /// <c>null</c>, если её нет или каталога не существует.
    /// </summary>
    public static string? FindTampering(string path)
    {
        var root = new DirectoryInfo(path);
        if (!root.Exists)
        {
            return null;
        }

        var reason = FindTampering(root);
        if (reason != null)
        {
            return $"каталог данных {reason}";
        }

        // Only direct subdirectories are examined. Deeper levels and files are not.
        foreach (var sub in root.EnumerateDirectories())
        {
            var subReason = FindTampering(sub);
            if (subReason != null)
            {
                return $"подкаталог {sub.Name} {subReason}";
            }
        }

        return null;
    }

    private static string? FindTampering(DirectoryInfo info)
    {
        // A reparse point is reported whatever its ACL says.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return "оказался точкой повторного разбора: содержимое лежит не там, куда служба " +
                "его кладёт";
        }

        return Inspect(info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
    }

    /// <summary>
    /// Проверяет владельца и разрешающие правила доступа. Возвращает описание нарушения
    /// или <c>null</c>.
    /// </summary>
    internal static string? Inspect(FileSystemSecurity security)
    {
        // A descriptor with no readable owner passes this step.
        if (security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner &&
            !IsTrusted(owner))
        {
            return "имеет владельцем не систему и не администраторов, а " + owner.Value;
        }

        // Both explicit and inherited rules are read, as SIDs, so they can be compared with the
        // well-known SIDs.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }

            // The users rule from Sddl passes: 0x1200a9 shares no bits with WriteRights. A SID
            // that cannot be resolved counts as untrusted.
            if ((rule.FileSystemRights & WriteRights) != 0 &&
                !IsTrusted(rule.IdentityReference as SecurityIdentifier))
            {
                return "открыт на запись не только системе и администраторам: " +
                       rule.IdentityReference.Value;
            }
        }

        return null;
    }

    /// <summary>Доверяет системе, администраторам и учётной записи текущего процесса.</summary>
    private static bool IsTrusted(SecurityIdentifier? sid)
    {
        // The service's own account is accepted even when it is not an administrator.
        return IsPrivileged(sid) ||
            sid is not null &&
            sid == WindowsIdentity.GetCurrent().User;
    }

    private static bool IsPrivileged(SecurityIdentifier? sid)
    {
        return sid is not null &&
               (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }
}
