/*
 * Exercises DtapXmlRepository, which keeps DTAP chains, environments, AM servers and maintenance
 * settings on the test share. Changes are made through one repository instance and are usually
 * read back through a new DtapXmlRepository. That way the assertions go through a second instance
 * rather than the one that made the change. Environments are tied to a chain through SetParent
 * before they are added.
 */
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Exceptions;
using BraviDor.Data.Configuration;
using BraviDor.Data.Domain.Models.Environment;
using BraviDor.Data.Types;
using BraviDor.Data.XmlPersistor.Dtap;

namespace AM.Data.XmlPersistor.Tests;

public class DtapTests
{
    /// <summary>
    /// The prefix is the first letter of the name, so "Test" gives "T". A given id replaces the
    /// random Guid.
    /// </summary>
    private static AmEnvironment NewEnvironment(string name, AmDtapChain chain = null, Guid? id = null)
    {
        var environment = AmEnvironment.NewAmEnvironment();
        (environment.Id, environment.Name, environment.Prefix) = (id ?? Guid.NewGuid(), name, name[..1]);
        environment.SetParent(chain);
        return environment;
    }

    /// <summary>
    /// Adds a chain with a new id and returns it, so tests can attach environments to it or read it
    /// back.
    /// </summary>
    private static AmDtapChain AddChain(DtapXmlRepository dtap)
    {
        var chain = AmDtapChain.NewAmDtapChain();
        (chain.Id, chain.Name) = (Guid.NewGuid(), "Office");
        dtap.AddDtapChain(chain);
        return chain;
    }

    [Fact]
    public void EnvironmentsAreAddedEditedRefreshedAndDeletedWithTheirChain()
    {
        using var share = new TestShare();
        var dtap = new DtapXmlRepository();
        var chain = AddChain(dtap);
        var test = NewEnvironment("Test", chain);
        dtap.AddEnvironment(test);
        // This second environment has a fixed id and no chain.
        dtap.AddEnvironment(NewEnvironment("Template", id: new Guid("5e0b8a4c-2f44-4c1e-9a7d-7a1f3c2b6d01")));

        // Adding an environment creates its packages folder in the environment's config area.
        Assert.True(Directory.Exists(share.ConfigFile(test.Id, "packages")));
        Assert.Equal("Office", dtap.GetEnvironment(test.Id).Parent.Name);
        // This instance counts both environments. A new repository asked with false lists only
        // Test and leaves out the fixed-id environment.
        Assert.Equal(2, dtap.GetAllEnvironments().Count);
        Assert.Equal("Test", Assert.Single(new DtapXmlRepository().GetAllEnvironments(false)).Name);
        // Prefixes are not made unique: "Test" and "Template" both take "T", and both entries are
        // returned.
        Assert.Equal(new[] { "T", "T" }, dtap.GetExistingEnvironmentsPrefixes());

        test.Name = "Testing";
        dtap.EditEnvironment(test);
        // Editing an environment also renames its entry inside its chain, as a new repository sees
        // it.
        Assert.Equal("Testing", new DtapXmlRepository().GetDtapChain(chain.Id).Environments.Single().Name);

        // The header file is changed on disk directly. RefreshEnvironment must then bring the new
        // description into this instance and into the chain's stored copy.
        var headerPath = share.ConfigFile(test.Id, "environment.xml");
        var header = FileUtilities.ReadXml<BraviDor.Data.Entities.Environment>(headerPath);
        header.Description = "changed on disk";
        FileUtilities.WriteXml(headerPath, header);
        dtap.RefreshEnvironment(test.Id);
        Assert.Equal("changed on disk", dtap.GetEnvironment(test.Id).Description);
        Assert.Equal("changed on disk", new DtapXmlRepository().GetDtapChain(chain.Id).Environments.Single().Description);

        // Deleting removes the whole environment folder and its entry in the chain.
        dtap.DeleteEnvironment(test.Id);
        Assert.False(Directory.Exists(share.EnvironmentFile(test.Id)));
        Assert.Empty(new DtapXmlRepository().GetDtapChain(chain.Id).Environments);
    }

