/*
 * Loads one environment from its folder on the central share into an in-memory Environment and
 * writes it back piece by piece. The constructor reads the whole environment once: a header from
 * environment.xml, then the objects of each config folder. Files that fail to parse are recorded
 * in CorruptedXmlFiles instead of stopping the load, and LinkReferences finally turns the ids
 * objects keep into object links. The AI files of a package and the variables.xml of a package or
 * plugin are not read at construction; ReadActionItems and ReadPrivateVariables load them. The
 * other parts of the class change the lists, then use the write helpers and Audit here.
 */
using BraviDor.Data.Auditing;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.ErrorHandling;
using BraviDor.Data.FileLocking;
using BraviDor.Data.Managers;
using BraviDor.Data.Notification;
using BraviDor.Data.Types;
using BraviDor.Data.Utilities;
using BraviDor.Data.XmlPersistor.Utilities.Media;
using BraviDor.Licensing.AMLicenseReader;

namespace BraviDor.Data;

/// <summary>Reads and writes the XML files of one environment on the central share.</summary>
public partial class DataManager
{
    /// <summary>The folders of an environment, created by <see cref="CheckFilesStructure"/> when missing.</summary>
    private static readonly string[] EnvironmentFolders =
    {
        "config/packages", "config/plugins", "config/layers", "config/collections", "config/categories",
        "config/computers", "config/usertargetedlayers", "config/eventmaps", "config/actiontemplates",
        "config/actions", "config/files", "monitoring/systems", "maintenance", "locks", "auditing", "notifications"
    };

    #region Constructor

    /// <summary>
    /// EnvironmentPath is built from AMFileShare and EnvironmentId, so both are set before the
    /// locker. ReadEnvironment runs last because it needs all of them.
    /// </summary>
    public DataManager(Guid environmentId, string environmentUser)
    {
        EnvironmentId = environmentId;
        AMFileShare = Registry.GetCentralPath();
        EnvironmentUser = new EnvironmentUser(environmentUser);
        AMFileLocker = new AMFileLocker(Path.Combine(EnvironmentPath, "locks"), EnvironmentUser);
        LicenseManager = new LicenseManager();
        MediaPathResolver = new MediaPathResolver(AMFileShare);
        ReadEnvironment();
    }

    #endregion

    #region Properties

    public Guid EnvironmentId { get; }

    /// <summary>The central share that holds every environment.</summary>
    public string AMFileShare { get; }

    public Environment Environment { get; private set; }

    public EnvironmentUser EnvironmentUser { get; }

    /// <summary>The files that failed to load.</summary>
    public List<CorruptedXml> CorruptedXmlFiles { get; } = new();

    public AMFileLocker AMFileLocker { get; }

    public LicenseManager LicenseManager { get; }

    /// <summary>
    /// config and the other environment folders lie under &lt;share&gt;/&lt;environment id&gt;.
    /// </summary>
    private string EnvironmentPath => Path.Combine(AMFileShare, EnvironmentId.ToString());

    private string ConfigPath => Path.Combine(EnvironmentPath, "config");

    #endregion

    #region Reading

    private void ReadEnvironment()
    {
        // The header is read with FileUtilities.ReadXml directly, not TryReadXml, so its failure
        // is never turned into a CorruptedXml entry.
        var header = FileUtilities.ReadXml<Entities.Environment>(Path.Combine(ConfigPath, "environment.xml"));
        Environment = new Environment
        {
            Id = EnvironmentId,
            Name = header.Name,
            Prefix = header.Prefix,
            ServiceAccount = header.ServiceAccount,
            Path = EnvironmentPath,
            PackageCategories = ReadObjects<PackageCategory>("categories"),
            Packages = ReadComponents<Package>("packages", "package.xml"),
            Plugins = ReadComponents<Plugin>("plugins", "plugin.xml"),
            Variables = ReadList<Variable>(Path.Combine(ConfigPath, "variables.xml")),
            Layers = ReadObjects<Layer>("layers"),
            Collections = ReadObjects<Collection>("collections"),
            Computers = ReadObjects<Computer>("computers"),
            UserTargetedLayers = ReadObjects<UserTargetedLayer>("usertargetedlayers"),
            EventMap = ReadObjects<EventMap>("eventmaps"),
            ActionItemTemplates = ReadObjects<ActionItemTemplate>("actiontemplates"),
            Filters = ReadList<Filter>(Path.Combine(ConfigPath, "filters.xml"))
        };

        // Icons are not read. Each event map gets the path eventmaps/<id>.png whether or not that
        // file exists.
        Environment.EventMap.ForEach(e => e.IconPath = Path.Combine(ConfigPath, "eventmaps", $"{e.Id}.png"));
        // A package whose package.xml still contains action items is flagged. EditActionItems
        // clears the flag after moving them to AI files.
        Environment.Packages.ForEach(p => p.ContainsOldFormatActionItems = p.ActionSets.Any(s => s.ActionItems.Any()));
        LinkVariableFilters(Environment.Variables);
        // LinkReferences runs only after every list of the environment has been assigned.
        LinkReferences();
    }

