/*
 * Serves one environment's data by wrapping a single DataManager and converting between its stored
 * entities and business objects through ObjectMapper. Instances come only from the static
 * factories, which set the shared EnvironmentUser, build a manager with packages, action items and
 * private variables already loaded, and remove obsolete overrides; FromEnvironmentId also checks
 * the file structure. Reads find an entity through EntityUtilities or the manager's Environment
 * and map it onto a new business object, often replacing nested layers or packages with fully
 * loaded copies. Writes map a business object onto a fresh or cached entity and pass it to the
 * manager; package updates compare old and new variables, action items, imported files and
 * filters.
 */
using System.Drawing;
using System.Drawing.Imaging;
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;
using BraviDor.Data.Dashboard;
using BraviDor.Data.Domain.Actions.Import;
using BraviDor.Data.Domain.Actions.Licensing;
using BraviDor.Data.Domain.Icons;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Domain.Models.Lightweight;
using BraviDor.Data.Domain.Models.Media;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Exceptions;
using BraviDor.Data.FileLocking;
using BraviDor.Data.Import;
using BraviDor.Data.Maintenance;
using BraviDor.Data.Notification;
using BraviDor.Data.Threading;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;
using BraviDor.Data.XmlPersistor.Utilities.Icon;
using BraviDor.Data.XmlPersistor.Utilities;
using BraviDor.Data.XmlPersistor.Utilities.Collection;
using BraviDor.Data.XmlPersistor.Utilities.Filters;
using BraviDor.Data.XmlPersistor.Utilities.Layer;
using BraviDor.Data.XmlPersistor.Utilities.Package;
using BraviDor.Licensing.AMLicenseReader.Exceptions;

namespace BraviDor.Data.XmlPersistor;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BraviDor.Data.Auditing;
using BraviDor.Data.Managers;
using BraviDor.Data.Managers.Models;
using BraviDor.Data.Entities;
using BraviDor.Data.ErrorHandling;
using BraviDor.Data.Licensing;
using BraviDor.Data.Utilities;
using BraviDor.Data.XmlPersistor.Utilities.Media;
using Environment = BraviDor.Data.Environment;

using System.Xml.Linq;
using Image = System.Drawing.Image;

/// <summary>Defines a complete XML persistence strategy for the environment.</summary>
public class EnvironmentXmlRepository : IAMRepository
{
    /// <summary>
    /// The manager holds the loaded environment, and every read and write goes through it.
    /// EntityUtilities is built on this manager, so the two must be replaced together, which
    /// ReinitializeDataManager does.
    /// </summary>
    private DataManager _manager;
    private readonly Guid _environmentId;

    private EntityUtilities EntityUtilities { get; set; } 
    /// <summary>
    /// Static, so every repository instance shares it. GetMaintainedDataManager passes it to each
    /// new DataManager, so the value set by the most recent factory call applies to every manager
    /// built after it.
    /// </summary>
    public static string EnvironmentUser { get; internal set; }

    /// <summary>
    /// The constructor is private, so callers go through the factories. It loads the whole
    /// environment at once, so building an instance reads storage.
    /// </summary>
    private EnvironmentXmlRepository(Guid environmentId)
    {
        _environmentId = environmentId;
        ReinitializeDataManager();
    }

    /// <summary>
    /// The manager is built first and EntityUtilities second, because EntityUtilities needs the new
    /// manager. Calling this again swaps in a freshly loaded environment.
    /// </summary>
    private void ReinitializeDataManager()
    {
        _manager = GetMaintainedDataManager(_environmentId);
        EntityUtilities = new EntityUtilities(_manager);
    }

    /// <summary>
    /// EnvironmentUser is set before construction because the constructor reads it when it builds
    /// the manager. Obsolete overrides are removed once the data has loaded. Unlike
    /// FromEnvironmentId, this factory skips the file structure check.
    /// </summary>
    public static EnvironmentXmlRepository RereadFromEnvironmentId(Guid environmentId, string environmentUser = "")
    {
        EnvironmentUser = environmentUser;

        var environmentXmlRepository = new EnvironmentXmlRepository(environmentId);
        environmentXmlRepository.DeleteObsoleteOverrides();

        return environmentXmlRepository;
    }

    /// <summary>Constructs a new repository for the provided environment.</summary>
    /// <param name="environmentId">The id of the environment.</param>
    /// <param name="environmentUser">The name of the user accessing the environment or logged in, used for logging purposes.</param>
    /// <returns>The created repository.</returns>
    public static EnvironmentXmlRepository FromEnvironmentId(Guid environmentId, string environmentUser = "")
    {
        // The steps run in order: load, remove obsolete overrides, then check the file structure
        // on the finished repository.
        var environmentXmlRepository = RereadFromEnvironmentId(environmentId, environmentUser);

        ExecuteBackwardsCompatibilityActions(environmentXmlRepository);

        return environmentXmlRepository;
    }

    private static void ExecuteBackwardsCompatibilityActions(EnvironmentXmlRepository environmentXmlRepository)
    {
        // Only AmLicenseException is caught, and it is reported on the console, so a licensing
        // problem does not stop the repository being returned. Any other exception from the
        // structure check reaches the factory's caller.
        try
        {
            // goal here is to check files structures are still intact

            environmentXmlRepository.CheckFileStructure();

        }
        catch (AmLicenseException)
        {
            Console.WriteLine($"Licensing exception thrown.");
        }
    }

    #region Plugin Methods

    /// <summary>
    /// Gets a Plugin having the provided id.
    /// </summary>
    /// <param name="pluginId">Plugin's id.</param>
    /// <returns>The requested plugin.</returns>
    public AmPlugin GetPlugin(Guid pluginId)
    {
        // An unknown plugin id returns null before any mapping. For a known id the entity is
        // mapped first, and then the icon, global variables and private variables are filled in
        // separately.
        var plugin = EntityUtilities.GetPlugin(pluginId);
        if (plugin == null) return null;

        var amPlugin = AmPlugin.NewAmPlugin();
        ObjectMapper.From(plugin).To(amPlugin);
        amPlugin.Icon = AmIcon.FromImage(plugin.GetIcon());

        // Global variables are not held on the plugin entity. They sit in the environment's flat
        // variable list and are matched by ParentId.
        var globalVariables = _manager.Environment.Variables.Where(v => v.ParentId == pluginId).ToList();

        foreach (var globalVariable in globalVariables)
        {
            var amGlobalVariable = AmVariable.NewAmVariable(_environmentId);
            ObjectMapper.From(globalVariable).To(amGlobalVariable);
            amPlugin.GlobalVariables.Add(amGlobalVariable);
        }

        // Private variables come from the plugin entity itself; GetMaintainedDataManager loaded
        // them at startup. Each one is mapped onto a new AmVariable.
        var privateVariables = plugin.PrivateVariables.Select(v =>
        {
            var amVariable = AmVariable.NewAmVariable(_environmentId);
            ObjectMapper.From(v).To(amVariable);
            return amVariable;
        });
        amPlugin.PrivateVariables.AddRange(privateVariables);

        return amPlugin;
    }

    public void UpdatePluginVariables(List<AmVariable> updatedVariables)
    {
        // The early return is needed because the deletion step below reads updatedVariables[0].
        if (updatedVariables.Count == 0)
        {
            return;
        }

        foreach (var amVar in updatedVariables)
        {
            // The lookup uses both the variable id and its OriginId. A variable that isn't found
            // is created under OriginId and added, rather than edited.
            var  origVariable = EntityUtilities.GetVariable(amVar.Id, amVar.OriginId);
            if (origVariable == null)
            {
                origVariable = new Variable(amVar.OriginId);
                
                ObjectMapper.From(amVar).To(origVariable);
                _manager.AddVariable(origVariable);
            }
            else
            {
                // The filters are copied before the mapping so the pre-update set survives.
                // ManageVariableFilters then compares the lists from before and after to work out
                // which filters changed for the parent.
                var oldVariableFilterList = new List<VariableFilter>();
                oldVariableFilterList.AddRange(origVariable.VariableFilters);
                
                ObjectMapper.From(amVar).To(origVariable);
                _manager.EditVariable(origVariable);

                var newVariableFilterList = new List<VariableFilter>();
                newVariableFilterList.AddRange(origVariable.VariableFilters);
                
                var variableFilterUtilities = new VariableFilterUtilities(_manager);
                variableFilterUtilities.ManageVariableFilters(oldVariableFilterList, newVariableFilterList, origVariable.ParentId);
            }
        }

        // The plugin id is taken from the first entry, so every entry is expected to share one
        // OriginId. A stored variable of that plugin that is missing from the update list is
        // deleted. For example, with A, B and C stored and A and C passed in, B is deleted.
        var pluginId = updatedVariables[0].OriginId;
        var allPluginVariables = _manager.Environment.Variables.Where(v => v.ParentId == pluginId).Select(p => p.Id);
        var updatedVariableIds = updatedVariables.Select(p => p.Id);
        var deletedVariableIds = allPluginVariables.Except(updatedVariableIds);

        foreach (var deletedVariableId in deletedVariableIds)
        {
            _manager.DeleteVariable(deletedVariableId, pluginId);
        }

        // EditPlugin runs last, after all variable adds, edits and deletes have been made.
        _manager.EditPlugin(pluginId);
    }

