// Shows how a caller starts the library: two environments in a DTAP chain on a central share.
using BraviDor.Data.Domain.Models.Environment;
using BraviDor.Data.XmlPersistor;

if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AMCentralPath")))
{
    // When AMCentralPath is unset or empty, it is set to a new temporary folder with the
    // am-example- prefix before the container is created.
    Environment.SetEnvironmentVariable("AMCentralPath", Directory.CreateTempSubdirectory("am-example-").FullName);
}

var container = DataManagerContainer.CreateDataManagerContainer();
var dtap = container.GetEnvironmentsRepository();

var chain = AmDtapChain.NewAmDtapChain();
chain.Id = Guid.NewGuid();
chain.Name = "Office";
dtap.AddDtapChain(chain);

foreach (var (name, prefix) in new[] { ("Test", "T"), ("Production", "P") })
{
    var environment = AmEnvironment.NewAmEnvironment();
    environment.Id = Guid.NewGuid();
    environment.Name = name;
    environment.Prefix = prefix;
    environment.SetParent(chain);
    dtap.AddEnvironment(environment);
}

// Runs after the chain and both environments have been added to the repository.
container.RegisterExistingEnvironments();

foreach (var environment in dtap.GetAllEnvironments())
{
    // The cast throws InvalidCastException if the registered repository is of any other type.
    var repository = (EnvironmentXmlRepository)container.GetById(environment.Id).Repository;
    // When the environment has no parent, chainName is null and prints as empty text.
    var chainName = dtap.GetEnvironment(environment.Id).Parent?.Name;
    Console.WriteLine($"{environment.Name} ({environment.Prefix}) in {chainName}: {repository.GetEnvironmentName()} at {repository.GetEnvironmentPath()}");
}
