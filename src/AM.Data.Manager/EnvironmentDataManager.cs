/*
 * Holds in memory the environment headers found on the central share and the list of DTAP chains,
 * and writes each change back to XML files under that share. The constructor scans the share's
 * subfolders and reads the chains file. Environment changes write the header file first and then
 * update the Environments list. Chain changes update the list first and then rewrite the whole
 * chains file. Servers and settings are not cached: each call reads or writes its own file in the
 * config folder.
 */
using BraviDor.Data;
using BraviDor.Data.Configuration;
using BraviDor.Data.Domain.Models.Environment;
using BraviDor.Data.Utilities;

namespace AM.Data.Manager.Environments;

/// <summary>Keeps the DTAP level on the central share: environment headers, DTAP chains, servers and settings.</summary>
public class EnvironmentDataManager
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the constructor can already use
    /// the path to scan the share.
    /// </summary>
    private readonly string _centralPath = Registry.GetCentralPath();

    public EnvironmentDataManager()
    {
        // A folder counts only when its name parses as a GUID and it holds config/environment.xml.
        // Other folders are skipped. A missing central path gives an empty list rather than an
        // error.
        Environments = Directory.Exists(_centralPath)
            ? Directory.GetDirectories(_centralPath)
                .Where(d => Guid.TryParse(Path.GetFileName(d), out _) && File.Exists(GetHeaderPath(d)))
                .Select(d => FileUtilities.ReadXml<BraviDor.Data.Entities.Environment>(GetHeaderPath(d)))
                .ToList()
            : new List<BraviDor.Data.Entities.Environment>();
        // When dtapchains.xml does not exist, the chains start as an empty list and no file is
        // written until the first save.
        DtapChains = ReadOrDefault(DtapChainsPath, new List<DtapChain>());
    }

    public List<BraviDor.Data.Entities.Environment> Environments { get; }

    public List<DtapChain> DtapChains { get; }

    private string ConfigPath => Path.Combine(_centralPath, "config");

    private string DtapChainsPath => Path.Combine(ConfigPath, "dtapchains.xml");

    private string ServersPath => Path.Combine(ConfigPath, "servers.xml");

    private string LogFileMaintenancePath => Path.Combine(ConfigPath, "logfilemaintenance.xml");

    private string DataHouseKeepingPath => Path.Combine(ConfigPath, "datahousekeeping.xml");

    #region Environments

    /// <summary>Adds a new environment: its header and its folders.</summary>
    public void AddEnvironment(BraviDor.Data.Entities.Environment environment)
    {
        WriteHeader(environment);
        // The environment joins the list only after the header write and the folder check have
        // returned, so an exception leaves the list unchanged.
        new DataManager(environment.Id, string.Empty).CheckFilesStructure();
        Environments.Add(environment);
    }

    /// <summary>Adds an environment as a copy of the files of another one, with its own header.</summary>
    public void CopyEnvironmentFiles(Guid originalId, BraviDor.Data.Entities.Environment environment)
    {
        // The copy also brings over the original's config/environment.xml. The header is written
        // afterwards so that this environment's own header replaces the copied one.
        CopyDirectoryDeep(GetEnvironmentPath(originalId), GetEnvironmentPath(environment.Id));
        WriteHeader(environment);
        Environments.Add(environment);
    }

    /// <summary>
    /// First throws InvalidOperationException for an unknown id. It saves whatever the caller has
    /// already changed on that in-memory object.
    /// </summary>
    public void EditEnvironment(Guid environmentId) => WriteHeader(Environments.First(e => e.Id == environmentId));

    public void DeleteEnvironment(Guid environmentId)
    {
        // The folder is deleted before the list entry is removed. Copies of the environment held
        // in DTAP chains are left as they are.
        FileUtilities.DeleteDirectory(GetEnvironmentPath(environmentId));
        Environments.RemoveAll(e => e.Id == environmentId);
    }

    /// <summary>Reads the header of the environment again and updates the copy that its DTAP chain holds.</summary>
    public void RefreshEnvironment(Guid environmentId, Guid dtapChainId)
    {
        // The header is read from disk. Replace only swaps entries that already exist, so an id
        // missing from a list is not added. The chains file is rewritten only when the chain is
        // found.
        var environment = FileUtilities.ReadXml<BraviDor.Data.Entities.Environment>(GetHeaderPath(GetEnvironmentPath(environmentId)));
        Replace(Environments, environment);

        var dtapChain = DtapChains.FirstOrDefault(d => d.Id == dtapChainId);
        if (dtapChain != null)
        {
            Replace(dtapChain.Environments, environment);
            SaveDtapChains();
        }
    }

    private static void Replace(List<BraviDor.Data.Entities.Environment> environments, BraviDor.Data.Entities.Environment environment)
    {
        // Swapping by index keeps the entry's position in the list. When nothing matches, the list
        // stays unchanged.
        var index = environments.FindIndex(e => e.Id == environment.Id);
        if (index >= 0)
        {
            environments[index] = environment;
        }
    }

    private string GetEnvironmentPath(Guid environmentId) => Path.Combine(_centralPath, environmentId.ToString());

    private static string GetHeaderPath(string environmentPath) => Path.Combine(environmentPath, "config", "environment.xml");

    private void WriteHeader(BraviDor.Data.Entities.Environment environment) =>
        FileUtilities.WriteXml(GetHeaderPath(GetEnvironmentPath(environment.Id)), environment);

    /// <summary>Copies a folder with all its files and sub folders.</summary>
    public static void CopyDirectoryDeep(string sourcePath, string targetPath)
    {
        // Existing target folders are reused and files with the same name are overwritten. Target
        // files that are absent from the source are kept. For example, copying A with x and B/y
        // gives target/x and target/B/y.
        Directory.CreateDirectory(targetPath);
        foreach (var file in Directory.GetFiles(sourcePath))
        {
            File.Copy(file, Path.Combine(targetPath, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.GetDirectories(sourcePath))
        {
            CopyDirectoryDeep(directory, Path.Combine(targetPath, Path.GetFileName(directory)));
        }
    }

    #endregion

    #region DTAP chains

    public void AddDtapChain(DtapChain dtapChain)
    {
        DtapChains.Add(dtapChain);
        SaveDtapChains();
    }

    /// <summary>
    /// The id is not used. The caller changes the chain object first, and then every chain in
    /// memory is rewritten.
    /// </summary>
    public void EditDtapChain(Guid dtapChainId) => SaveDtapChains();

    public void DeleteDtapChain(Guid dtapChainId)
    {
        // Removes every chain with that id. The file is rewritten even when nothing matched.
        DtapChains.RemoveAll(d => d.Id == dtapChainId);
        SaveDtapChains();
    }

    private void SaveDtapChains() => FileUtilities.WriteXml(DtapChainsPath, DtapChains);

    #endregion

    #region Settings and servers

    public LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings() =>
        ReadOrDefault(LogFileMaintenancePath, new LogFileMaintenanceConfiguration());

    public void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration settings) => FileUtilities.WriteXml(LogFileMaintenancePath, settings);

    public DataHouseKeepingConfiguration GetDataHouseKeepingSettings() =>
        ReadOrDefault(DataHouseKeepingPath, new DataHouseKeepingConfiguration());

    public void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration settings) => FileUtilities.WriteXml(DataHouseKeepingPath, settings);

    public List<AmServer> GetAmServers() => ReadOrDefault(ServersPath, new List<AmServer>());

    /// <summary>
    /// Each server change reads servers.xml again and writes the whole list back. An added server
    /// is not checked against existing ids. An edit with no matching id rewrites the list
    /// unchanged.
    /// </summary>
    public void AddAmServer(AmServer server) => SaveAmServers(GetAmServers().Append(server));

    public void EditAmServer(AmServer server) => SaveAmServers(GetAmServers().Select(s => s.Id == server.Id ? server : s));

    public void DeleteAmServer(Guid id) => SaveAmServers(GetAmServers().Where(s => s.Id != id));

    private void SaveAmServers(IEnumerable<AmServer> servers) => FileUtilities.WriteXml(ServersPath, servers.ToList());

    /// <summary>
    /// The default is used only when the file does not exist.
    /// </summary>
    private static T ReadOrDefault<T>(string path, T defaultValue) => File.Exists(path) ? FileUtilities.ReadXml<T>(path) : defaultValue;

    #endregion
}