    public IAmVariable GetPluginVariable(Guid variableId, Guid parentId, Scope scope, Guid scopeElementId)
    {
        // The resolved object decides the result type. A plain Variable becomes an AmVariable, and
        // any other result becomes an AmOverriddenVariable before mapping.
        var variable = EntityUtilities.GetPluginVariable(variableId, parentId, scope, scopeElementId);
        
        IAmVariable amVariable;
        if (variable is Variable)
            amVariable = AmVariable.NewAmVariable(_environmentId);
        else
        {
            amVariable = AmOverriddenVariable.NewAmOverriddenVariable();
        }
        ObjectMapper.From(variable).To(amVariable);

        return amVariable;
    }

    #endregion
    
    #region Private Methods

    /// <summary>
    /// Preparing the manager is a fixed sequence. Action items are read for every package, packages
    /// still in the old format are rewritten and read again, and private variables are then loaded
    /// for all packages and plugins. Later reads such as GetPlugin and UpdatePackage expect this
    /// data to be in memory already.
    /// </summary>
    private static DataManager GetMaintainedDataManager(Guid environmentId)
    {
        var dm = new DataManager(environmentId, EnvironmentUser);

        //read packages
        var packages = dm.Environment.Packages;
        // The ids are collected into a list once, so the action item pass and the private variable
        // pass work on the same set.
        var packageIds = packages.Select(p => p.Id).ToList();

        //read all action items
        packageIds.ForEach(id => dm.ReadActionItems(id));

        //refresh old format packages by writing them to XML
        foreach (var packageId in packages.Where(p => p.ContainsOldFormatActionItems).Select(p => p.Id))
        {
            // After the rewrite the items are read back, so the in-memory action items match the
            // files just written.
            dm.EditActionItems(packageId);
            dm.ReadActionItems(packageId);
        }

        //read all private variables for packages
        packageIds.ForEach(id => dm.ReadPrivateVariables(id));

        //read all private variables for plugins
        dm.Environment.Plugins.ForEach(p => dm.ReadPrivateVariables(p.Id));

        return dm;
    }

    private void CheckFileStructure()
    {
        _manager.CheckFilesStructure();
    }

    private void DeleteObsoleteOverrides()
    {
        _manager.DeleteObsoleteOverrides();
    }
    
    #endregion

    #region User Interface Methods

    public List<CorruptedXml> GetCorruptedXmlFileList()
    {
        // Returns the manager's list. ClearCorruptedXmlFileList empties that same list through
        // _manager.
        return _manager.CorruptedXmlFiles;
    }

    public void ClearCorruptedXmlFileList()
    {
        _manager.CorruptedXmlFiles.Clear();
    }
    
    #endregion
    
    #region Dashboard

    public DashboardComputer ReadComputerStatus(Guid computerId)
    {
        return _manager.ReadComputerStatus(computerId);
    }
    
    public DashboardComputer ReadComputerStatusOptimized(Guid computerId)
    {
        return _manager.ReadComputerStatusOpmtimized(computerId);
    }

    public List<DashboardComputerParamaterData> ReadComputerMetrics(Guid computerGuid)
    {
        return _manager.ReadComputerMetrics(computerGuid);
    }

    public KeyValuePair<string, DashboardComputerParamaterData> ReadComputerStatusParameter(string xmlPath)
    {
        try
        {
            // When an IOException occurs, a default pair with a null key and a null value is
            // returned instead. Exceptions of any other type still reach the caller.
            return _manager.ReadComputerStatusMetricFile(xmlPath);
        }
        catch (IOException)
        {
            return new KeyValuePair<string, DashboardComputerParamaterData>();
        }
    }

    public MaintenanceStatus ReadComputerMaintenanceStatus(Guid collectionId, Guid computerId)
    {
        return _manager.ReadComputerMaintenanceStatus(collectionId, computerId);
    }

    public DashboardCollectionStatus ReadCollectionMaintenanceStatus(Guid collectionId)
    {
        // The collection's own maintenance status is read first. Each computer whose CollectionId
        // matches then adds one entry, built from two separate reads. A collection with no
        // computers gives an empty list.
        var collectionStatus = new DashboardCollectionStatus
        {
            MaintenanceStatus = _manager.ReadCollectionMaintenanceStatus(collectionId), 
            DashboardComputerStatusList = new List<DashboardComputerStatus>()
        };

        foreach (var computerId in _manager.Environment.Computers.Where(c => c.CollectionId == collectionId)
                     .Select(cmp => cmp.Id))
        {
            collectionStatus.DashboardComputerStatusList.Add(new DashboardComputerStatus
            {
                MaintenanceStatus = _manager.ReadComputerMaintenanceStatus(collectionId, computerId),
                DashboardComputer = _manager.ReadComputerStatus(computerId)
            });
        }

        return collectionStatus;
    }

    public void ResetMaintenance(Guid collectionId)
    {
        _manager.ResetMaintenance(collectionId);
    }

    public IList<string> GetComputerStatusXmlFilePaths(Guid environmentId)
    {
        // The folder is built from the registry's central path, not from _manager.AMFileShare:
        // <central>/<environmentId>/monitoring/systems. All subfolders are searched for .xml
        // files. If the folder does not exist, DirectoryInfo.GetFiles throws
        // DirectoryNotFoundException.
        var monitoringFolderInfo = new DirectoryInfo(
            $"{GetCentralPathFromRegistry()}/{environmentId.ToString()}/monitoring/systems");

        return monitoringFolderInfo.GetFiles("*.xml", SearchOption.AllDirectories)
            .Select(fileInfo => fileInfo.FullName)
            .ToList();
    }

    #endregion

    #region AM Utility methods

    /// <summary>
    /// Gets current AM data central path.
    /// </summary>
    public string GetCentralPath() => _manager.AMFileShare;
    
    /// <summary>
    /// Gets environment path
    /// </summary>
    /// <returns></returns>
    public string GetEnvironmentPath() => _manager.Environment.Path;

    /// <summary>
    /// Gets the local AM Data folder path as a string
    /// </summary>
    /// <returns>Local AM Data folder path.</returns>
    public string GetLocalPathFromRegistry() => Registry.GetLocalPath();

    /// <summary>
    /// Gets the central path stringversion from the registry.
    /// </summary>
    /// <returns>Central AM Data folder path.</returns>
    public string GetCentralPathFromRegistry() => Registry.GetCentralPath();

    /// <summary>
    /// Get current environment id from the registry for the current computer.
    /// </summary>
    /// <returns>The environment Id stored in the registry.</returns>
    public string GetDefaultEnvironmentId() => Registry.GetAMEnvironment();
    
    public string GetPath(BraviDor.Data.Types.File file, Guid environmentId)
    {
        // Only the file name is kept from file.Path. For example, a file with Id g and Path
        // C:\in\setup.msi resolves to <central>/<environmentId>/config/files/g/setup.msi.
        var fileInfo = new FileInfo(file.Path);
        return System.IO.Path.Combine(System.IO.Path.Combine(
            $"{GetCentralPathFromRegistry()}/{environmentId.ToString()}/config/files",
            file.Id.ToString()), fileInfo.Name);
    }

    /// <summary>
    /// Folders use the same base as files but end at the folder's Id, with no name segment.
    /// </summary>
    public string GetPath(Folder folder, Guid environmentId) => System.IO.Path.Combine(
        $"{GetCentralPathFromRegistry()}/{environmentId.ToString()}/config/files",
        folder.Id.ToString());

    #endregion

    #region File Locking

    public FileLockMessage RequestLock(Guid lockableObjectId)
    {
        return _manager.AMFileLocker.RequestLock(lockableObjectId);
    }
    
    public void TryLockConditions(Guid lockableObjectId)
    {
        _manager.AMFileLocker.TryLockConditions(lockableObjectId);
    }

