namespace SetupInstallCommon;

/// <summary>
/// The connection strategies that HttpClientFactory probes.
/// </summary>
public enum ProxyClientKind
{
    WinHttpDefaultCredentialHttpProxy,
    Direct,
    DefaultProxy,
    HttpProxy,
    WinHttpDefaultCredentialInetProxy,
}
