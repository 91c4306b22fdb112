/*
 * Builds the product list from the stored installation record and looks products up by a loosely
 * matched name. GetInstalledProducts reloads the store on every call and flattens solutions, their
 * components and shared entries into ProductInfo values. Both lookups prefer a configured entry
 * that exists on disk and otherwise take a copy found in fixed install folders. Only FindProduct
 * may return a configured entry that is missing, or a placeholder for a recognized product.
 */
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

public sealed class ProductCatalogService
{
	private readonly InstallationStore installationStore;

	public ProductCatalogService() : this(new InstallationStore())
	{
	}

	public ProductCatalogService(InstallationStore installationStore)
	{
		this.installationStore = installationStore;
	}

	public IReadOnlyList<ProductInfo> GetInstalledProducts()
	{
		var configuration = installationStore.Load();
		var products = new List<ProductInfo>();

		foreach (var solution in configuration.Solutions)
		{
			// A solution entry has an empty bundle path and an empty directory, so it carries no
			// launch location of its own.
			products.Add(new ProductInfo
			{
				ProductName = solution.Name,
				DisplayName = solution.Name,
				SolutionName = solution.Name,
				Version = solution.Version,
				AppBundlePath = string.Empty,
				Directory = string.Empty
			});

			foreach (var component in solution.Components)
			{
				products.Add(new ProductInfo
				{
					ProductName = component.Name,
					DisplayName = component.Name,
					SolutionName = solution.Name,
					Version = component.Version,
					AppBundlePath = component.Path,
					Directory = SafeGetDirectory(component.Path),
					LicenseType = component.LicenseType
				});
			}
		}

		// Shared entries use their own name as the solution name and carry no license type.
		foreach (var shared in configuration.Shared)
		{
			products.Add(new ProductInfo
			{
				ProductName = shared.Name,
				DisplayName = shared.Name,
				SolutionName = shared.Name,
				Version = shared.Version,
				AppBundlePath = shared.Path,
				Directory = SafeGetDirectory(shared.Path)
			});
		}

		return products;
	}

	/// <summary>
	/// Preference order: a configured entry present on disk, then a discovered copy, then the
	/// configured entry even if missing, then a path-less placeholder. Null results only for an
	/// unknown name with no configured entry. Discovery runs even when the configured entry is
	/// available.
	/// </summary>
	public ProductInfo? FindProduct(string productName)
	{
		var configured = GetInstalledProducts()
			.FirstOrDefault(p => ProductNamesMatch(p.ProductName, productName));
		var discovered = DiscoverKnownProduct(productName);
		return IsAvailable(configured) ? configured : discovered ?? configured
			?? CreateKnownSharedProduct(productName);
	}

	/// <summary>
	/// Returns null instead of an unavailable configured entry or a placeholder.
	/// </summary>
	public ProductInfo? FindInstalledProduct(string productName)
	{
		var configured = GetInstalledProducts()
			.FirstOrDefault(p => ProductNamesMatch(p.ProductName, productName));
		var discovered = DiscoverKnownProduct(productName);
		return IsAvailable(configured) ? configured : discovered;
	}

	/// <summary>
	/// Blank input gives empty, and a null result from GetDirectoryName, as for a root path, also
	/// becomes empty.
	/// </summary>
	private static string SafeGetDirectory(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return string.Empty;
		}

		return Path.GetDirectoryName(path) ?? string.Empty;
	}

	/// <summary>
	/// Exact case-insensitive equality is tried first, then normalized keys, so "Foo Bar" and
	/// "foo-bar" both reduce to "foobar" and match.
	/// </summary>
	private static bool ProductNamesMatch(string left, string right)
	{
		if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		return NormalizeProductName(left) == NormalizeProductName(right);
	}

	/// <summary>
	/// The containing directory counts only for an entry without a bundle path, so a configured
	/// bundle that was deleted is not available even though its folder exists.
	/// </summary>
	private static bool IsAvailable(ProductInfo? product)
	{
		if (product is null)
		{
			return false;
		}

		if (!string.IsNullOrWhiteSpace(product.AppBundlePath)
			&& Directory.Exists(product.AppBundlePath))
		{
			return true;
		}

		if (!string.IsNullOrWhiteSpace(product.ExecutablePath)
			&& File.Exists(product.ExecutablePath))
		{
			return true;
		}

		return string.IsNullOrWhiteSpace(product.AppBundlePath)
			&& !string.IsNullOrWhiteSpace(product.Directory)
			&& Directory.Exists(product.Directory);
	}

	/// <summary>
	/// Only one normalized name has fixed install locations. The first existing folder in the
	/// listed order wins, and any other name yields null.
	/// </summary>
	private static ProductInfo? DiscoverKnownProduct(string productName)
	{
		var normalized = NormalizeProductName(productName);
		var bundle = (normalized switch
		{
			"ibmspssstatistics" => new []
			{
				"/Applications/RalriNex/PS IMAGO PRO/11/IBM SPSS Statistics/IBM SPSS Statistics.app",
				"/Applications/IBM SPSS Statistics/IBM SPSS Statistics.app",
				"/Applications/IBM SPSS Statistics/Statistics.app",
				"/Applications/IBM SPSS Statistics.app",
				"/Applications/SPSS Statistics.app"
			},
			_ => Array.Empty<string>()
		}).FirstOrDefault(Directory.Exists);

		return bundle is null
			? null
			: new ProductInfo
			{
				ProductName = normalized == "ibmspssstatistics" ? "IBM SPSS Statistics" : productName,
				DisplayName = normalized == "ibmspssstatistics" ? "IBM SPSS Statistics" : productName,
				SolutionName = "PS Imago Pro",
				AppBundlePath = bundle,
				Directory = SafeGetDirectory(bundle)
			};
	}

	/// <summary>
	/// Gives a placeholder with names and no paths for the three recognized products, so the
	/// launcher's fallback search can locate the bundle by name alone.
	/// </summary>
	private static ProductInfo? CreateKnownSharedProduct(string productName)
	{
		var normalized = NormalizeProductName(productName);
		var name = normalized switch
		{
			"pstechinfo" => "PS Techinfo",
			"ellevan" => "PS Activator",
			"psdesktop" => "PS Desktop",
			_ => null
		};
		return name is null
			? null
			: new ProductInfo
			{
				ProductName = name,
				DisplayName = name,
				SolutionName = name
			};
	}

	/// <summary>
	/// Identical to MacProcessLauncher's copy apart from one extra alias group.
	/// </summary>
	private static string NormalizeProductName(string name)
	{
		var normalized = new string((name ?? string.Empty)
			.Where(char.IsLetterOrDigit)
			.Select(char.ToLowerInvariant)
			.ToArray());
		return normalized switch
		{
			"pstechinfo" or "pslogger" or "psloggerformac" => "pstechinfo",
			"psaktywator" or "ellevan" or "pslicenseactivator" => "ellevan",
			"psdesktop" or "psdesktopformac" => "psdesktop",
			"spssstatistics" or "ibmspssstatistics" => "ibmspssstatistics",
			_ => normalized
		};
	}
}