    public void RemoveLock(Guid lockableObjectId)
    {
        _manager.AMFileLocker.RemoveLock(lockableObjectId);
    }

    public void RemoveLocks(bool removeAll)
    {
        _manager.AMFileLocker.RemoveLocks(removeAll);
    }

    public bool IsGraphLocked(Guid lockableObjectId)
    {
        // A direct lock on the object wins straight away. Otherwise the id is resolved to its
        // object: an unknown id gives false, and a collection or layer is checked through its
        // related objects. Any other object type gives false.
        if (_manager.AMFileLocker.IsLocked(lockableObjectId))
        {
            return true;
        }

        object objectToExport;
        try
        {
            objectToExport = ExportUtilities.GetObjectToExport(lockableObjectId, _manager);
        }
        catch (ObjectNotFoundException)
        {
            return false;
        }

        if (objectToExport is Collection)
        {
            // The root collection and every descendant collection are checked with
            // IsCollectionGraphLocked, which looks at their layers and packages.
            var childCollectionIds = GetChildCollectionIds(lockableObjectId);
            return IsCollectionGraphLocked(lockableObjectId) || childCollectionIds.Any(IsCollectionGraphLocked);
        }
        else if(objectToExport is Layer)
        {
            // A layer counts as locked only through its packages. The layer's own id was already
            // checked at the top.
            var layer = AmLayer.GetLayer(lockableObjectId, _environmentId);
            return layer.LayerPackages.Select(p => p.Package.Id).Any(_manager.AMFileLocker.IsLocked);
        }

        return false;
    }

    private IEnumerable<Guid> GetChildCollectionIds(Guid parentCollectionId)
    {
        // Returns all descendants, depth first per child. If A has children B and C, and B has
        // child D, the result for A is B, C, D.
        var ids = _manager.Environment.Collections
            .Where(c => c.ParentId == parentCollectionId).Select(c => c.Id).ToList();

        // The recursion appends to ids, so the loop walks a copy; adding to a List while
        // enumerating it would throw.
        var idsCopy = ids.ToList();
        foreach (var childCollectionId in idsCopy)
        {
            ids.AddRange(GetChildCollectionIds(childCollectionId));
        }

        return ids;
    }

    private bool IsCollectionGraphLocked(Guid collectionId)
    {
        // A collection counts as locked if any of its layers or any of its packages holds a lock.
        // The collection's own id is not checked here.
        var collectionObject = GetCollection(collectionId);
        var packageIds = AmCollection.GetCollectionPackagesIds(collectionId, _environmentId);
        return collectionObject.CollectionLayers.Select(cl => cl.Layer.Id).Any(_manager.AMFileLocker.IsLocked)
               || packageIds.Any(_manager.AMFileLocker.IsLocked);
    }

    #endregion

    #region Layer Methods

    public bool ValidateLayerName(string layerName, bool newLayerOrEdit)
    {
        return _manager.ValidateLayerName(layerName, newLayerOrEdit);
    }

    public void UpdateLayer(AmLayer layer, bool updateVersion = true)
    {
        // The business object is mapped onto the entity the manager already holds, and EditLayer
        // saves it by id. A missing layer throws ObjectNotFoundException rather than being
        // created.
        var origLayer = EntityUtilities.GetLayer(layer.Id);
        if (origLayer == null)
        {
            throw new ObjectNotFoundException($"Can't update layer with id {layer.Id} because it doesn't exist");
        }

        ObjectMapper.From(layer).To(origLayer);
        _manager.EditLayer(layer.Id, updateVersion);
        // The version is copied back after the save, so the caller's object sees any version
        // change EditLayer made.
        ObjectMapper.From(origLayer.Version).To(layer.Version);
    }

    public void InsertLayer(AmLayer layer)
    {
        // Both InsertLayer overloads map onto a new entity; this one lets the manager apply its
        // own change type.
        var flayer = new Layer();
        ObjectMapper.From(layer).To(flayer);
        _manager.InsertLayer(flayer);
    }

    public void InsertLayer(AmLayer layer, ChangeType changeType)
    {
        var flayer = new Layer();
        ObjectMapper.From(layer).To(flayer);
        _manager.InsertLayer(flayer, changeType);
    }

    public void DeleteLayer(Guid layerId)
    {
        _manager.DeleteLayer(layerId);
    }

    public AmLayer GetLayer(Guid layerId)
    {
        var origLayer = EntityUtilities.GetLayer(layerId);
        if (origLayer == null)
        {
            return null;
        }

        // The mapper fills the layer's packages. Each one is then replaced with a fully loaded
        // AmPackage fetched by id.
        var amLayer = AmLayer.NewLayer(_environmentId);
        ObjectMapper.From(origLayer).To(amLayer);
        foreach (var package in origLayer.Packages.Select(p => p.Package))
        {
            // Null package references are skipped. Packages with no matching LayerPackage entry
            // keep whatever the mapper produced.
            if (package == null)
                continue;
            
            var amPackage = AmPackage.GetPackage(package.Id, _environmentId);
            var amLayerPackage = amLayer.LayerPackages.FirstOrDefault(p => p.Package.Id == package.Id);
            if (amLayerPackage != null)
                amLayerPackage.Package = amPackage;
        }

        return amLayer;
    }
    
    public List<AmLayer> GetAllLayers()
    {
        // Each id goes through GetLayer, so every package is loaded too. A null from GetLayer
        // would be added to the list as it is.
        var layerIds = _manager.Environment.Layers.Select(l => l.Id);

        var layers = new List<AmLayer>();
        layers.AddRange(layerIds.Select(GetLayer));
        return layers;
    }

    public void AddLayer(AmLayer layer)
    {
        var cloneDetails = layer.CloneDetails;
        // The clone path waits on the clone task before returning. Only a non-clone layer is
        // mapped to a new entity and passed to AddLayer.
        if (cloneDetails != null && cloneDetails.IsClone)
        {
            LayerCloningUtilities.CloneAndSave(layer, cloneDetails, _manager).Wait();
            return;
        }

        var fLayer = new Layer();
        ObjectMapper.From(layer).To(fLayer);
        _manager.AddLayer(fLayer);
    }

    public IEnumerable<AmLockableLightweightObject> GetAllLayersLightweight()
    {
        // This enumerable is lazy: each enumeration looks up the layers and reads their lock state
        // again.
        return _manager.Environment.Layers.Select(l => GetLayerLightweight(l.Id));
    }

    public AmLockableLightweightObject GetLayerLightweight(Guid id)
    {
        var layer = _manager.Environment.Layers.FirstOrDefault(l => l.Id == id);

        if (layer == null)
        {
            return null;
        }

        // Lock state comes from the file locker at the moment of the call, not from stored layer
        // data.
        return new AmLockableLightweightObject
        {
            Id = layer.Id,
            Name = layer.Name,
            Version = layer.Version,
            Locked = _manager.AMFileLocker.IsLocked(id)
        };
    }

    public int GetLayerCount()
    {
        return _manager.Environment.Layers.Count;
    }

    #endregion

    #region Collection Methods

    public AmCollection GetCollection(Guid collectionId)
    {
        var origCollection = EntityUtilities.GetCollection(collectionId);
        if (origCollection == null)
        {
            return null;
        }

        // Works like GetLayer, but for the collection's layers and packages. Each one is replaced
        // with a fully loaded copy fetched by id.
        var amCollection = AmCollection.NewCollection(_environmentId);
        ObjectMapper.From(origCollection).To(amCollection);
        foreach (var layer in origCollection.Layers.Select(l => l.Layer))
        {
            var amLayer = AmLayer.GetLayer(layer.Id, _environmentId);
            var amCollectionLayer = amCollection.CollectionLayers.FirstOrDefault(l => l.Layer.Id == layer.Id);
            if (amCollectionLayer != null)
                amCollectionLayer.Layer = amLayer;
        }

        foreach (var package in origCollection.Packages.Select(p => p.Package))
        {
            var amPackage = AmPackage.GetPackage(package.Id, _environmentId);
            var amCollectionPackage =
                amCollection.CollectionPackages.FirstOrDefault(p => p.Package.Id == package.Id);
            if (amCollectionPackage != null)
                amCollectionPackage.Package = amPackage;
        }

        return amCollection;
    }

    public string GetCollectionName(Guid collectionId)
    {
        // Returns null for an unknown id instead of throwing.
        var collection = _manager.Environment.Collections.FirstOrDefault(c => c.Id == collectionId);
        return collection?.Name;
    }

