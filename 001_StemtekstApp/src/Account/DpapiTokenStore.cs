using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Stemtekst.Core.Account;

namespace Stemtekst.App.Account;

/// <summary>
/// The account's tokens in <c>tokens.dat</c>, encrypted with DPAPI so only this Windows user can
/// read them. A missing or unreadable file means signed out.
/// </summary>
internal sealed class DpapiTokenStore : ITokenStore
{
    private readonly string path;

    public DpapiTokenStore(string root)
    {
        this.path = Path.Combine(root, "tokens.dat");
    }

    public AccountTokens? Load()
    {
        try
        {
            byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(this.path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AccountTokens>(json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(AccountTokens tokens) =>
        File.WriteAllBytes(this.path,
            ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), null, DataProtectionScope.CurrentUser));

    public void Clear() => File.Delete(this.path);
}
