using System.Security.AccessControl;
using System.Security.Principal;

namespace PrideLia.Sync.Client.Authentication;

/// <summary>
/// Configuration for MSAL token cache storage.
/// Ensures the cache directory exists before tokens are written.
/// </summary>
public static class TokenCacheConfiguration
{
    /// <summary>
    /// Interactive runs and the LocalSystem service both resolve CommonApplicationData to the same
    /// folder, so they share this one file.
    /// </summary>
    public static readonly string CacheFileName = "msal_token_cache.bin";

    /// <summary>
    /// Cache directory in ProgramData - accessible by both interactive users
    /// and the LocalSystem service account.
    /// </summary>
    public static readonly string CacheDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PrideLia", "DataSyncClient");

    public static string CacheFilePath => Path.Combine(CacheDirectory, CacheFileName);

    /// <summary>
    /// Static for the process lifetime. It is set after the first attempt whether or not it
    /// succeeded, so later calls return at once and never retry.
    /// </summary>
    private static bool _permissionsVerified = false;

    /// <summary>
    /// Ensure the cache directory exists and grant permissions to both the current
    /// user and the LocalSystem service account.
    /// </summary>
    public static void EnsureCacheDirectoryWithPermissions()
    {
        if (_permissionsVerified) return;

        try
        {
            // Create directory if it doesn't exist
            if (!Directory.Exists(CacheDirectory))
            {
                Directory.CreateDirectory(CacheDirectory);
            }

            var dirInfo = new DirectoryInfo(CacheDirectory);
            // Rules are added to the directory's existing ACL rather than replacing it.
            // ContainerInherit and ObjectInherit make them apply to files and subfolders created
            // inside.
            var security = dirInfo.GetAccessControl();
            var currentUser = WindowsIdentity.GetCurrent().User!;

            // Grant LocalSystem full control to the cache directory
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Also grant the current user read/write access
            security.AddAccessRule(new FileSystemAccessRule(
                currentUser,
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Administrators too
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // The ACL is written once, after all three rules are added. If this throws, for
            // example without rights to change the ACL, the catch still marks the check as done.
            dirInfo.SetAccessControl(security);

            // Also set permissions on the cache file if it exists
            if (File.Exists(CacheFilePath))
            {
                // A cache file left by an earlier run gets explicit rules too. Only LocalSystem
                // and the current user are added here, not Administrators.
                var fileInfo = new FileInfo(CacheFilePath);
                var fileSecurity = fileInfo.GetAccessControl();

                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.Modify,
                    AccessControlType.Allow));

                fileInfo.SetAccessControl(fileSecurity);
            }

            _permissionsVerified = true;
        }
        catch
        {
            // If we can't set permissions (not running as admin), at least ensure
            // the directory exists.
            _permissionsVerified = true;
        }
    }
}