    public List<AmCollection> GetAllCollections()
    {
        var collectionIds = _manager.Environment.Collections.Select(c => c.Id);

        var collections = new List<AmCollection>();
        // Each id is fully loaded through GetCollection, including its layers and packages.
        collections.AddRange(collectionIds.Select(GetCollection));
        return collections;
    }

    public void UpdateCollection(AmCollection collection)
    {
        // A missing collection throws. The mapped entity is validated before anything is written,
        // and it is saved through InsertCollection with ChangeType.Modified.
        var origCollection = EntityUtilities.GetCollection(collection.Id);
        if (origCollection == null)
        {
            throw new ObjectNotFoundException($"Can't update collection with id {collection.Id} because it doesn't exist");
        }

        ObjectMapper.From(collection).To(origCollection);

        _manager.ValidateCollection(origCollection, false);
        _manager.InsertCollection(origCollection, ChangeType.Modified);
    }

    public void InsertCollection(AmCollection collection, ChangeType changeType)
    {
        var fcollection = new Collection();
        ObjectMapper.From(collection).To(fcollection);
        _manager.InsertCollection(fcollection, changeType);
    }

    public void InsertCollection(AmCollection collection)
    {
        var fcollection = new Collection();
        ObjectMapper.From(collection).To(fcollection);
        _manager.InsertCollection(fcollection);
    }

    public void AddCollection(AmCollection collection)
    {
        // Same pattern as AddLayer: the clone path waits on the clone task, and any other
        // collection is mapped to a new entity and added.
        var cloneDetails = collection.CloneDetails;
        if (cloneDetails != null && cloneDetails.IsClone)
        {
            CollectionCloningUtilities.CloneAndSave(collection, cloneDetails, _manager).Wait();
            return;
        }

        var fCollection = new Collection();
        ObjectMapper.From(collection).To(fCollection);
        _manager.AddCollection(fCollection);
    }

    public void DeleteCollection(Guid collectionId)
    {
        _manager.DeleteCollection(collectionId);
    }

    #endregion

    #region Event Map

    public AmEventMap GetEventMap(Guid eventMapId)
    {
        var origEventMap = EntityUtilities.GetEventMap(eventMapId);
        if (origEventMap == null)
        {
            return null;
        }

        var amEventMap = AmEventMap.NewEventMap();
        ObjectMapper.From(origEventMap).To(amEventMap);

        // SupportedPluginIds is rebuilt from the distinct plugin ids across all events, replacing
        // whatever the mapper put there. For example, events using P1 and P2, and P2 again, give
        // P1, P2.
        var pluginIds = origEventMap.Events.SelectMany(e => e.Value.Plugins).Distinct().ToList();                       
        amEventMap.SupportedPluginIds.Clear();
        amEventMap.SupportedPluginIds.AddRange(pluginIds);

        amEventMap.Icon = AmIcon.FromImage(origEventMap.GetIcon());
        return amEventMap;
    }

    public List<AmEventMap> GetAllEventMaps()
    {
        // Each event map is loaded in full, including its icon, through GetEventMap.
        return _manager.Environment.EventMap.Select(em => GetEventMap(em.Id)).ToList();
    }

    #endregion
    
    #region Variables

    public AmVariable GetCollectionVariable(Guid variableId, Guid parentId)
    {
        // The lookup uses the variable id together with its parent id.
        var variable = EntityUtilities.GetVariable(variableId, parentId);

        var amVariable = AmVariable.NewAmVariable(_environmentId);
        ObjectMapper.From(variable).To(amVariable);
        return amVariable;
    }

    #endregion
    
    #region Collection Lightweight methods

    public IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight()
    {
        return _manager.Environment.Collections.Select(c => GetCollectionLightweight(c.Id));
    }

    public IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight(Guid eventMapId)
    {
        // Only collections whose EventMapId matches are returned. The result is lazy, like the
        // overload above.
        return _manager.Environment.Collections.Where(c => c.EventMapId == eventMapId).Select(c => GetCollectionLightweight(c.Id));
    }

    public AmLockableLightweightObject GetCollectionLightweight(Guid id)
    {
        var c = _manager.Environment.Collections.FirstOrDefault(cc => cc.Id == id);

        if (c == null)
        {
            return null;
        }

        return new AmLockableLightweightObject
        {
            Id = c.Id,
            Name = c.Name,
            Description = c.Description,
            Version = c.Version,
            Locked = _manager.AMFileLocker.IsLocked(id),
            Parent = c.Parent == null ? null : GetCollectionLightweight(c.ParentId)
        };
    }

    public int GetCollectionCount()
    {
        return _manager.Environment.Collections.Count;
    }

    #endregion
    
    #region Package Category methods

    public void SaveConfigurationCategory(Guid categoryId)
    {
        _manager.EditConfigurationCategory(categoryId);
    }

    public void DeleteConfigurationCategory(Guid categoryId)
    {
        _manager.DeleteConfigurationCategory(categoryId);
    }
    
   public void UpdatePackageCategory(AmPackageCategory packageCategory)
   {
       // The category is mapped onto the entity the manager holds, and EditPackageCategory saves
       // it by id. A missing category throws instead of being added.
       var origPackageCategory = EntityUtilities.GetPackageCategory(packageCategory.Id);
       if (origPackageCategory == null)
       {
           throw new ObjectNotFoundException(
               $"Can't update package category with id {packageCategory.Id} because it doesn't exist");
       }

       ObjectMapper.From(packageCategory).To(origPackageCategory);
       _manager.EditPackageCategory(packageCategory.Id);
   }

    public AmPackageCategory GetPackageCategory(Guid packageCategoryId)
    {
        var origPackageCategory = EntityUtilities.GetPackageCategory(packageCategoryId);
        if (origPackageCategory == null)
        {
            return null;
        }

        var amPackageCategory = AmPackageCategory.NewPackageCategory(_environmentId);
        ObjectMapper.From(origPackageCategory).To(amPackageCategory);
        return amPackageCategory;
    }

    public List<AmPackageCategory> GetAllPackageCategories()
    {
        var packageCategoryIds = _manager.Environment.PackageCategories.Select(p => p.Id);

        var packageCategories = new List<AmPackageCategory>();
        packageCategories.AddRange(packageCategoryIds.Select(GetPackageCategory));
        return packageCategories;
    }

    public void AddPackageCategory(AmPackageCategory packageCategory)
    {
        var fPackageCategory = new PackageCategory();
        ObjectMapper.From(packageCategory).To(fPackageCategory);
        // A clone is saved through InsertPackageCategory, and any other category through
        // AddPackageCategory. Both receive the same mapped entity.
        var cloneDetails = packageCategory.CloneDetails;
        if (cloneDetails != null && cloneDetails.IsClone)
        {
            _manager.InsertPackageCategory(fPackageCategory);
        }
        else
        {
            _manager.AddPackageCategory(fPackageCategory);
        }
    }

    public void DeletePackageCategory(Guid packageGuid)
    {
        _manager.DeletePackageCategory(packageGuid);
    }

    public void InsertPackageCategory(AmPackageCategory packageCategory)
    {
        var fPackageCategory = new PackageCategory();
        ObjectMapper.From(packageCategory).To(fPackageCategory);
        _manager.InsertPackageCategory(fPackageCategory);
    }

    public List<AmPackageCategory> GetPackageCategoriesWithParents(Guid packageCategoryId)
    {
        // Each category returned by the environment is mapped onto a new business object, in the
        // order the environment gives.
        var packageCategories = _manager.Environment.GetPackageCategoryWithParents(packageCategoryId);
        var finalPackageCategories = new List<AmPackageCategory>();
        foreach (var packageCategory in packageCategories)
        {
            var amPackageCategory = AmPackageCategory.NewPackageCategory(_environmentId);
            ObjectMapper.From(packageCategory).To(amPackageCategory);

            finalPackageCategories.Add(amPackageCategory);
        }

        return finalPackageCategories;
    }

    public AmLightweightObject GetPackageCategoryLightweight(Guid id)
    {
        var packageCategory = _manager.Environment.PackageCategories.FirstOrDefault(pc => pc.Id == id);

        if (packageCategory == null)
        {
            return null;
        }
        
        return new AmLightweightObject
        {
            Name = packageCategory.Name,
            Id = packageCategory.Id,
            Parent = packageCategory.Parent == null ? null : GetPackageCategoryLightweight(packageCategory.ParentId)
        };
    }
    
    public IEnumerable<AmLightweightObject> GetAllPackageCategoriesLightweight()
    {
        return _manager.Environment.PackageCategories.Select(pc => GetPackageCategoryLightweight(pc.Id));
    }

    #endregion
    
    #region Package Methods
    
