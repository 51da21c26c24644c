/*
 * Checks two process-wide registries. ApplicationContext hands back a registered object by its
 * type. The DataManagerContainer maps environment ids and names to environment managers and also
 * exposes a default environment and repository.
 */
using BraviDor.Data.BusinessObjects.Dependencies;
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

        // Lookup is by type: List<string> finds the registered list, and a type that was never
        // registered gives null.
        Assert.Same(validation, ApplicationContext.Current.GetContext<List<string>>());
        Assert.Null(ApplicationContext.Current.GetContext<FoundationTests>());
    }

    [Fact]
    public void ContainerRegistersFindsAndUnregistersManagers()
    {
        using var share = new TestShare();
        var container = DataManagerContainer.CreateDataManagerContainer();
        // A new container already answers for Guid.Empty with the default environment.
        Assert.Equal("Default environment", container.GetById(Guid.Empty).EnvironmentName);
        Assert.IsType<DefaultAmDtapPersistor>(container.GetEnvironmentsRepository());

        var id = Guid.NewGuid();
        var (oldName, name) = ($"Old {id}", $"Acceptance {id}");
        container.Register(EnvironmentManager.GetEnvironmentManager(new AMObject(id, oldName), new DefaultAMPersistor()));
        // Registering the same id again replaces the first manager: the new name is found by id
        // and by name, and the old name throws.
        container.Register(EnvironmentManager.GetEnvironmentManager(new AMObject(id, name), new DefaultAMPersistor()));

        Assert.Equal(name, container.GetById(id).EnvironmentName);
        Assert.Equal(id, container.GetByName(name).EnvironmentId);
        Assert.NotEqual(Guid.Empty, container.Current.EnvironmentId);
        Assert.Throws<EnvironmentDoesntExistException>(() => container.GetByName(oldName));

        // After Unregister, the id lookup throws with the message checked below.
        container.Unregister(id);
        var error = Assert.Throws<EnvironmentDoesntExistException>(() => container.GetById(id));
        Assert.Equal("Environment with the specified Id isn't registered.", error.Message);
    }
}
