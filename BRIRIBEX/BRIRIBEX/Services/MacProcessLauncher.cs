/*
 * Resolves a product to a launchable macOS application and starts it, and wraps the system open
 * command for paths, web addresses and Finder reveals. OpenApplicationAsync tries the configured
 * bundle, then the configured executable, then ResolveFallbackBundle. That fallback looks next to
 * the running bundle, then in development build output, then in the system and user Applications
 * folders, and accepts only bundles with a file under Contents/MacOS. Bundles, paths and URLs all
 * go through RunOpenCommandAsync, which waits for open to exit and turns a non-zero exit into an
 * exception. A bare executable is started without waiting.
 */
using System.Diagnostics;

namespace BRIRIBEX.Services;

public sealed class MacProcessLauncher
{
	/// <summary>
	/// Current is an expression-bodied property, and so are Polish and English, so each access
	/// builds a fresh record for the UI culture in effect at that moment; Polish is chosen only
	/// when the resolved language is exactly "pl".
	/// </summary>
	private sealed record LauncherMessages(
		string ProductNotConfigured,
		string ApplicationNotFound,
		string EmptyPath,
		string EmptyUrl,
		string RevealFileNotFound,
		string OpenCommandFailed,
		string OpenCommandExitCode)
	{
		public static LauncherMessages Current =>
			ApplicationLanguageService.Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name) == "pl"
				? Polish
				: English;

		private static LauncherMessages Polish => new(
			"Produkt nie jest skonfigurowany.",
			"Nie znaleziono aplikacji",
			"Ścieżka jest pusta.",
			"Adres URL jest pusty.",
			"Nie znaleziono pliku do pokazania w Finderze.",
			"Nie udało się uruchomić systemowego polecenia open.",
			"Polecenie open zakończyło się kodem");