    public AmPackage GetPackage(Guid packageId)
    {
        var package = EntityUtilities.GetPackage(packageId);

        if (package == null) return null;

        // MappingUtilities does the conversion and needs the manager. Unknown ids return null
        // before it is called.
        return MappingUtilities.ToBusinessObject(package, _manager);
    }

    public List<AmPackage> GetAllPackages()
    {
        var packages = EntityUtilities.GetAllPackages();

        var amPackages = new List<AmPackage>();
        foreach (var package in packages)
        {
            // Null entries from EntityUtilities are skipped, so the result can be shorter than the
            // stored package list.
            if (package != null)
            {
                var amPackage = MappingUtilities.ToBusinessObject(package, _manager);
                amPackages.Add(amPackage);
            }
        }

        return amPackages;
    }

    public void DeletePackage(Guid packageId)
    {
        _manager.DeletePackage(packageId);
    }

    public void InsertPackage(AmPackage package, ChangeType changeType)
    {
        var fpackage = new Package();
        ObjectMapper.From(package).To(fpackage);
        _manager.InsertPackage(fpackage, changeType);
    }

    public void InsertPackage(AmPackage package, bool setVersion = true)
    {
        // If the id already exists, this becomes UpdatePackage with its default versioning, and
        // setVersion has no effect.
        var fpackage = EntityUtilities.GetPackage(package.Id);
        if (fpackage != null)
        {
            UpdatePackage(package);
        }
        else
        {
            fpackage = new Package();

            ObjectMapper.From(package).To(fpackage);
            if (setVersion)
            {
                // A new package gets version 0 under the environment's prefix unless setVersion is
                // false. In that case the mapped version is kept.
                fpackage.Version = new AMVersion(0, _manager.Environment.Prefix);
            }

            _manager.InsertPackage(fpackage);
            // The old lists passed are empty, so every private and global variable counts as new
            // and is added.
            SavePackageElements(package, fpackage, new List<Variable>(), new List<Variable>(), new List<VariableFilter>());
            IconUtilities.SaveIcon(fpackage.IconPath, package.Icon);
        }
    }

    public AmPackage DuplicatePackage(AmPackage package)
    {
        // The copy gets a new id and a unique name. The original is mapped to the entity, and
        // CopyPackage receives the new name and id separately. The result is read back from
        // storage by the new id.
        var duplicatedPackage = package.Clone();
        duplicatedPackage.Id = Guid.NewGuid();
        duplicatedPackage.Name = GetAvailablePackageName(duplicatedPackage.Name);
        
        var fpackage = new Package();
        ObjectMapper.From(package).To(fpackage);
        _manager.CopyPackage(fpackage, fpackage.PackageCategory, duplicatedPackage.Name, duplicatedPackage.Id);

        return AmPackage.GetPackage(duplicatedPackage.Id, _environmentId);
    }

    public string GetAvailablePackageName(string packageName)
    {
        var packages = _manager.Environment.Packages;
        var packageNameToSearch = packageName;
        var index = 1;
        var package =
            packages.FirstOrDefault(pckg => pckg.Name == packageNameToSearch);
        if (package != null)
        {
            while (package != null)
            {
                packageNameToSearch = $"{packageName} ({index})";
                package =
                    packages.FirstOrDefault(pckg => pckg.Name == packageNameToSearch);
                index++;
            }

            packageName = packageNameToSearch;
        }

        return packageName;
    }

    public void AddPackage(AmPackage package)
    {
        var cloneDetails = package.CloneDetails;
        // The clone path returns straight after CloneAndSave. The variable, action item and icon
        // steps below run only for a non-clone package.
        if (cloneDetails != null && cloneDetails.IsClone)
        {
            PackageCloningUtilities.CloneAndSave(package, cloneDetails, _manager);
            return;
        }

        var fPackage = new Package();
        ObjectMapper.From(package).To(fPackage);
        _manager.AddPackage(fPackage);
        
        var globalVariables = new List<Variable>();
        MapGlobalVariables(package, globalVariables);

        // The old lists are empty, so all private and global variables are added.
        AddVariables(fPackage, new List<Variable>(), globalVariables, new List<Variable>());

        var actionItems = fPackage.ActionSets.SelectMany(a => a.ActionItems).ToList();
        foreach (var actionItem in actionItems)
        {
            _manager.SaveActionItem(fPackage, actionItem);
        }

        IconUtilities.SaveIcon(fPackage.IconPath, package.Icon);
    }

    public void UpdatePackage(AmPackage package, bool updateVersion = true)
    {
        // A missing package throws. The order of the steps matters: old state is captured and
        // removals are made before the business object is mapped onto the entity, and additions
        // and edits come after the save.
        var origPackage = EntityUtilities.GetPackage(package.Id);
        if (origPackage == null)
        {
            throw new ObjectNotFoundException($"Can't update package with id {package.Id} because it doesn't exist");
        }

        // Private variables are read again so the comparison below starts from what is stored.
        _manager.ReadPrivateVariables(origPackage.Id);

        var globalVariablesOld =
            _manager.Environment.Variables.Where(v => v.ParentId == package.Id).ToList();

        // Deletion runs first so that removed globals drop out of globalVariablesOld before the
        // old variable list is built.
        DeleteVariables(origPackage, package, globalVariablesOld);
        var oldVariableList = origPackage.PrivateVariables.Union(globalVariablesOld).ToList();

        // The old filters are collected while the entity still holds its stored variables, before
        // the mapping below.
        var oldVariableFilters = new List<VariableFilter>();
        oldVariableList.ForEach(v => oldVariableFilters.AddRange(v.VariableFilters));
        
        // This must run before the mapping, because it compares the entity's stored action items
        // with the business object's.
        DeleteActionItems(origPackage, package);

        ObjectMapper.From(package).To(origPackage);


        if (updateVersion)
        {
             package.Version.VersionNumber = origPackage.Version.VersionNumber;
        }

        // After the save, the entity's version is copied back so the caller sees the saved
        // version.
        _manager.SavePackageToEnvironment(origPackage, true, true);
        ObjectMapper.From(origPackage.Version).To(package.Version);
        
        SavePackageElements(package, origPackage, oldVariableList, globalVariablesOld, oldVariableFilters);
        IconUtilities.SaveIcon(origPackage.IconPath, package.Icon);
    }

    /// <summary>
    /// Shared by InsertPackage and UpdatePackage. Global variables are rebuilt from the business
    /// object, new variables are added, existing ones are edited, and action items are saved.
    /// Finally, ManageVariableFilters compares the old and new filter sets for this package.
    /// </summary>
    private void SavePackageElements(AmPackage package, Package packageEntity, List<Variable> oldVariableList, List<Variable> globalVariablesOld, List<VariableFilter> oldVariableFilters)
    {
        var globalVariables = new List<Variable>();
        MapGlobalVariables(package, globalVariables);

        AddVariables(packageEntity, oldVariableList, globalVariables, globalVariablesOld);

        UpdateVariables(packageEntity, oldVariableList, globalVariables);

        SaveActionItems(packageEntity);

        // New filters are collected after the variables are saved, so they reflect the final set
        // of variables.
        var newVariableList = packageEntity.PrivateVariables.Union(globalVariables).ToList();
        var newVariableFilters = new List<VariableFilter>();
        newVariableList.ForEach(v => newVariableFilters.AddRange(v.VariableFilters));
        
        var variableFilterUtilities = new VariableFilterUtilities(_manager);
        variableFilterUtilities.ManageVariableFilters(oldVariableFilters, newVariableFilters, packageEntity.Id);
    }



    private void SaveActionItems(Package packageEntity)
    {
        var actionItems = packageEntity.ActionSets.SelectMany(a => a.ActionItems).ToList();
        foreach (var actionItem in actionItems)
        {
            _manager.SaveActionItem(packageEntity, actionItem);
        }
    }