    [Fact]
    public void ACloneCarriesTheOriginalsFilesUnderItsOwnIdAndName()
    {
        using var share = new TestShare();
        var dtap = new DtapXmlRepository();
        var original = NewEnvironment("Test");
        dtap.AddEnvironment(original);
        // Before the clone is added, the actions file exists only in the original's folder.
        System.IO.File.WriteAllText(share.ConfigFile(original.Id, "actions", "start.xml"), "<actions/>");

        var clone = NewEnvironment("Copy");
        // CloneDetails points at the original by id and name, and AddEnvironment copies the
        // original's files into the clone's folder.
        clone.CloneDetails = new CloneDetails { IsClone = true, OriginalObject = new AMObject(original.Id, original.Name) };
        dtap.AddEnvironment(clone);

        Assert.True(System.IO.File.Exists(share.ConfigFile(clone.Id, "actions", "start.xml")));
        // After the copy, the name read from the clone's folder is the clone's own, "Copy", not
        // the original's.
        Assert.Equal("Copy", share.Reread(clone.Id).GetEnvironmentName());
    }

    [Fact]
    public void DtapChainsAreKeptAndUnknownIdsThrow()
    {
        using var share = new TestShare();
        var dtap = new DtapXmlRepository();
        var chain = AddChain(dtap);
        var environment = NewEnvironment("Production", chain);
        dtap.AddEnvironment(environment);

        chain = dtap.GetDtapChain(chain.Id);
        chain.Name = "Office 365";
        dtap.EditDtapChain(chain);
        var read = new DtapXmlRepository();
        Assert.Equal("Office 365", Assert.Single(read.GetAllDtapChains()).Name);
        // The chain is found from the id of any environment in it.
        Assert.Equal(chain.Id, read.GetAmDtapChainByEnvironmentId(environment.Id).Id);
        Assert.Null(read.GetAmDtapChainByEnvironmentId(Guid.NewGuid()));
        // Unknown ids are handled differently by each call: GetAmDtapChainByEnvironmentId returns
        // null, while GetDtapChain and EditEnvironment throw ObjectNotFoundDataPortalException.
        Assert.Throws<ObjectNotFoundDataPortalException>(() => read.GetDtapChain(Guid.NewGuid()));
        Assert.Throws<ObjectNotFoundDataPortalException>(() => read.EditEnvironment(NewEnvironment("Unknown")));

        // Deleting the chain leaves an empty chain list for a new reader.
        read.DeleteDtapChain(chain.Id);
        Assert.Empty(new DtapXmlRepository().GetAllDtapChains());
    }

    [Fact]
    public void SettingsAndServersAreSaved()
    {
        using var share = new TestShare();
        var dtap = new DtapXmlRepository();
        // With nothing saved yet, log file maintenance reads as disabled instead of failing.
        Assert.False(dtap.GetLogFileMaintenanceSettings().Enabled);

        dtap.SaveLogFileMaintenanceSettings(new LogFileMaintenanceConfiguration { Enabled = true, RetentionDays = 30 });
        dtap.SaveDataHouseKeepingSettings(new DataHouseKeepingConfiguration { Enabled = true, RetentionDays = 90 });
        var server = new AmServer { Id = Guid.NewGuid(), Name = "AM01", Address = "am01.local" };
        dtap.AddAmServer(server);
        dtap.AddAmServer(new AmServer { Id = Guid.NewGuid(), Name = "AM02" });
        // The same server object is changed and passed to EditAmServer, and the new read below
        // shows only the new address.
        server.Address = "am01.corp";
        dtap.EditAmServer(server);
        // AM02 is deleted by the id looked up through GetAmServers, which leaves AM01 as the
        // single server.
        dtap.DeleteAmServer(dtap.GetAmServers().Single(s => s.Name == "AM02").Id);

        var read = new DtapXmlRepository();
        Assert.Equal(30, read.GetLogFileMaintenanceSettings().RetentionDays);
        Assert.Equal(90, read.GetDataHouseKeepingSettings().RetentionDays);
        Assert.Equal("am01.corp", Assert.Single(read.GetAmServers()).Address);
    }

    [Fact]
    public void DomainItemsGiveEnvironmentsTheirChainAsParent()
    {
        using var share = new TestShare();
        var dtap = new DtapXmlRepository();
        var chain = AddChain(dtap);
        var environment = NewEnvironment("Test", chain);
        dtap.AddEnvironment(environment);

        // Domain items cover environments and chains together, and each environment's item carries
        // its chain as Parent.
        var items = dtap.GetAllDomainItems();

        Assert.Equal(chain.Id, items.Single(i => i.BusinessItem.Id == environment.Id).Parent.Id);
        // Filtering by type returns one item for the single environment and one for the single
        // chain.
        Assert.Equal(environment.Id, Assert.Single(dtap.GetDomainItemsOfType<AmEnvironment>()).BusinessItem.Id);
        Assert.Equal(chain.Id, Assert.Single(dtap.GetDomainItemsOfType<AmDtapChain>()).BusinessItem.Id);
    }
}
