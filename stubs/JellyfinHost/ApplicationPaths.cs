// Stand-in for the Jellyfin server's application paths: every path lies under one data folder.
using MediaBrowser.Common.Configuration;

namespace JellyfinHost;

public class ApplicationPaths(string root) : IApplicationPaths
{
    public string ProgramDataPath => root;

    public string DataPath => Path.Combine(root, "data");

    public string PluginsPath => Path.Combine(root, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    /// <summary>
    /// The web client folder lies under the data folder here, while Jellyfin takes it from its own
    /// web directory setting.
    /// </summary>
    public string WebPath => Path.Combine(root, "web");

    /// <summary>
    /// Unlike Jellyfin, which gives a real path for each of these and runs the checks below, these
    /// members throw NotImplementedException.
    /// </summary>
    public string ProgramSystemPath => throw new NotImplementedException();

    public string ImageCachePath => throw new NotImplementedException();

    public string LogDirectoryPath => throw new NotImplementedException();

    public string ConfigurationDirectoryPath => throw new NotImplementedException();

    public string SystemConfigurationFilePath => throw new NotImplementedException();

    public string CachePath => throw new NotImplementedException();

    public string TempDirectory => throw new NotImplementedException();

    public string VirtualDataPath => throw new NotImplementedException();

    public string TrickplayPath => throw new NotImplementedException();

    public string BackupPath => throw new NotImplementedException();

    public void MakeSanityCheckOrThrow() => throw new NotImplementedException();

    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => throw new NotImplementedException();
}