    private void DeleteActionItems(Package packageEntity, AmPackage package)
    {
        var actionItemsOld = packageEntity.ActionSets.SelectMany(a => a.ActionItems).ToList();
        var actionItemsNew = package.AllActionSets.SelectMany(a => a.ActionItems).ToList();

        // A stored action item is deleted when no action item in the business object has its id.
        foreach (var actionItem in actionItemsOld.Where(a => actionItemsNew.All(ai => ai.Id != a.Id)))
        {
            _manager.DeleteActionItem(packageEntity.Id, actionItem.ActionSetId, actionItem.Id);
        }

        // Values of ImportedFile or ImportedFolder variables are gathered from the old and new
        // action items, so that imported content no longer referenced can be deleted.
        var importedFilesOld = actionItemsOld.SelectMany(ai => ai.Variables)
            .Where(v => v.Type == typeof(ImportedFile) || v.Type == typeof(ImportedFolder)).Select(v => v.Value)
            .ToList();
        var importedFilesNew = actionItemsNew.SelectMany(ai => ai.Variables)
            .Where(v => v.Type == typeof(ImportedFile) || v.Type == typeof(ImportedFolder)).Select(v => v.Value)
            .ToList();

        // An old value is deleted only if every new value is non-null and has a different Id. For
        // example, old {F1, F2} and new {F2} deletes F1. With no new values, All is true, so every
        // old value is deleted.
        foreach (var importedFile in importedFilesOld.Where(v =>
                     importedFilesNew.All(vn =>
                     {
                         var newObject = (ImportedFileSystemObject)vn;
                         var oldObject = (ImportedFileSystemObject)v;
                         return newObject != null && oldObject != null && newObject.Id != oldObject.Id;
                     })))
        {
            if (importedFile is ImportedFile file)
            {
                DeleteImportedFile(file);
            } else if (importedFile is ImportedFolder folder)
            {
                DeleteImportedFolder(folder);
            }
        }
    }

    private void DeleteVariables(Package packageEntity, AmPackage package,
        List<Variable> globalVariablesOld)
    {
        // Removes private variables missing from the business object's private list and globals
        // missing from its global list. ToList fixes the set first, because the loop removes
        // entries from globalVariablesOld.
        foreach (var packageVariable in packageEntity.PrivateVariables.Where(pv => package.PrivateVariables.All(v => v.Id != pv.Id)).Union(globalVariablesOld.Where(gv => package.GlobalVariables.All(v => v.Id != gv.Id))).ToList())
        {
            _manager.DeleteVariable(packageVariable);
            if (packageVariable.IsGlobal)
            {
                globalVariablesOld.Remove(packageVariable);
            }
        }
    }

    private void MapGlobalVariables(AmPackage package, List<Variable> globalVariables)
    {
        foreach (var amGlobalVariable in package.GlobalVariables)
        {
            // Each global variable is created with the package id as its parent, then filled from
            // the business object.
            var globalVariable = new Variable(package.Id);
            ObjectMapper.From(amGlobalVariable).To(globalVariable);
            globalVariables.Add(globalVariable);
        }
    }

    private void AddVariables(Package packageEntity, List<Variable> oldVariableList, List<Variable> globalVariables,
        List<Variable> globalVariablesOld)
    {
        // Private variables absent from the old list and globals absent from the old globals are
        // added. ToList is needed because non-global variables are removed from PrivateVariables
        // inside the loop.
        foreach (var variable in packageEntity.PrivateVariables.Where(pv => oldVariableList.All(v => pv.Id != v.Id))
                     .Union(globalVariables.Where(gv => globalVariablesOld.All(v => gv.Id != v.Id))).ToList())
        {
            if (!variable.IsGlobal)
                packageEntity.PrivateVariables.Remove(variable);

            _manager.AddVariable(variable);
        }
    }

    private void UpdateVariables(Package packageEntity, List<Variable> oldVariableList, List<Variable> globalVariables)
    {
        // Only private variables that were already stored are edited; new ones were handled by
        // AddVariables.
        foreach (var variable in packageEntity.PrivateVariables.Where(pv => oldVariableList.Any(v => pv.Id == v.Id)))
        {
            if (oldVariableList.Any(v => v.Id == variable.Id))
            {
                _manager.EditVariable(variable);
            }
        }

        UpdateGlobalVariables(globalVariables.ToList());
    }

    private void UpdateGlobalVariables(List<Variable> globalVariables)
    {
        // Every global mapped from the business object is edited, including any that AddVariables
        // has just added.
        foreach (var globalVariable in globalVariables)
        {
            _manager.EditVariable(globalVariable);
        }
    }

    public AmLockableLightweightObject GetPackageLightweight(Guid id)
    {
        var package = _manager.Environment.Packages.FirstOrDefault(p => p.Id == id);

        if (package == null)
        {
            return null;
        }

        // The parent is the package's category, with that category's own parent chain.
        return new AmLockableLightweightObject
        {
            Id = package.Id,
            Name = package.Name,
            Version = package.Version,
            Locked = _manager.AMFileLocker.IsLocked(id),
            Parent = package.PackageCategory == null ? null : GetPackageCategoryLightweight(package.PackageCategory.Id)
        };
    }

    public IEnumerable<AmLockableLightweightObject> GetAllPackagesLightweight()
    {
        return _manager.Environment.Packages.Select(p => GetPackageLightweight(p.Id));
    }

    public int GetPackageCount()
    {
        return _manager.Environment.Packages.Count;
    }

    public void SaveActionItems(Guid componentId)
    {
        _manager.EditActionItems(componentId);
    }

    public void ReplaceImportedVariables(AmActionItem actionItem, Guid targetPackageId)
    {
        var fActionItem = new ActionItem();
        ObjectMapper.From(actionItem).To(fActionItem);
        _manager.ReplaceImportedVariables(fActionItem, targetPackageId);
        ObjectMapper.From(fActionItem).To(actionItem);
    }

    public XDocument ReadExternalActions(string location)
    {
        XDocument document = null;
        // Reads <share>/<environmentId>/config/actions/<location>.xml. Returns null when the file
        // does not exist.
        var path =
            $"{_manager.AMFileShare}/{_manager.EnvironmentId}/config/actions/{location}.xml";

        if (File.Exists(path))
        {
            document = XDocument.Load(path);
        }

        return document;
    }

    public string GetExternalActionPath(string location, string filename)
    {
        // Builds the path only; whether the file exists is not checked.
        return System.IO.Path.Combine(
            $"{_manager.AMFileShare}/{_manager.EnvironmentId}/config/actions/{location}",
            filename);
    }

    #endregion

    #region Licensing

    public LicenseInfo GetLicenseInfo()
    {
        return _manager.LicenseManager.GetCurrentLicense();
    }

    public int GetGracePeriod()
    {
        return _manager.LicenseManager.GetCurrentGracePeriod();
    }

    #endregion

    #region Variable Filters

    public bool ValidateVariableFilter(AmVariableFilter varFilter)
    {
        // The business filter is mapped to an entity filter, and only the expression is checked.
        // Nothing is saved.
        var mVarFilter = new VariableFilter();
        ObjectMapper.From(varFilter).To(mVarFilter);

        return _manager.ValidateVariableFilterExpression(mVarFilter);
    }

    public void AddSettingFilter(Guid componentId, AmVariableFilter filter)
    {
        var mVarFilter = new VariableFilter();
        ObjectMapper.From(filter).To(mVarFilter);

        _manager.AddVariableFilter(componentId, mVarFilter);
    }

    public void RemoveSettingFilter(Guid componentId, AmVariableFilter variableFilter)
    {
        var mVarFilter = new VariableFilter();
        ObjectMapper.From(variableFilter).To(mVarFilter);

        _manager.DeleteVariableFilter(componentId, mVarFilter);
    }

    #endregion

    #region Filters

    public IEnumerable<Filter> GetFilters()
    {
        return _manager.Environment.Filters;
    }

    #endregion
    #region Computer

    public void UpdateComputer(AmComputer computer)
    {
        // The business object is mapped onto the computer entity the manager holds, and
        // EditComputer saves it by id.
        var originalComputer = EntityUtilities.GetComputer(computer.Id);
        ObjectMapper.From(computer).To(originalComputer);
        _manager.EditComputer(computer.Id);
    }

    public void DeleteComputer(Guid computerId)
    {
        _manager.DeleteComputer(computerId);
    }

    public void AddComputer(AmComputer computer)
    {
        var computerEntity = new Computer();
        ObjectMapper.From(computer).To(computerEntity);
        _manager.AddComputer(computerEntity);
    }

    public AmComputer GetComputer(Guid computerId)
    {
        var computerEntity = EntityUtilities.GetComputer(computerId);

        if(computerEntity == null)
        {
            return null;
        }

        var amComputer = AmComputer.NewAmComputer(_environmentId);
        ObjectMapper.From(computerEntity).To(amComputer);

        return amComputer;
    }

    public List<AmComputer> GetAllComputers()
    {
        // Every computer is mapped onto a new business object. No lock or status data is included.
        return _manager.Environment.Computers
            .Select(computerEntity =>
            {
                var amcomputer = AmComputer.NewAmComputer(_environmentId);
                ObjectMapper.From(computerEntity).To(amcomputer);
                return amcomputer;
            }).ToList();
    }
    #endregion

