/*
 * Proxy through which the activation tool and the connection test reach the licence server.
 */
namespace LORVIRA.Models;

public sealed class ProxySettings
{
    public string Address { get; set; } = string.Empty;

    public int Port { get; set; }

    public bool UseCredentials { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// A proxy is used only with an address and a port above 0.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Address) && Port > 0;
}
