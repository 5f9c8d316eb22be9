namespace Stemtekst.Core.Transcribe;

/// <summary>
/// The server's addresses. <c>STEMTEKST_SERVER</c> points the app at another server than the
/// default one on this machine.
/// </summary>
public static class ServiceEndpoints
{
    public static Uri Server => new(Environment.GetEnvironmentVariable("STEMTEKST_SERVER") is { Length: > 0 } server
        ? server
        : "http://localhost:5080");

    /// <summary>The dictation socket: ws(s)://…/v1/dictate?mode=dictate|translate.</summary>
    public static Uri Dictation(bool translate)
    {
        var builder = new UriBuilder(Server);
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeWss : Uri.UriSchemeWs;
        builder.Path = builder.Path.TrimEnd('/') + "/v1/dictate";
        builder.Query = translate ? "mode=translate" : "mode=dictate";
        return builder.Uri;
    }

    public static string UpdateFeed => Server.ToString().TrimEnd('/') + "/updates";
}