    #region Import

    public ImportInfo ReadImportManifest(string inputPath)
    {
        return _manager.ReadImportManifest(inputPath);
    }

    public ImportInfo ReadImportManifest(AmImportInfo importInfo)
    {
        return _manager.ReadImportManifest(importInfo);
    }

    public ImportedFile ImportFile(string localFilePath, string extensionFilter, Guid packageGuid,
        Guid fileId)
    {
        // The path is taken relative to the temp folder. If localFilePath is rooted, Path.Combine
        // returns it unchanged.
        var fullPath = System.IO.Path.Combine(AmTemp.GetTempPath(), localFilePath);
        return _manager.ImportFile(fullPath, extensionFilter, packageGuid, fileId);
    }
    
    public ImportedFolder ImportFolder(string sourcePath, Guid packageGuid, Guid folderId)
    {
        return _manager.ImportFolder(sourcePath, packageGuid, folderId);
    }

    public void DeleteImportedFolder(ImportedFolder importedFolder)
    {
        _manager.DeleteImportedFolder(importedFolder);
    }
    
    public void DeleteImportedFile(ImportedFile importedFile)
    {
        _manager.DeleteImportedFile(importedFile);
    }

    public string GetImportedFilePath(ImportedFile file)
    {
        return _manager.Environment.GetImportedFilePath(file);
    }

    public string GetImportedFileSystemObjectPath(ImportedFileSystemObject fsObject)
    {
        // No existence check is made here. Any other type, including null, gives an empty string.
        if (fsObject is ImportedFile file)
        {
            return GetImportedFilePath(file);
        }

        if (fsObject is ImportedFolder folder)
        {
            return GetImportedFolderPath(folder);
        }

        return string.Empty;
    }

    public string GetImportedFolderPath(ImportedFolder folder)
    {
        return _manager.Environment.GetImportedFolderPath(folder);
    }

    public async Task<ImportInfo> ImportPackage(ImportActionCommonData importActionCommonData, ImportInfo manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        var amProgress = new AMProgress(progress);
        // Only the manifest's first package is imported, so the manifest needs at least one
        // package. The manifest passed in is returned unchanged.
        var package = manifest.Packages.FirstOrDefault();

        var fullPath = System.IO.Path.Combine(AmTemp.GetTempPath(), importActionCommonData.FileName);
        await _manager.ImportPackageAsync(fullPath, importActionCommonData.ExcludedFileNames, package.Package.Id.ToString(),
            Guid.Empty.ToString(),
            amProgress,
            cancellationToken, importActionCommonData.IncludeMedia, false);
        return manifest;
    }

    public async Task ImportLayer(ImportActionCommonData importActionCommonData, List<string> layerIds, List<string> packageIds, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        var amProgress = new AMProgress(progress);
        var fullPath = System.IO.Path.Combine(AmTemp.GetTempPath(), importActionCommonData.FileName);
        await _manager.ImportLayersAsync(fullPath, layerIds, packageIds, importActionCommonData.ExcludedFileNames, amProgress,
            cancellationToken, importActionCommonData.IncludeMedia, false);
    }

    public async Task ImportCollection(ImportActionCommonData importActionCommonData, ImportInfo manifest, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        var amProgress = new AMProgress(progress);
        var fullPath = System.IO.Path.Combine(AmTemp.GetTempPath(), importActionCommonData.FileName);
        // Only the manifest's first collection is imported, under its own id and parent id.
        var collection = manifest.Collections.FirstOrDefault();
        await _manager.ImportCollectionAsync(fullPath, collection.Id, collection.ParentId, null, null,
            importActionCommonData.ExcludedFileNames, amProgress,
            cancellationToken, importActionCommonData.IncludeMedia, false);
    }

    public async Task ImportRemoteExport(string archivePath, IProgress<IProgressInfo> progress, CancellationToken cancellationToken)
    {
        var amProgress = new AMProgress(progress);
        await _manager.ImportRemoteExport(archivePath, amProgress, cancellationToken);
    }

    public string GetImportedFileOrFolderPath(object value)
    {
        // Returns the resolved path only when the file or folder exists on disk. A missing item,
        // or a value of any other type, gives an empty string.
        switch (value)
        {
            case ImportedFile file:
            {
                var fullFilePath = GetImportedFilePath(file);
                return File.Exists(fullFilePath) ? fullFilePath : string.Empty;
            }
            case ImportedFolder folder:
            {
                var fullFilePath = GetImportedFolderPath(folder);
                return Directory.Exists(fullFilePath) ? fullFilePath : string.Empty;
            }
            default:
                return string.Empty;
        }
    }
    
    #endregion

    public List<AmMediaInfo> ReadAllMedia()
    {
        var mediaList = _manager.ReadMedia();
        var amMediaInfoList = new List<AmMediaInfo>();
        // Every media entry the manager reads is mapped onto a new business object.
        mediaList.ForEach(m =>
        {
            var amMediaInfo = AmMediaInfo.NewAmMediaInfo(_environmentId);
            ObjectMapper.From(m).To(amMediaInfo);
            amMediaInfoList.Add(amMediaInfo);
        });
        return amMediaInfoList;
    }


    public AmMediaInfo ReadMediaInfo(string mediaInfoXmlDir, bool readRevisions)
    {
        var mediaInfo = _manager.ReadMediaInfo(mediaInfoXmlDir, readRevisions);
        var amMediaInfo = AmMediaInfo.NewAmMediaInfo(_environmentId);

        //map mediaInfo into amMediaInfo
        ObjectMapper.From(mediaInfo).To(amMediaInfo);
        return amMediaInfo;
    }

    public string GetImportedMediaXmlPath(Guid mediaId)
    {
        return _manager.MediaPathResolver.GetImportedMediaXmlPath(mediaId);
    }

    public string GetMediaFolder()
    {
        return _manager.MediaPathResolver.MediaPath;
    }

    public string GetMediaFolder(AmMediaInfo mediaInfo, string pathToRevision)
    {
        var mInfo = new MediaInfo();
        ObjectMapper.From(mediaInfo).To(mInfo);
        return _manager.GetMediaFolder(mInfo, pathToRevision, true);
    }

    public string GetRevisionFolder(Guid mediaId, int revisionNo)
    {
        return _manager.GetRevisionFolder(mediaId, revisionNo);
    }

    public AmMediaInfo GetMedia(Guid mediaInfoId)
    {
        // The full media list is read on every call and searched by id. An unknown id returns
        // null.
        var mediaInfo = _manager.ReadMedia().FirstOrDefault(m => m.Id == mediaInfoId);
        if (mediaInfo == null)
        {
            return null;
        }

        var amMediaInfo = AmMediaInfo.NewAmMediaInfo(_environmentId);
        ObjectMapper.From(mediaInfo).To(amMediaInfo);
        return amMediaInfo;
    }

    public void DeleteMedia(Guid mediaInfoId)
    {
        // An unknown id is ignored, so nothing is deleted.
        var mediaInfo = _manager.ReadMedia().FirstOrDefault(m => m.Id == mediaInfoId);
        if (mediaInfo != null)
        {
            _manager.DeleteMedia(mediaInfo);
        }
    }

    public void AddMedia(AmMediaInfo amMediaInfo)
    {
        //check if this is a new media info (as oppossed to updating an old one)
        if (amMediaInfo.Revisions.Any())
        {
            //if its old updating
            amMediaInfo.Revisions.ForEach(r =>
            {
                // Each revision's content is added to the existing media id, and the revision is
                // then marked old.
                _manager.AddRevisionSynchronous(amMediaInfo.Id, r.RevisionContents.GetContent());
                r.MarkOld();
            });
            return;
        }

        //its a completely new media, and we have to create it, we dont have any revisions
        //target folder will be newly created
        var mediaInfo = new MediaInfo();
        ObjectMapper.From(amMediaInfo).To(mediaInfo);
        // A new media entry is created from the mapped object, with an empty string and false
        // passed to the manager.
        _manager.AddMediaSynchronous(mediaInfo, String.Empty, false);
    }

    public void UpdateMedia(AmMediaInfo amMediaInfo)
    {
        // The media record is updated first, then removed revisions are deleted, then each
        // revision's content is added and the revision marked old.
        var mediaInfo = new MediaInfo();
        ObjectMapper.From(amMediaInfo).To(mediaInfo);

        //save revisions to folder and xml
        _manager.UpdateMedia(mediaInfo);

        //upload the new revisions to the folder
        if (amMediaInfo.DeletedRevisions.Any())
        {
            amMediaInfo.DeletedRevisions.ForEach(r => { _manager.DeleteRevision(mediaInfo, r.RevisionNo); });
        }

        amMediaInfo.Revisions.ForEach(r =>
        {
            _manager.AddMediaSynchronous(mediaInfo, r.RevisionContents.GetContent());
            r.MarkOld();
        });
    }

