using BraviDor.Data;
using BraviDor.Data.XmlPersistor;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AM.Data.XmlPersistor.Tests;

/// <summary>A new central share in a temporary folder, set as AMCentralPath for one test.</summary>
public sealed class TestShare : IDisposable
{
    public TestShare()
    {
        System.Environment.SetEnvironmentVariable("AMCentralPath", Path);
        Directory.CreateDirectory(Path);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "am-test-" + Guid.NewGuid());

    /// <summary>Writes an environment header, as the DTAP level does, and returns the environment's id.</summary>
    public Guid AddEnvironment(string name = "Test", string prefix = "T")
    {
        var id = Guid.NewGuid();
        FileUtilities.WriteXml(System.IO.Path.Combine(Path, id.ToString(), "config", "environment.xml"),
            new BraviDor.Data.Entities.Environment { Id = id, Name = name, Prefix = prefix });
        return id;
    }

    /// <summary>Registers the environments of the share, as a caller starts the library, and returns the environment's repository.</summary>
    public EnvironmentXmlRepository Open(Guid environmentId)
    {
        var container = DataManagerContainer.CreateDataManagerContainer();
        container.RegisterExistingEnvironments();
        return (EnvironmentXmlRepository)container.GetById(environmentId).Repository;
    }

    /// <summary>Reads the environment from the share again, apart from the registered repository.</summary>
    public EnvironmentXmlRepository Reread(Guid environmentId) => EnvironmentXmlRepository.FromEnvironmentId(environmentId);

    public string EnvironmentFile(Guid environmentId, params string[] parts) =>
        System.IO.Path.Combine(new[] { Path, environmentId.ToString() }.Concat(parts).ToArray());

    public void Dispose() => Directory.Delete(Path, true);
}
