using BraviDor.Data;
using BraviDor.Data.Configuration;
using BraviDor.Data.Domain.Models.Environment;

namespace AM.Data.Manager.Environments;

/// <summary>Keeps the DTAP level on the central share: environment headers, DTAP chains, servers and settings.</summary>
public class EnvironmentDataManager
{
    public List<BraviDor.Data.Entities.Environment> Environments => throw new NotImplementedException();

    public List<DtapChain> DtapChains => throw new NotImplementedException();

    public void AddEnvironment(BraviDor.Data.Entities.Environment environment) => throw new NotImplementedException();

    public void CopyEnvironmentFiles(Guid originalId, BraviDor.Data.Entities.Environment environment) => throw new NotImplementedException();

    public void EditEnvironment(Guid environmentId) => throw new NotImplementedException();

    public void DeleteEnvironment(Guid environmentId) => throw new NotImplementedException();

    public void RefreshEnvironment(Guid environmentId, Guid dtapChainId) => throw new NotImplementedException();

    public void AddDtapChain(DtapChain dtapChain) => throw new NotImplementedException();

    public void EditDtapChain(Guid dtapChainId) => throw new NotImplementedException();

    public void DeleteDtapChain(Guid dtapChainId) => throw new NotImplementedException();

    public LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings() => throw new NotImplementedException();

    public void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration settings) => throw new NotImplementedException();

    public DataHouseKeepingConfiguration GetDataHouseKeepingSettings() => throw new NotImplementedException();

    public void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration settings) => throw new NotImplementedException();

    public List<AmServer> GetAmServers() => throw new NotImplementedException();

    public void AddAmServer(AmServer server) => throw new NotImplementedException();

    public void EditAmServer(AmServer server) => throw new NotImplementedException();

    public void DeleteAmServer(Guid id) => throw new NotImplementedException();

    public static void CopyDirectoryDeep(string sourcePath, string targetPath) => throw new NotImplementedException();
}
