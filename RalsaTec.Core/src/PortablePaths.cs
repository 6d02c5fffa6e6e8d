/*
 * Finds the project root by walking up from the executable's directory to the nearest folder that
 * holds the marker file, and places the data folder beneath that root.
 */
namespace RalsaTec.Core;

public static class PortablePaths
{
    public const string RootMarker = "ralsatec.project.json";

    public static string FindRoot(string executableDirectory)
    {
        var start = Path.GetFullPath(executableDirectory);
        for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, RootMarker)))
            {
                return directory.FullName;
            }
        }

        // With no marker in any ancestor, the executable directory itself is used as the root.
        return start;
    }

    public static string DataDirectory(string executableDirectory) => Path.Combine(FindRoot(executableDirectory), "data");
}
