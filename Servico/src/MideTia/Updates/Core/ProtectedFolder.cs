using System.Security.AccessControl;
using System.Security.Principal;

namespace MideTia.Updates.Core;

/// <summary>The folder ACLs the service relies on: no one but SYSTEM and administrators may plant files in them.</summary>
internal static class ProtectedFolder
{
    /// <summary>Creates the service's folder, usable only by SYSTEM and administrators.</summary>
    public static void Prepare(string folder)
    {
        Directory.CreateDirectory(folder);
        Protect(folder, null);
    }

    /// <summary>Leaves other users only reading and running what is in the app's folder.</summary>
    public static void LockAppFolder(string folder) => Protect(folder, FileSystemRights.ReadAndExecute);

    private static void Protect(string folder, FileSystemRights? users)
    {
        var security = new DirectorySecurity();
        // Inherited rules from the parent would let them back in.
        security.SetAccessRuleProtection(true, false);
        Allow(security, WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        Allow(security, WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        if (users is { } rights) Allow(security, WellKnownSidType.BuiltinUsersSid, rights);
        new DirectoryInfo(folder).SetAccessControl(security);
    }

    private static void Allow(DirectorySecurity security, WellKnownSidType who, FileSystemRights rights)
        => security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(who, null), rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
}