    /// <summary>Reads a file, or lists it as corrupted and returns the default when it fails to load.</summary>
    private T TryReadXml<T>(string path)
    {
        try
        {
            return FileUtilities.ReadXml<T>(path);
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException is caught, and its inner exception's message is kept
            // when there is one. Other exceptions propagate.
            CorruptedXmlFiles.Add(new CorruptedXml { Path = path, Message = e.InnerException?.Message ?? e.Message });
            // For reference types this returns null, which the callers filter out.
            return default;
        }
    }

    /// <summary>
    /// A missing file and an unreadable file both give an empty list; an unreadable one is also
    /// recorded as corrupted.
    /// </summary>
    private List<T> ReadList<T>(string path) =>
        System.IO.File.Exists(path) ? TryReadXml<List<T>>(path) ?? new List<T>() : new List<T>();

    /// <summary>Reads the objects of a config folder, one file each.</summary>
    private List<T> ReadObjects<T>(string folder)
    {
        var path = Path.Combine(ConfigPath, folder);
        // Files are read in name order and unreadable ones are left out, so the list order is the
        // same on each load.
        return Directory.Exists(path)
            ? Directory.GetFiles(path, "*.xml").OrderBy(f => f).Select(TryReadXml<T>).Where(o => o != null).ToList()
            : new List<T>();
    }

    /// <summary>Reads the packages or plugins of a config folder, one folder each.</summary>
    private List<T> ReadComponents<T>(string folder, string fileName) where T : Component
    {
        var components = new List<T>();
        var path = Path.Combine(ConfigPath, folder);
        if (!Directory.Exists(path))
        {
            return components;
        }

        // Subfolders are read in name order. A subfolder without the expected file is skipped
        // without being recorded, while one whose file fails to parse is recorded by TryReadXml.
        foreach (var directory in Directory.GetDirectories(path).OrderBy(d => d))
        {
            var filePath = Path.Combine(directory, fileName);
            var component = System.IO.File.Exists(filePath) ? TryReadXml<T>(filePath) : null;
            if (component != null)
            {
                // The folder actually read becomes Path, and later writes use it instead of
                // rebuilding it from the id.
                component.Path = directory;
                components.Add(component);
            }
        }

        return components;
    }

    /// <summary>Resolves the references between the objects of the environment, dropping those to missing objects.</summary>
    private void LinkReferences()
    {
        var environment = Environment;
        // The p != c check stops a category whose ParentId is its own id from becoming its own
        // parent. An unknown ParentId leaves Parent null.
        environment.PackageCategories.ForEach(c => c.Parent = environment.PackageCategories.FirstOrDefault(p => p.Id == c.ParentId && p != c));
        environment.Packages.ForEach(p => p.PackageCategory = environment.PackageCategories.FirstOrDefault(c => c.Id == p.PackageCategoryId));
        foreach (var layer in environment.Layers)
        {
            layer.Packages.ForEach(lp => lp.Package = environment.Packages.FirstOrDefault(p => p.Id == lp.PackageId));
            // Entries whose package no longer exists are removed in memory only; the layer's file
            // keeps them until the layer is written again.
            layer.Packages.RemoveAll(lp => lp.Package == null);
        }

        foreach (var collection in environment.Collections)
        {
            // Parent resolution follows the same rule as for categories: no self-parent, and null
            // for an unknown id.
            collection.Parent = environment.Collections.FirstOrDefault(c => c.Id == collection.ParentId && c != collection);
            collection.Layers.ForEach(cl => cl.Layer = environment.Layers.FirstOrDefault(l => l.Id == cl.LayerId));
            collection.Layers.RemoveAll(cl => cl.Layer == null);
            collection.Packages.ForEach(cp => cp.Package = environment.Packages.FirstOrDefault(p => p.Id == cp.PackageId));
            collection.Packages.RemoveAll(cp => cp.Package == null);
        }
    }

    private static void LinkVariableFilters(IEnumerable<Variable> variables)
    {
        foreach (var variable in variables)
        {
            variable.VariableFilters.ForEach(f => f.Variable = variable);
        }
    }

    /// <summary>
    /// Packages are searched before plugins, so an id found in both resolves to the package. The
    /// result is null when neither has the id.
    /// </summary>
    private Component GetComponent(Guid componentId) =>
        (Component)Environment.Packages.FirstOrDefault(p => p.Id == componentId) ?? Environment.Plugins.FirstOrDefault(p => p.Id == componentId);