		private static LauncherMessages English => new(
			"The product is not configured.",
			"Application not found",
			"The path is empty.",
			"The URL is empty.",
			"The file to reveal in Finder was not found.",
			"The system open command could not be started.",
			"The open command exited with code");
	}

	/// <summary>
	/// The method is not async, so a null product or an unfindable application throws directly from
	/// the call rather than returning a faulted task. The configured bundle wins over the
	/// executable only if its folder exists, and the fallback search runs only when both configured
	/// paths are missing on disk.
	/// </summary>
	public Task OpenApplicationAsync(BRIRIBEX.Models.ProductInfo product, string? argument = null)
	{
		var messages = LauncherMessages.Current;
		if (product is null)
		{
			throw new InvalidOperationException(messages.ProductNotConfigured);
		}

		if (!string.IsNullOrWhiteSpace(product.AppBundlePath) && Directory.Exists(product.AppBundlePath))
		{
			return OpenApplicationBundleAsync(product.AppBundlePath, argument);
		}

		if (!string.IsNullOrWhiteSpace(product.ExecutablePath) && File.Exists(product.ExecutablePath))
		{
			return StartExecutableAsync(product.ExecutablePath, argument);
		}

		var fallbackBundle = ResolveFallbackBundle(product);
		if (!string.IsNullOrWhiteSpace(fallbackBundle) && Directory.Exists(fallbackBundle))
		{
			return OpenApplicationBundleAsync(fallbackBundle, argument);
		}

		throw new FileNotFoundException($"{messages.ApplicationNotFound}: {product.DisplayName}");
	}

	/// <summary>
	/// Candidates start with the last segment of the configured bundle path:
	/// "/Applications/Foo.app/" is trimmed to "/Applications/Foo.app", and GetFileName gives
	/// "Foo.app". The known names follow, and duplicates are removed case-insensitively while the
	/// first occurrence keeps its place.
	/// </summary>
	private static string? ResolveFallbackBundle(BRIRIBEX.Models.ProductInfo product)
	{
		var configuredBundleName = !string.IsNullOrWhiteSpace(product.AppBundlePath)
			? Path.GetFileName(product.AppBundlePath.TrimEnd(Path.DirectorySeparatorChar))
			: null;
		var candidateNames = new List<string>();
		if (!string.IsNullOrWhiteSpace(configuredBundleName))
		{
			candidateNames.Add(configuredBundleName);
		}

		candidateNames.AddRange(GetKnownBundleNames(product.ProductName));
		candidateNames = candidateNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		// Search order: a copy beside the running bundle, then development output, then installed
		// copies. The first usable bundle ends the search.
		foreach (var candidate in EnumerateSiblingBundles(candidateNames))
		{
			if (IsUsableAppBundle(candidate))
			{
				return candidate;
			}
		}

		foreach (var developerRoot in EnumerateDeveloperRoots())
		{
			foreach (var candidate in EnumerateDevelopmentBundles(developerRoot, product.ProductName, candidateNames))
			{
				if (IsUsableAppBundle(candidate))
				{
					return candidate;
				}
			}
		}

		// For each name the system folder is checked before the user folder, so name order takes
		// priority over folder order.
		var applicationFolders = new[] { "/Applications", MacPaths.UserApplicationsDirectory };
		foreach (var candidateName in candidateNames)
		{
			foreach (var applicationFolder in applicationFolders)
			{
				var candidate = Path.Combine(applicationFolder, candidateName);
				if (IsUsableAppBundle(candidate))
				{
					return candidate;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Only the three recognized products have alternate bundle names; any other normalized name
	/// yields nothing, which leaves the configured bundle name as the only candidate.
	/// </summary>
	private static IEnumerable<string> GetKnownBundleNames(string productName)
	{
		var normalized = NormalizeProductName(productName);
		if (normalized == "ellevan")
		{
			yield return "PS Activator.app";
			yield return "PS License Activator.app";
			yield return "LORVIRA.app";
			yield break;
		}

		if (normalized == "pstechinfo")
		{
			yield return "PS TechInfo.app";
			yield return "PS Tech Info.app";
			yield return "PS_LOGGER_FOR_MAC.app";
			yield break;
		}

		if (normalized == "psdesktop")
		{
			yield return "PS Desktop.app";
			yield return "PS_DESKTOP_FOR_MAC.app";
		}
	}

	/// <summary>
	/// Walks up from the base directory and from the working directory, stopping at the first
	/// ancestor that holds the solution file or has the expected folder name. The set drops the
	/// duplicate when both walks reach the same root, and a walk that reaches the filesystem root
	/// adds nothing.
	/// </summary>
	private static IEnumerable<string> EnumerateDeveloperRoots()
	{
		var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
		{
			var directory = new DirectoryInfo(start);
			while (directory is not null)
			{
				if (File.Exists(Path.Combine(directory.FullName, "RalriNex.Mac.slnx")))
				{
					roots.Add(directory.FullName);
					break;
				}

				if (string.Equals(directory.Name, "PS_DESKTOP_MAC", StringComparison.OrdinalIgnoreCase))
				{
					roots.Add(directory.FullName);
					break;
				}

				directory = directory.Parent;
			}
		}

		foreach (var root in roots)
		{
			yield return root;
		}
	}

	/// <summary>
	/// Yields each candidate name as a sibling in the parent folder of the .app that contains the
	/// running code. It yields nothing when the code is not running from a bundle. Existence is
	/// checked later by IsUsableAppBundle.
	/// </summary>
	private static IEnumerable<string> EnumerateSiblingBundles(IEnumerable<string> candidateNames)
	{
		var containingBundle = FindContainingBundle(AppContext.BaseDirectory);
		var parent = string.IsNullOrWhiteSpace(containingBundle)
			? null
			: Directory.GetParent(containingBundle)?.FullName;
		if (string.IsNullOrWhiteSpace(parent))
		{
			yield break;
		}

		foreach (var candidateName in candidateNames)
		{
			yield return Path.Combine(parent, candidateName);
		}
	}

	/// <summary>
	/// Only products with a known project folder are searched, and their bin tree is scanned
	/// recursively for directories named after each candidate.
	/// </summary>
	private static IEnumerable<string> EnumerateDevelopmentBundles(
		string solutionRoot,
		string productName,
		IReadOnlyCollection<string> candidateNames)
	{
		var projectFolder = NormalizeProductName(productName) switch
		{
			"pstechinfo" => "PS_LOGGER_FOR_MAC",
			"ellevan" => "LORVIRA",
			"psdesktop" => "PS_DESKTOP_FOR_MAC",
			_ => null
		};
		if (projectFolder is null)
		{
			yield break;
		}

		var binRoot = Path.Combine(solutionRoot, projectFolder, "bin");
		if (!Directory.Exists(binRoot))
		{
			yield break;
		}

		var candidates = new List<string>();
		foreach (var candidateName in candidateNames)
		{
			try
			{
				candidates.AddRange(Directory.EnumerateDirectories(
					binRoot,
					candidateName,
					SearchOption.AllDirectories));
			}
			catch
			{
				// A damaged development output tree must not prevent use of
				// another configured path or installed copy.
			}
		}

		// Paths containing an obj segment are dropped, duplicates are removed, and the newest
		// directory by last write time comes first, so the latest build is tried first. The list
		// is built in full before the first yield.
		foreach (var candidate in candidates
			.Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderByDescending(Directory.GetLastWriteTimeUtc))
		{
			yield return candidate;
		}
	}

	/// <summary>
	/// Returns the path itself or its nearest ancestor whose name ends in .app, ignoring case, or
	/// null if there is none. Example: "/Applications/X.app/Contents/MonoBundle" gives
	/// "/Applications/X.app".
	/// </summary>
	private static string? FindContainingBundle(string path)
	{
		var directory = new DirectoryInfo(path);
		while (directory is not null)
		{
			if (directory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
			{
				return directory.FullName;
			}

			directory = directory.Parent;
		}

		return null;
	}

	/// <summary>
	/// An empty bundle shell is rejected because at least one file must exist in Contents/MacOS. A
	/// listing error returns false instead of throwing, so the search can move on to the next
	/// candidate.
	/// </summary>
	private static bool IsUsableAppBundle(string path)
	{
		if (!Directory.Exists(path))
		{
			return false;
		}

		var macOs = Path.Combine(path, "Contents", "MacOS");
		try
		{
			return Directory.Exists(macOs) && Directory.EnumerateFiles(macOs).Any();
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Keeps letters and digits, lowercased invariantly, then folds known aliases onto one key per
	/// product; null becomes empty. Example: "Foo-Bar 2" becomes "foobar2", which matches no alias
	/// and is returned as is.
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
			_ => normalized
		};
	}

	/// <summary>
	/// Each value is a separate ArgumentList entry, so spaces need no quoting. An argument follows
	/// --args so that open passes it to the launched application instead of reading it as a file.
	/// </summary>
	public async Task OpenPathAsync(string path, string? argument = null)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			throw new ArgumentException(LauncherMessages.Current.EmptyPath, nameof(path));
		}

		var startInfo = new ProcessStartInfo("/usr/bin/open")
		{
			UseShellExecute = false,
			RedirectStandardError = true
		};
		startInfo.ArgumentList.Add(path);
		if (!string.IsNullOrWhiteSpace(argument))
		{
			startInfo.ArgumentList.Add("--args");
			startInfo.ArgumentList.Add(argument);
		}

		await RunOpenCommandAsync(startInfo);
	}

	/// <summary>
	/// Same command shape as OpenPathAsync without the empty check, because every caller has
	/// already confirmed the bundle folder exists.
	/// </summary>
	private static async Task OpenApplicationBundleAsync(string bundlePath, string? argument)
	{
		var startInfo = new ProcessStartInfo("/usr/bin/open")
		{
			UseShellExecute = false,
			RedirectStandardError = true
		};
		startInfo.ArgumentList.Add(bundlePath);
		if (!string.IsNullOrWhiteSpace(argument))
		{
			startInfo.ArgumentList.Add("--args");
			startInfo.ArgumentList.Add(argument);
		}

		await RunOpenCommandAsync(startInfo);
	}

	/// <summary>
	/// open hands a URL to its default handler the same way as a path, so this adds only its own
	/// empty check and message.
	/// </summary>
	public Task OpenUrlAsync(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			throw new ArgumentException(LauncherMessages.Current.EmptyUrl, nameof(url));
		}

		return OpenPathAsync(url);
	}

	/// <summary>
	/// Existence is checked first, so a missing target raises FileNotFoundException with the path
	/// instead of an open exit-code error. -R selects the item in Finder rather than opening it.
	/// </summary>
	public async Task RevealInFinderAsync(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			throw new ArgumentException(LauncherMessages.Current.EmptyPath, nameof(path));
		}

		if (!File.Exists(path) && !Directory.Exists(path))
		{
			throw new FileNotFoundException(LauncherMessages.Current.RevealFileNotFound, path);
		}

		var startInfo = new ProcessStartInfo("/usr/bin/open")
		{
			UseShellExecute = false,
			RedirectStandardError = true,
			ArgumentList = { "-R", path }
		};

		await RunOpenCommandAsync(startInfo);
	}

	/// <summary>
	/// Starts the binary directly without --args, since open is not involved. Neither its exit nor
	/// its result is awaited, so the returned task is already complete.
	/// </summary>
	private static Task StartExecutableAsync(string executablePath, string? argument)
	{
		var startInfo = new ProcessStartInfo(executablePath)
		{
			UseShellExecute = false
		};
		if (!string.IsNullOrWhiteSpace(argument))
		{
			startInfo.ArgumentList.Add(argument);
		}

		// Disposing releases only the handle; the started program keeps running.
		Process.Start(startInfo)?.Dispose();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Reading standard error starts before the wait, so a full pipe cannot stall open. On a
	/// non-zero exit the trimmed error text becomes the message; if that text is empty, exit code 1
	/// gives the localized prefix followed by ": 1.".
	/// </summary>
	private static async Task RunOpenCommandAsync(ProcessStartInfo startInfo)
	{
		using var process = Process.Start(startInfo)
			?? throw new InvalidOperationException(LauncherMessages.Current.OpenCommandFailed);

		var errorOutput = process.StandardError.ReadToEndAsync();
		await process.WaitForExitAsync();

		if (process.ExitCode != 0)
		{
			var message = (await errorOutput).Trim();
			throw new InvalidOperationException(
				string.IsNullOrWhiteSpace(message)
					? $"{LauncherMessages.Current.OpenCommandExitCode}: {process.ExitCode}."
					: message);
		}
	}
}
