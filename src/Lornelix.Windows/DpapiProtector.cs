using System.Security.Cryptography;
using System.Text;
using Lornelix.Core;

namespace Lornelix.Windows;

/// <summary>Protege senhas de acesso com a DPAPI do Windows, para o usuário atual.</summary>
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Only the same Windows user can unprotect the result. No extra entropy is mixed in.
    /// </summary>
    public byte[] Protect(string plain) => ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
    /// <summary>
    /// Throws CryptographicException when the data is corrupt or was protected under another user.
    /// </summary>
    public string Unprotect(byte[] data) => Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
}
