/*
 * Declares how the domain models reach storage. The container holds environment managers, found by
 * id or by name, and each manager pairs an environment's id and name with that environment's
 * IAMRepository. A separate IAmDtapRepository, which the container hands out, covers environments,
 * DTAP chains, AM servers, maintenance settings and domain items. The static loaders of the domain
 * models go from the container through GetById to the repository, and DefaultAMPersistor answers
 * each of its lookups with null.
 */
using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.Configuration;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Domain.Models.Environment;
using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Persistence;

/// <summary>The repository of one environment, as the business objects call it.</summary>
public interface IAMRepository
{
    AmPackage GetPackage(Guid packageId);

    AmLayer GetLayer(Guid layerId);

    AmCollection GetCollection(Guid collectionId);
}

/// <summary>The persistor of the empty default environment: it holds no objects.</summary>
public class DefaultAMPersistor : IAMRepository
{
    /// <summary>
    /// AmPackage.GetPackage and AmLayer.GetLayer pass this null straight back to their callers.
    /// </summary>
    public AmPackage GetPackage(Guid packageId) => null;

    public AmLayer GetLayer(Guid layerId) => null;

    public AmCollection GetCollection(Guid collectionId) => null;
}

/// <summary>The repository of environments, DTAP chains, servers and settings.</summary>
public interface IAmDtapRepository
{
    void AddEnvironment(AmEnvironment amEnvironment);

    void EditEnvironment(AmEnvironment amEnvironment);

    AmEnvironment GetEnvironment(Guid id);

    List<AmEnvironment> GetAllEnvironments();

    List<AmEnvironment> GetAllEnvironments(bool includeTemplates);

    void DeleteEnvironment(Guid id);

    void RefreshEnvironment(Guid environmentId);

    List<string> GetExistingEnvironmentsPrefixes();

    void AddDtapChain(AmDtapChain dtapChain);

    void EditDtapChain(AmDtapChain dtapChain);

    AmDtapChain GetDtapChain(Guid id);

    AmDtapChain GetAmDtapChainByEnvironmentId(Guid id);

    void DeleteDtapChain(Guid id);

    List<AmDtapChain> GetAllDtapChains();

    LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings();

    void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration logFileMaintenanceSettings);

    void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration dataHouseKeepingSettings);

    DataHouseKeepingConfiguration GetDataHouseKeepingSettings();

    List<AmServer> GetAmServers();

    void AddAmServer(AmServer server);

    void EditAmServer(AmServer server);

    void DeleteAmServer(Guid id);

    IList<IDomainItem> GetAllDomainItems();

    IList<IDomainItem> GetDomainItemsOfType<T>();
}

/// <summary>An environment with its repository, as the container registers it.</summary>
public interface IEnvironmentManager
{
    Guid EnvironmentId { get; }

    string EnvironmentName { get; }

    IAMRepository Repository { get; }
}

public class EnvironmentManager : IEnvironmentManager
{
    /// <summary>
    /// Only the id and name are copied now; later changes to the environment object do not reach
    /// the manager.
    /// </summary>
    private EnvironmentManager(IAMObject environment, IAMRepository repository)
    {
        EnvironmentId = environment.Id;
        EnvironmentName = environment.Name;
        Repository = repository;
    }

    public Guid EnvironmentId { get; }

    public string EnvironmentName { get; }

    public IAMRepository Repository { get; }

    /// <summary>
    /// The constructor is private, so this factory is the only way to make a manager.
    /// </summary>
    public static IEnvironmentManager GetEnvironmentManager(IAMObject environment, IAMRepository repository) =>
        new EnvironmentManager(environment, repository);
}

/// <summary>Holds the environment managers of the application.</summary>
public interface IDataManagerContainer
{
    IEnvironmentManager Current { get; }

    /// <summary>
    /// AmPackage.GetPackage, AmLayer.GetLayer and AmCollection.GetCollectionPackagesIds all look up
    /// their environment here.
    /// </summary>
    IEnvironmentManager GetById(Guid environmentId);

    IEnvironmentManager GetByName(string environmentName);

    void Register(IEnvironmentManager dataManager);

    void Unregister(Guid environmentManagerId);

    IAmDtapRepository GetEnvironmentsRepository();

    void RegisterExistingEnvironments();
}