    private static string GetActionItemsPath(Package package) => Path.Combine(package.Path, "AI");

    /// <summary>Reads the action items of a package from its AI folder into its action sets, in the order package.xml keeps.</summary>
    public void ReadActionItems(Guid packageId)
    {
        var package = Environment.Packages.First(p => p.Id == packageId);
        var path = GetActionItemsPath(package);
        if (!Directory.Exists(path))
        {
            return;
        }

        // Each item goes to the set named by its ActionSetId, and items of unknown sets are
        // skipped. Removing by id first lets a reread replace items already in memory instead of
        // doubling them. Afterwards each set is sorted by the position of the id in ActionItemIds.
        // An unlisted id gets -1 and sorts first, so with ids [B, A] and files A, B, X the order
        // is X, B, A.
        foreach (var actionItem in Directory.GetFiles(path, "*.xml").OrderBy(f => f).Select(TryReadXml<ActionItem>).Where(a => a != null))
        {
            var actionSet = package.ActionSets.FirstOrDefault(s => s.Id == actionItem.ActionSetId);
            if (actionSet == null)
            {
                continue;
            }

            LinkVariableFilters(actionItem.Variables);
            actionSet.ActionItems.RemoveAll(a => a.Id == actionItem.Id);
            actionSet.ActionItems.Add(actionItem);
        }

        package.ActionSets.ForEach(s => s.ActionItems = s.ActionItems.OrderBy(a => s.ActionItemIds.IndexOf(a.Id)).ToList());
    }

    /// <summary>Writes the action items of a package to its AI folder and the package without them.</summary>
    public void EditActionItems(Guid packageId)
    {
        var package = Environment.Packages.First(p => p.Id == packageId);
        var path = GetActionItemsPath(package);
        // Every current item is written first. AI files whose name matches no current item are
        // then deleted, so an item removed from its set in memory loses its file here.
        var actionItems = package.ActionSets.SelectMany(s => s.ActionItems).ToList();
        actionItems.ForEach(a => FileUtilities.WriteXml(Path.Combine(path, $"{a.Id}.xml"), a));
        if (Directory.Exists(path))
        {
            foreach (var file in Directory.GetFiles(path, "*.xml").Where(f => actionItems.All(a => $"{a.Id}.xml" != Path.GetFileName(f))))
            {
                FileUtilities.DeleteFile(file);
            }
        }

        // WriteComponent refreshes ActionItemIds from the non-empty sets, so package.xml lists the
        // same order as the files. The old-format flag is cleared only after all the writes.
        WriteComponent(package);
        package.ContainsOldFormatActionItems = false;
    }

    /// <summary>Reads the private variables of a package or plugin from its variables.xml.</summary>
    public void ReadPrivateVariables(Guid componentId)
    {
        var component = GetComponent(componentId);
        // The list is replaced, not merged, so private variables held only in memory are dropped.
        // A missing file gives an empty list.
        component.PrivateVariables = ReadList<Variable>(Path.Combine(component.Path, "variables.xml"));
        LinkVariableFilters(component.PrivateVariables);
    }

    #endregion

    #region Writing

    private void WriteComponent(Component component)
    {
        // A component without a Path is placed under config/plugins or config/packages according
        // to its type, in a folder named by its id.
        component.Path ??= Path.Combine(ConfigPath, component is Plugin ? "plugins" : "packages", component.Id.ToString());
        if (component is Package package)
        {
            // a package read without its action items (an import) keeps the order it was stored with
            package.ActionSets.Where(s => s.ActionItems.Any()).ToList().ForEach(s => s.ActionItemIds = s.ActionItems.Select(a => a.Id).ToList());
            // Each package keeps its data in package.xml; a plugin keeps its in plugin.xml.
            FileUtilities.WriteXml(Path.Combine(package.Path, "package.xml"), package);
        }
        else
        {
            FileUtilities.WriteXml(Path.Combine(component.Path, "plugin.xml"), (Plugin)component);
        }
    }

    /// <summary>
    /// The whole list is written, replacing the previous file.
    /// </summary>
    private void WritePrivateVariables(Component component) =>
        FileUtilities.WriteXml(Path.Combine(component.Path, "variables.xml"), component.PrivateVariables);

    private void WriteGlobalVariables() =>
        FileUtilities.WriteXml(Path.Combine(ConfigPath, "variables.xml"), Environment.Variables);

    private string GetObjectPath(string folder, Guid id) => Path.Combine(ConfigPath, folder, $"{id}.xml");

    private void WriteObject<T>(string folder, Guid id, T value) => FileUtilities.WriteXml(GetObjectPath(folder, id), value);

