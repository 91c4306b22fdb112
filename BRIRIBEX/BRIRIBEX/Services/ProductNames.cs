/*
 * Holds related products' display names as fixed strings that every tool reads and compares.
 */
namespace BRIRIBEX.Services;

public static class ProductNames
{
    /// <summary>
    /// Const values compile into calling assemblies, so changed names need those callers rebuilt.
    /// </summary>
    public const string PsImagoPro = "PS Imago Pro";
    public const string SpssStatistics = "IBM SPSS Statistics";
    public const string PsDesktop = "PS Desktop";
    public const string PsAktywator = "PS Activator";
    public const string PsTechinfo = "PS Techinfo";
}
