using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Domain.Persistence.Exceptions;
using BraviDor.Data.Types;

namespace AM.Data.XmlPersistor.Tests;

public class FoundationTests
{
    [Fact]
    public void ApplicationContextReturnsWhatWasRegisteredAndNullOtherwise()
    {
        var validation = new List<string>();
        ApplicationContext.Current.RegisterContext(validation);

        Assert.Same(validation, ApplicationContext.Current.GetContext<List<string>>());
        Assert.Null(ApplicationContext.Current.GetContext<FoundationTests>());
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
        Assert.Same(amVariable, Assert.Single(amVariable.VariableFilters).Variable);

        var back = new Package();
        ObjectMapper.From(amPackage).To(back);
        Assert.Equal(variable.ParentId, back.PrivateVariables[0].ParentId);
        Assert.Same(back.PrivateVariables[0], back.PrivateVariables[0].VariableFilters[0].Variable);
    }

    [Fact]
    public void ContainerRegistersFindsAndUnregistersManagers()
    {
        using var share = new TestShare();
        var container = DataManagerContainer.CreateDataManagerContainer();
        Assert.Equal("Default environment", container.GetById(Guid.Empty).EnvironmentName);
        Assert.IsType<DefaultAmDtapPersistor>(container.GetEnvironmentsRepository());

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