    public string GetPackageMediaRevisionPath(MediaRevision revision)
    {
        return _manager.GetPackageMediaRevisionPath(revision);
    }

    #region UserTargeted Layer methods

    public AmUserTargetedLayer GetUserTargetedLayer(Guid utLayerId)
    {
        // Returns null for an unknown id. Otherwise the entity is mapped onto a new business
        // object.
        var userTargetedLayer = EntityUtilities.GetUserTargetedLayer(utLayerId);
        if (userTargetedLayer == null)
        {
            return null;
        }

        var amUserTargetedLayer = AmUserTargetedLayer.NewUserTargetedLayer(_environmentId);
        ObjectMapper.From(userTargetedLayer).To(amUserTargetedLayer);

        return amUserTargetedLayer;
    }
    
    public void DeleteUserTargetedLayer(Guid utLayerId)
    {
        _manager.DeleteUserTargetedLayer(utLayerId);
    }
    
    public void UpdateUserTargetedLayer(AmUserTargetedLayer uTlayer)
    {
        // Maps onto the entity the manager holds, and EditUserTargetedLayer saves it by id. A
        // missing layer throws.
        var origUTLayer = EntityUtilities.GetUserTargetedLayer(uTlayer.Id);
        if (origUTLayer == null)
        {
            throw new ObjectNotFoundException($"Can't update user targeted layer with id {uTlayer.Id} because it doesn't exist");
        }

        ObjectMapper.From(uTlayer).To(origUTLayer);
        _manager.EditUserTargetedLayer(uTlayer.Id);
    }
    
    public void AddUserTargetedLayer(AmUserTargetedLayer utLayer)
    {
        var fUtLayer = new UserTargetedLayer();
        ObjectMapper.From(utLayer).To(fUtLayer);
        _manager.AddUserTargetedLayer(fUtLayer);
    }

    #endregion

    #region Export Methods

    public async Task<byte[]> ExportAMData(Guid exportItemId, bool includeMedia)
    {
        // This overload returns the exported data as bytes. The one below reports progress and can
        // be cancelled.
        return await ExportUtilities.ExportAMData(exportItemId, includeMedia, _manager);
    }

    public Task<string> ExportAMData(Guid exportItemId, bool includeMedia, IProgress<ProgressInfo> progress, CancellationToken cancellationToken, string filenameIdentifier = "")
    {
        return ExportUtilities.ExportAMData(exportItemId, includeMedia, _manager, progress, cancellationToken, filenameIdentifier);
    }

    public async Task MoveFilesTask(string sourceFile, string destination, Action<ProgressInfo> handler,
        CancellationToken cancellationToken)
    {
        // The source is taken relative to the temp folder, as in the import methods.
        var sourceFilePath = System.IO.Path.Combine(AmTemp.GetTempPath(), sourceFile);
        await _manager.MoveFilesTask(sourceFilePath, destination, handler, cancellationToken);
    }

    #endregion

    #region Auditing

    public List<AuditingRecord> ReadAuditingRecords()
    {
        return _manager.ReadAuditingRecords();
    }

    /// <summary>
    /// When the caller leaves out environmentUser, the Optional attribute passes null for it.
    /// </summary>
    public void AddAuditingRecord(Guid objectId, string objectName, string objectType,
        ChangeType changeType, [Optional] string environmentUser)
    {
        _manager.AddAuditingRecord(objectId, objectName, objectType, changeType, environmentUser);
    }

    public void DeleteAllAuditingRecords()
    {
        _manager.DeleteAllAuditingRecords();
    }

    #endregion

    #region Action Item Template methods
    public AmActionItemTemplate GetActionItemTemplate(Guid templateId)
    {
        // The template is found by id among the environment's templates and mapped onto a new
        // business object.
        var template = _manager.Environment.ActionItemTemplates.FirstOrDefault(t => t.Id == templateId);
        var amTemplate = AmActionItemTemplate.NewActionItemTemplate();
        ObjectMapper.From(template).To(amTemplate);
        return amTemplate;
    }

    public IEnumerable<AmActionItemTemplate> GetActionItemTemplates()
    {
        // Lazy: each enumeration builds new template objects again.
        return _manager.Environment.ActionItemTemplates.Select(t =>
        {
            var amTemplate = AmActionItemTemplate.NewActionItemTemplate();
            ObjectMapper.From(t).To(amTemplate);
            return amTemplate;
        });
    }

    #endregion

    #region Domain Items

    public IList<IDomainItem> GetAllDomainItems()
    {
        // A new DomainItemHandler is created on each call, so nothing is cached between calls.
        var domainItemHandler = new DomainItemHandler(_manager);
        return domainItemHandler.GetAllDomainItems();
    }
    
    public IList<IDomainItem> GetDomainItemsOfType<T>()
    {
        var domainItemHandler = new DomainItemHandler(_manager);
        return domainItemHandler.GetDomainItems<T>();
    }

    #endregion

    #region Plugin Methods

    public List<AmPlugin> GetPlugins()
    {
        // Each plugin is loaded in full through GetPlugin, including its icon and its variables.
        return _manager.Environment.Plugins.Select(p => GetPlugin(p.Id)).ToList();
    }

    #endregion

    #region Licensing

    public LicenseCheckResponse CheckLicense()
    {
        // The license is assumed valid unless an AmLicenseException occurs, in which case its
        // message is recorded. Exceptions of other types reach the caller.
        var response = new LicenseCheckResponse {LicenseIsValid = true};
        try
        {
            _manager.LicenseManager.CheckLicense();

        }
        catch (AmLicenseException le)
        {
            response.LicenseIsValid = false;
            response.LicenseErrorMessage = le.Message;

        }

        return response;
    }

    public Credentials GetCredentials()
    {
        return _manager.Environment.ServiceAccount;
    }

    #endregion

    public void SetCurrentDatamanagerUser(string username)
    {
        // This changes the manager's current user only. The static EnvironmentUser used to build
        // managers stays the same.
        _manager.EnvironmentUser.SetUsername(username);
    }

    public void ResetCurrentDatamanagerUserToDefault()
    {
        _manager.EnvironmentUser.ResetToDefault();
    }

    #region Notification methods

    public void SaveNotificationToXml(INotificationAction notificationAction)
    {
        _manager.SaveNotificationToXml(notificationAction);
    }

    public List<INotificationAction> ReadNotificationFiles()
    {
        return _manager.ReadNotificationFiles();
    }
    
    public void EditFileAsRead(INotificationAction notificationAction)
    {
        _manager.EditFileAsRead(notificationAction);
    }
    
    public void DeleteNofiticationFiles()
    {
        _manager.DeleteNofiticationFiles();
    }
    
    #endregion

    public void CopyAmObject(IAMObject amObject, string nameOfCopy, Guid idOfCopy, params object[] parameters)
    {
        _manager.CopyAmObject(amObject, nameOfCopy, idOfCopy, parameters);
    }
    
    public async Task CopyAmObjectTask(IAMObject amObject, string nameOfCopy, Guid idOfCopy, AMProgress amProgress, CancellationToken cancellationToken, params object[] parameters)
    {
        await _manager.CopyAmObjecTask(amObject, nameOfCopy, idOfCopy, amProgress, cancellationToken, parameters);
    }

    #region Tenant dashboard

    public List<TenantDashboardObject> GetEnvironmentObjects()
    {
        // Results come in this order: collections, then layers, then packages. Each is tagged with
        // its type name.
        var collections = _manager.Environment.Collections.Select(c =>
            TenantDashboardObject.ToTenantDashboardObject("Collection", c.Name, c.Id, c.Metadata, c.Version));
        var layers = _manager.Environment.Layers.Select(l =>
            TenantDashboardObject.ToTenantDashboardObject("Layer", l.Name, l.Id, l.Metadata, l.Version));
        var packages = _manager.Environment.Packages.Select(p =>
            TenantDashboardObject.ToTenantDashboardObject("Package", p.Name, p.Id, p.Metadata, p.Version));

        return new[] {collections, layers, packages}.SelectMany(x => x).ToList();
    }

    #endregion

    public string GetEnvironmentName()
    {
        return _manager.Environment.Name;
    }

    public Environment GetEnvironment()
    {
        return _manager.Environment;
    }
}
