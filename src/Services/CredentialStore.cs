using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrabeRio.Services;

/// <summary>
/// What a browser sign-in leaves for one tool: the API token, the control plane it belongs to,
/// and the tenant and user it was issued to (empty when unknown).
/// </summary>
public sealed record ToolCredential(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("api_url")] string ApiUrl,
    [property: JsonPropertyName("tenant_slug")] string TenantSlug,
    [property: JsonPropertyName("user_email")] string UserEmail);

/// <summary>
/// Per-user secrets in the Windows Credential Manager: one generic credential per tool, target
/// "Alrolio/{tool}", whose blob is the <see cref="ToolCredential"/> as UTF-8 JSON. Keeping the
/// token here rather than in ~/.alrolio/config keeps it out of a plain-text file any process can
/// read.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CredentialStore
{
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    // The documented ceiling for a generic credential's blob (5 * 512 bytes).
    private const int CRED_MAX_CREDENTIAL_BLOB_SIZE = 5 * 512;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    private static string Target(string tool) => "Alrolio/" + tool;

    /// <summary>The stored credential for <paramref name="tool"/>, or null when there is none or
    /// its blob does not parse.</summary>
    public static ToolCredential? Load(string tool)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            if (!CredRead(Target(tool), CRED_TYPE_GENERIC, 0, out ptr) || ptr == IntPtr.Zero)
                return null;
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize <= 0)
                return null;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            var parsed = JsonSerializer.Deserialize<ToolCredential>(bytes);
            // A blob written by something else may lack fields; nulls become empty strings so
            // callers can test with string.IsNullOrEmpty alone.
            if (parsed == null) return null;
            return new ToolCredential(
                parsed.Token ?? "", parsed.ApiUrl ?? "", parsed.TenantSlug ?? "", parsed.UserEmail ?? "");
        }
        catch { return null; }
        finally
        {
            if (ptr != IntPtr.Zero) CredFree(ptr);
        }
    }

    /// <summary>Stores (or replaces) the credential for <paramref name="tool"/>. False when the
    /// Credential Manager refused it or the blob is too large.</summary>
    public static bool Save(string tool, ToolCredential credential)
    {
        IntPtr target = IntPtr.Zero, user = IntPtr.Zero, blob = IntPtr.Zero;
        int blobLength = 0;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(credential);
            if (bytes.Length > CRED_MAX_CREDENTIAL_BLOB_SIZE) return false;
            blobLength = bytes.Length;
            target = Marshal.StringToCoTaskMemUni(Target(tool));
            // The user name is only what Credential Manager displays; the email when known.
            user = Marshal.StringToCoTaskMemUni(string.IsNullOrEmpty(credential.UserEmail) ? tool : credential.UserEmail);
            blob = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                // LOCAL_MACHINE persists across logons on this machine only; it does not roam
                // with the profile to other machines.
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = user,
            };
            return CredWrite(ref cred, 0);
        }
        catch { return false; }
        finally
        {
            if (blob != IntPtr.Zero)
            {
                // The token is wiped before the buffer goes back to the allocator.
                try { Marshal.Copy(new byte[blobLength], 0, blob, blobLength); } catch { }
                Marshal.FreeCoTaskMem(blob);
            }
            if (target != IntPtr.Zero) Marshal.FreeCoTaskMem(target);
            if (user != IntPtr.Zero) Marshal.FreeCoTaskMem(user);
        }
    }

    /// <summary>Removes the credential for <paramref name="tool"/>; nothing happens when there is
    /// none.</summary>
    public static void Delete(string tool)
    {
        try { CredDelete(Target(tool), CRED_TYPE_GENERIC, 0); } catch { }
    }

    /// <summary>
    /// Moves a sign-in left in plain text by older versions — a non-empty api_key in
    /// <c>[connect]</c> of ~/.alrolio/config — into the store, then blanks that key the way
    /// sign-out does. A credential already in the store wins and nothing is touched.
    /// </summary>
    public static void MigrateFromLegacyConfig()
    {
        try
        {
            var connect = ConfigWriter.ReadAll().Find(p => p.Name == "connect");
            if (connect == null || string.IsNullOrEmpty(connect.ApiKey)) return;
            var stored = Load("connect");
            if (stored != null && !string.IsNullOrEmpty(stored.Token)) return;
            // The config key is blanked only after the store accepted it, so a failed save never
            // loses the user's sign-in.
            if (!Save("connect", new ToolCredential(connect.ApiKey, connect.ApiUrl, "", "")))
                return;
            ConfigWriter.Merge("connect", "", connect.ApiUrl, "");
        }
        catch { }
    }
}
