/*
 * Gives each test an empty central share in a temporary folder, pointed to by the process-wide
 * AMCentralPath variable, with helpers that write environment files, open a registered repository
 * and read the environment back through a separate one. Because that variable is shared by the
 * whole process, test parallelization is switched off for the assembly.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AM.Data.XmlPersistor.Tests;

/// <summary>A new central share in a temporary folder, set as AMCentralPath for one test.</summary>
public sealed class TestShare : IDisposable
{
    public TestShare()
    {
        // The Path initializer has already run, so the variable points at this share's own folder
        // before any repository is opened.
        System.Environment.SetEnvironmentVariable("AMCentralPath", Path);
        Directory.CreateDirectory(Path);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "am-test-" + Guid.NewGuid());

    /// <summary>Writes an environment header and returns its id.</summary>
    public Guid AddEnvironment(string name = "Test", string prefix = "T")
    {
        var id = Guid.NewGuid();
        FileUtilities.WriteXml(System.IO.Path.Combine(Path, id.ToString(), "config", "environment.xml"),
            new BraviDor.Data.Entities.Environment { Id = id, Name = name, Prefix = prefix });
        return id;
    }

    /// <summary>Registers the environments as a caller does and returns the environment's repository.</summary>
    public EnvironmentXmlRepository Open(Guid environmentId)
    {
        // Builds a new container on each call, so environments are registered from what is on disk
        // at that moment.
        var container = DataManagerContainer.CreateDataManagerContainer();
        container.RegisterExistingEnvironments();
        return (EnvironmentXmlRepository)container.GetById(environmentId).Repository;
    }

    /// <summary>Reads the environment again, apart from the registered repository.</summary>
    public EnvironmentXmlRepository Reread(Guid environmentId) => EnvironmentXmlRepository.FromEnvironmentId(environmentId);

    public string EnvironmentFile(Guid environmentId, params string[] parts) =>
        System.IO.Path.Combine(new[] { Path, environmentId.ToString() }.Concat(parts).ToArray());

    /// <summary>
    /// Same as EnvironmentFile with "config" inserted as the first folder.
    /// </summary>
    public string ConfigFile(Guid environmentId, params string[] parts) => EnvironmentFile(environmentId, parts.Prepend("config").ToArray());

    public static AmLayer AddLayer(EnvironmentXmlRepository repo, Guid environmentId, string name, params AmPackage[] packages)
    {
        var layer = AmLayer.NewLayer(environmentId);
        (layer.Id, layer.Name) = (Guid.NewGuid(), name);
        // Each package becomes its own layer-package link, in the order given; with no packages
        // the layer has none.
        layer.LayerPackages.AddRange(packages.Select(p => new AmLayerPackage { Package = p }));
        repo.AddLayer(layer);
        return layer;
    }

    public static AmCollection AddCollection(EnvironmentXmlRepository repo, Guid environmentId, string name, Guid parentId, params AmLayer[] layers)
    {
        var collection = AmCollection.NewCollection(environmentId);
        (collection.Id, collection.Name, collection.ParentId) = (Guid.NewGuid(), name, parentId);
        collection.CollectionLayers.AddRange(layers.Select(l => new AmCollectionLayer { Layer = l }));
        repo.AddCollection(collection);
        return collection;
    }

    /// <summary>
    /// Removes the folder and everything tests wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Records each report at once, unlike Progress&lt;T&gt;.</summary>
public sealed class RecordingProgress : IProgress<ProgressInfo>
{
    public List<ProgressInfo> Reports { get; } = new();

    public Action OnReport { get; set; }

    public void Report(ProgressInfo value)
    {
        // The report is stored before OnReport runs, so the callback already sees it in Reports.
        Reports.Add(value);
        OnReport?.Invoke();
    }
}