    private void DeleteObject(string folder, Guid id) => FileUtilities.DeleteFile(GetObjectPath(folder, id));

    /// <summary>
    /// The record uses the runtime type's name, e.g. Layer or Package, with an empty user.
    /// </summary>
    private void Audit(IAMObject amObject, ChangeType changeType) =>
        AddAuditingRecord(amObject.Id, amObject.Name, amObject.GetType().Name, changeType, "");

    #endregion

    #region Environment services

    /// <summary>Creates the folders of the environment that are missing.</summary>
    public void CheckFilesStructure()
    {
        foreach (var folder in EnvironmentFolders)
        {
            // CreateDirectory does nothing for folders that already exist, so this can run on an
            // existing environment.
            Directory.CreateDirectory(Path.Combine(EnvironmentPath, folder));
        }

        // media lies on the share itself, not inside the environment folder.
        Directory.CreateDirectory(Path.Combine(AMFileShare, "media"));
    }

    /// <summary>Drops the variable overrides whose collection or computer no longer exists, and saves.</summary>
    public void DeleteObsoleteOverrides()
    {
        // An override is obsolete only when its scope is Collection or Computer and no object of
        // that kind has its ScopeElementId. Overrides with any other scope are kept.
        bool IsObsolete(VariableOverride o) =>
            o.Scope == Scope.Collection && Environment.Collections.All(c => c.Id != o.ScopeElementId)
            || o.Scope == Scope.Computer && Environment.Computers.All(c => c.Id != o.ScopeElementId);

        // Summing the RemoveAll counts removes the overrides and tells whether any went, so a file
        // is rewritten only when it lost at least one.
        if (Environment.Variables.Sum(v => v.Overrides.RemoveAll(IsObsolete)) > 0)
        {
            WriteGlobalVariables();
        }

        foreach (var component in Environment.Packages.Concat<Component>(Environment.Plugins))
        {
            if (component.PrivateVariables.Sum(v => v.Overrides.RemoveAll(IsObsolete)) > 0)
            {
                WritePrivateVariables(component);
            }
        }
    }

    #endregion

    #region Auditing

    private string AuditingPath => Path.Combine(EnvironmentPath, "auditing", "auditing.xml");

    public List<AuditingRecord> ReadAuditingRecords() => ReadList<AuditingRecord>(AuditingPath);

    /// <summary>Adds an audit record; an empty user is the current environment user.</summary>
    public void AddAuditingRecord(Guid objectId, string objectName, string objectType, ChangeType changeType, string environmentUser)
    {
        // The whole file is read, appended to and rewritten for each record. A missing or
        // unreadable file starts a new list holding only this record.
        var records = ReadAuditingRecords();
        records.Add(new AuditingRecord
        {
            ObjectId = objectId,
            ObjectName = objectName,
            ObjectType = objectType,
            ChangeType = changeType,
            User = string.IsNullOrEmpty(environmentUser) ? EnvironmentUser.Name : environmentUser,
            Date = DateTime.Now
        });
        FileUtilities.WriteXml(AuditingPath, records);
    }

    public void DeleteAllAuditingRecords() => FileUtilities.DeleteFile(AuditingPath);

    #endregion

    #region Notifications

    private string NotificationsPath => Path.Combine(EnvironmentPath, "notifications");

    public void SaveNotificationToXml(INotificationAction notificationAction)
    {
        var notification = new NotificationAction();
        // ObjectMapper maps the interface onto a concrete NotificationAction, which is what gets
        // written. The file is named by the Id, so saving again overwrites the same notification.
        ObjectMapper.From(notificationAction).To(notification);
        FileUtilities.WriteXml(Path.Combine(NotificationsPath, $"{notification.Id}.xml"), notification);
    }

    /// <summary>
    /// Notifications are returned oldest first by Date. Unreadable files are recorded as corrupted
    /// and left out.
    /// </summary>
    public List<INotificationAction> ReadNotificationFiles() =>
        !Directory.Exists(NotificationsPath)
            ? new List<INotificationAction>()
            : Directory.GetFiles(NotificationsPath, "*.xml").Select(TryReadXml<NotificationAction>).Where(n => n != null)
                .OrderBy(n => n.Date).Cast<INotificationAction>().ToList();

    public void EditFileAsRead(INotificationAction notificationAction)
    {
        // The flag is set on the caller's object and then written to the notification's existing
        // file.
        notificationAction.IsRead = true;
        SaveNotificationToXml(notificationAction);
    }

    public void DeleteNofiticationFiles()
    {
        if (Directory.Exists(NotificationsPath))
        {
            // Only .xml files are deleted; the folder itself stays.
            Directory.GetFiles(NotificationsPath, "*.xml").ToList().ForEach(FileUtilities.DeleteFile);
        }
    }

    #endregion
}
