using BraviDor.Data;
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Domain.Persistence.Exceptions;
using BraviDor.Data.Types;
using BraviDor.Data.XmlPersistor;
using Xunit;

namespace AM.Data.XmlPersistor.Tests;

public class FoundationTests
{
    private class Unregistered
    {
    }

    [Fact]
    public void ApplicationContextReturnsWhatWasRegisteredAndNullOtherwise()
    {
        var validation = new List<string>();
        ApplicationContext.Current.RegisterContext(validation);

        Assert.Same(validation, ApplicationContext.Current.GetContext<List<string>>());
        Assert.Null(ApplicationContext.Current.GetContext<Unregistered>());
    }

    [Fact]
    public void MapperCopiesSameNamesRenamedPairsListsAndNestedObjects()
    {
        var category = new PackageCategory { Id = Guid.NewGuid(), Name = "Tools" };
        var variable = new Variable(Guid.NewGuid()) { Id = Guid.NewGuid(), Name = "Path", Value = "C:/", Type = typeof(string) };
        variable.VariableFilters.Add(new VariableFilter { Id = Guid.NewGuid(), Variable = variable, FilterExpression = "a" });
        var package = new Package
        {
            Id = Guid.NewGuid(), Name = "Office", Version = new AMVersion(3, "T"), PackageCategory = category,
            ActionSets = { new ActionSet { Id = Guid.NewGuid(), Name = "Install", ActionItems = { new ActionItem { Id = Guid.NewGuid() } } } },
            PrivateVariables = { variable }
        };

        var amPackage = AmPackage.NewPackage(Guid.Empty);
        ObjectMapper.From(package).To(amPackage);

        Assert.Equal(("Office", 3), (amPackage.Name, amPackage.Version.VersionNumber));
        Assert.Equal("Tools", amPackage.PackageCategory.Name);
        Assert.Equal(package.ActionSets[0].ActionItems[0].Id, Assert.Single(Assert.Single(amPackage.AllActionSets).ActionItems).Id);
        var amVariable = Assert.Single(amPackage.PrivateVariables);
        Assert.Equal((variable.ParentId, typeof(string), (object)"C:/"), (amVariable.OriginId, amVariable.Type, amVariable.Value));
        Assert.Same(amPackage, amVariable.Parent);
        // the filter's back reference maps to the same target variable
        Assert.Same(amVariable, Assert.Single(amVariable.VariableFilters).Variable);

        var back = new Package();
        ObjectMapper.From(amPackage).To(back);
        Assert.Equal(variable.ParentId, back.PrivateVariables[0].ParentId);
        Assert.Equal(package.ActionSets[0].Id, back.ActionSets[0].Id);
        Assert.Same(back.PrivateVariables[0], back.PrivateVariables[0].VariableFilters[0].Variable);
    }

    [Fact]
    public void MapperRenamesCollectionAndLayerMembersAndMapsAnObjectMetTwiceOnce()
    {
        var package = new Package { Id = Guid.NewGuid(), Name = "P" };
        var layer = new Layer { Id = Guid.NewGuid(), Packages = { new LayerPackage { Package = package } } };
        var collection = new Collection
        {
            Id = Guid.NewGuid(), Layers = { new CollectionLayer { Layer = layer } }, Packages = { new CollectionPackage { Package = package } }
        };

        var amCollection = AmCollection.NewCollection(Guid.Empty);
        ObjectMapper.From(collection).To(amCollection);

        var amLayer = Assert.Single(amCollection.CollectionLayers).Layer;
        Assert.Equal(layer.Id, amLayer.Id);
        Assert.Same(amCollection.CollectionPackages[0].Package, Assert.Single(amLayer.LayerPackages).Package);
    }

    [Fact]
    public void ContainerRegistersFindsAndUnregistersManagers()
    {
        var container = DataManagerContainer.CreateDataManagerContainer();
        Assert.Equal("Default environment", container.GetById(Guid.Empty).EnvironmentName);

        var id = Guid.NewGuid();
        var (oldName, name) = ($"Old {id}", $"Acceptance {id}");
        container.Register(EnvironmentManager.GetEnvironmentManager(new AMObject(id, oldName), new DefaultAMPersistor()));
        container.Register(EnvironmentManager.GetEnvironmentManager(new AMObject(id, name), new DefaultAMPersistor()));

        Assert.Equal(name, container.GetById(id).EnvironmentName);
        Assert.Equal(id, container.GetByName(name).EnvironmentId);
        Assert.NotEqual(Guid.Empty, container.Current.EnvironmentId);
        Assert.Throws<EnvironmentDoesntExistException>(() => container.GetByName(oldName));

        container.Unregister(id);
        var error = Assert.Throws<EnvironmentDoesntExistException>(() => container.GetById(id));
        Assert.Equal("Environment with the specified Id isn't registered.", error.Message);
    }
}
