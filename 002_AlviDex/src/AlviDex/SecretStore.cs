using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace AlviDex;

/// <summary>
/// Encrypted-at-rest holder for the two secret-bearing documents: the hosted sign-in and the
/// on-prem license.
///
/// Backend: DPAPI CurrentUser — bound to the interactive Windows user, no master-key management.
/// Each document lands at workspace-key.bin / on-prem-license.bin, locked to the current user by ACL
/// as defense in depth.
///
/// Setting SOLRODOR_WIN_NO_DPAPI to anything other than empty or "0" switches to a plain JSON file
/// (workspace-key.json / on-prem-license.json), e.g. to force the cross-platform path in tests.
/// </summary>
public sealed class SecretStore
{
    public enum Item { Auth, License }

    private readonly string _folder;
    private readonly bool _useDpapi;
    private readonly object _gate = new();

    // DPAPI entropy, so a decrypt from a different app — even one running as this user — can't read
    // these without also knowing the salt. Not a secret in itself (it ships in this source); it just
    // separates this app's ciphertext from everything else DPAPI protects.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ai.fendarex.win");

    public SecretStore(string folder, IDictionary<string, string>? environment = null)
    {
        _folder = folder;
        var env = environment ?? Env.All();
        // A missing, empty or "0" value keeps DPAPI. Any other value selects the plain file.
        if (!env.TryGetValue("SOLRODOR_WIN_NO_DPAPI", out var forced) || string.IsNullOrEmpty(forced)) _useDpapi = true;
        else _useDpapi = forced == "0";
    }

    public string Backend => _useDpapi ? "dpapi" : "file";

    /// <summary>
    /// Every item other than Auth maps to the license name, so a new Item value needs its own case
    /// or it shares the license file.
    /// </summary>
    private static string FileName(Item item) => item switch
    {
        Item.Auth => "workspace-key",
        _ => "on-prem-license",
    };

    /// <summary>
    /// The extension follows the backend, so a document written under the other backend reads as
    /// missing rather than being misparsed.
    /// </summary>
    private string PathFor(Item item) =>
        Path.Combine(_folder, FileName(item) + (_useDpapi ? ".bin" : ".json"));

    public AuthState?  ReadAuth()                 => Read(Item.Auth, Json.Context.AuthState);
    public License? ReadLicense()                 => Read(Item.License, Json.Context.License);
    public void  WriteAuth(AuthState a)      => Write(Item.Auth, JsonSerializer.SerializeToUtf8Bytes(a, Json.Context.AuthState));
    public void  WriteLicense(License l) => Write(Item.License, JsonSerializer.SerializeToUtf8Bytes(l, Json.Context.License));

    // A corrupt document is returned as null rather than thrown: the user can sign in again (or
    // reload the license) and overwrite it cleanly.
    private T? Read<T>(Item item, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> info) where T : class
    {
        byte[]? raw;
        lock (_gate) raw = RawRead(item);
        if (raw is null) return null;
        try { return JsonSerializer.Deserialize(raw, info); }
        catch (JsonException) { return null; }
    }

    // Atomic write — temp + replace, so a crash mid-write can't leave a truncated document where a
    // valid one was. The temp file is inside the folder, so the rename never crosses a volume.
    private void Write(Item item, byte[] plain)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_folder);
            // Protect and Unprotect must use the same Entropy. Changing it makes every existing
            // blob undecryptable, and those documents read back as null.
            var blob = _useDpapi ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser) : plain;
            var dest = PathFor(item);
            var tmp = dest + ".tmp";
            File.WriteAllBytes(tmp, blob);
            File.Move(tmp, dest, overwrite: true);
            // The ACL is applied after the move because the rename carries the temp file's ACL
            // onto the destination.
            Lock(dest);
        }
    }

    public void Delete(Item item)
    {
        lock (_gate)
        {
            // Both extensions are removed whatever the current backend is, so a leftover from the
            // other backend doesn't survive a delete.
            foreach (var ext in new[] { ".bin", ".json" })
            {
                var p = Path.Combine(_folder, FileName(item) + ext);
                if (File.Exists(p)) File.Delete(p);
            }
        }
    }

    // Returns null when there is nothing readable (missing, or a blob DPAPI won't decrypt — which is
    // what a moved profile looks like; the user signs in again rather than us guessing).
    private byte[]? RawRead(Item item)
    {
        var p = PathFor(item);
        if (!File.Exists(p)) return null;
        try
        {
            var blob = File.ReadAllBytes(p);
            // A blob from another user or profile fails here with CryptographicException and is
            // reported as nothing readable.
            return _useDpapi ? ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser) : blob;
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException) { return null; }
    }

    // Owner-only ACL on the file: inheritance off, the current user granted full control, everything
    // else removed. NTFS already gives a per-user folder a restrictive default ACL; this makes the
    // guarantee explicit and holds even when the file lands somewhere with a looser inherited ACL.
    // No-op off Windows.
    private static void Lock(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var acl = info.GetAccessControl();
            // Turning protection on without preserving inheritance drops the inherited rules. The
            // loop below then clears the explicit ones.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            var me = WindowsIdentity.GetCurrent().User;
            // With no SID, the method returns before SetAccessControl, so the file keeps its
            // original ACL rather than ending up with no rules at all.
            if (me is null) return;
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                acl.RemoveAccessRule(rule);
            acl.AddAccessRule(new FileSystemAccessRule(me, FileSystemRights.FullControl, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { /* best effort */ }
    }
}
