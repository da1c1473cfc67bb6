using System.Diagnostics.CodeAnalysis;

namespace selneNo.Domain.Settings;

[ExcludeFromCodeCoverage]
public class ProxySettings : IOptionsPosition
{
    public const string Position = "Proxy";

    #region Public Properties

    /// <summary>
    /// The local port the gateway listens on.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// The proxy that outbound connections go through; empty for none.
    /// </summary>
    public string Address { get; set; } = string.Empty;

    #endregion
}
