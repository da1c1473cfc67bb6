using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Options;
using selneNo.Domain.Settings;

namespace selneNo.Infra.Helpers;

[ExcludeFromCodeCoverage]
public class ProxyHelper
{
    #region Private fields

    private readonly IOptionsMonitor<ProxySettings> _proxySettings;

    #endregion

    #region Ctor

    public ProxyHelper(IOptionsMonitor<ProxySettings> proxySettings)
    {
        _proxySettings = proxySettings;
    }

    #endregion

    #region Public

    /// <summary>
    /// The proxy that the application's outbound connections go through, or null when
    /// ProxySettings.Address is empty.
    /// </summary>
    public WebProxy? GetApplicationProxy()
    {
        var address = _proxySettings.CurrentValue.Address;
        return string.IsNullOrWhiteSpace(address) ? null : new WebProxy(address);
    }

    #endregion
}
