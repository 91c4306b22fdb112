/*
 * Stand-in for the Mac app bundle's file system of MAUI Essentials: packaged files are read from
 * beside the app's assembly, the caches and application support folders are the user's own under
 * ~/Library.
 */
using Microsoft.Maui.Storage;

namespace ObjCRuntime;

internal sealed class HostFileSystem(string packageRoot) : IFileSystem
{
    private static string Library => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");

    public string CacheDirectory => Path.Combine(Library, "Caches");

    public string AppDataDirectory => Path.Combine(Library, "Application Support");

    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        var path = PackagePath(filename);
        return File.Exists(path)
            ? Task.FromResult<Stream>(File.OpenRead(path))
            : Task.FromException<Stream>(new FileNotFoundException("The app package has no file " + filename, filename));
    }

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

    private string PackagePath(string filename) => Path.Combine(packageRoot, filename.Replace('\\', '/'));
}
