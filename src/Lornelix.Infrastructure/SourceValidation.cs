namespace Lornelix.Infrastructure;

/// <summary>Conservative URL boundary checks that do not fetch the network.</summary>
public static class SourceValidation
{
    /// <summary>Permits absolute HTTP(S) addresses without embedded credentials.</summary>
    public static Uri Http(string address)
    {
        // Rejects other schemes such as file or ftp, and user:password@host forms.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("Use endereço HTTP ou HTTPS válido, sem credenciais no campo servidor.");
        return uri;
    }
    /// <summary>Returns a server root ready for Xtream path construction.</summary>
    public static Uri Server(string address)
    {
        var uri = Http(address);
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0) throw new ArgumentException("O servidor não deve conter consulta ou fragmento.");
        return new Uri($"{uri.AbsoluteUri.TrimEnd('/')}/");
    }
}
