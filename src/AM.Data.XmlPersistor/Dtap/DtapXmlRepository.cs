using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.BusinessObjects.Exceptions;
using BraviDor.Data.Configuration;
using BraviDor.Data.Domain.Models.Environment;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.XmlPersistor.Dtap.Utilities;
using EnvironmentDataManager = AM.Data.Manager.Environments.EnvironmentDataManager;
using BusinessObjectsMapper = BraviDor.Data.BusinessObjects.Mapper;

namespace BraviDor.Data.XmlPersistor.Dtap
{
    ///<summary>
    ///Handles the Crud functions to the xml files where the DtapChain/environment configuration is stored
    /// </summary>
    public class DtapXmlRepository : IAmDtapRepository
    {
        private readonly EnvironmentDataManager _manager;

        public DtapXmlRepository()
        {
            _manager = new EnvironmentDataManager();
        }

        /// <param name="amEnvironment">Environment</param>
        public void AddEnvironment(AmEnvironment amEnvironment)
        {
            var environment = new Entities.Environment();
            BusinessObjectsMapper.ObjectMapper.From(amEnvironment).To(environment);

            var cloneDetails = amEnvironment.CloneDetails;
            // A clone takes the original environment's id together with the new entity instead of
            // being added directly. A null CloneDetails, or one with IsClone false, falls through
            // to a plain add.
            if (cloneDetails is { IsClone: true })
            {
                _manager.CopyEnvironmentFiles(cloneDetails.OriginalObject.Id, environment);
            }
            else
            {
                _manager.AddEnvironment(environment);
            }

            // This runs after the environment is stored. If no chain has the parent id,
            // GetDtapChain throws, and the new environment stays saved but unassigned.
            if (amEnvironment.Parent is not null)
                AssignCopiedEnvironmentToDtap(amEnvironment.Parent.Id, amEnvironment);
        }

        /// <summary>
        /// Edit an Environment
        /// </summary>
        /// <param name="amEnvironment">The environment that is going to be updated.</param>
        public void EditEnvironment(AmEnvironment amEnvironment)
        {
            var environment = _manager.Environments.FirstOrDefault(e => e.Id == amEnvironment.Id);
            if (environment is null)
                throw new ObjectNotFoundDataPortalException();

            // _manager.EditEnvironment receives only the id, so the changes must already be mapped
            // onto the entity held in _manager.Environments before it is called.
            BusinessObjectsMapper.ObjectMapper.From(amEnvironment).To(environment);
            _manager.EditEnvironment(amEnvironment.Id);

            // The chain file keeps its own first-level copy of each environment, so an edit must
            // also be mapped into the chain and the chain rewritten. First is used because this
            // chain was found by containing this id.
            var amDtapChain = GetAmDtapChainByEnvironmentId(amEnvironment.Id);

            //Update The DTapChainFile (this is overhead to make a DTapChain argh.)
            if (amDtapChain is not null)
            {
                //map all environments (first level only)
                var chainEnvironment = amDtapChain.Environments.First(e => e.Id == amEnvironment.Id);
                BusinessObjectsMapper.ObjectMapper.From(amEnvironment).To(chainEnvironment);

                EditDtapChain(amDtapChain);
            }
        }

        /// <summary>
        /// Get an environment
        /// </summary>
        /// <param name="id">The id of the environment</param>
        /// <returns>AmEnvironment</returns>
        public AmEnvironment GetEnvironment(Guid id)
        {
            var environment = _manager.Environments.FirstOrDefault(e => e.Id == id);
            if (environment is null)
                throw new ObjectNotFoundDataPortalException();

            //Convert the values to the main domain value.
            var amEnvironment = AmEnvironment.NewAmEnvironment();
            BusinessObjectsMapper.ObjectMapper.From(environment).To(amEnvironment);

            //The environment should have a reference to the dtap chain
            amEnvironment.SetParent(GetAmDtapChainByEnvironmentId(environment.Id));
            return amEnvironment;
        }

        /// <summary>
        /// Get all environments
        /// </summary>
        /// <returns>List of AmEnvironment</returns>
        public List<AmEnvironment> GetAllEnvironments()
        {
            return GetAllEnvironments(includeTemplates: true);
        }

        public List<AmEnvironment> GetAllEnvironments(bool includeTemplates)
        {
            var environments = new List<AmEnvironment>();
            IEnumerable<Entities.Environment> allEnvironments = _manager.Environments;
            if (!includeTemplates)
                allEnvironments = allEnvironments.Where(e => !AmEnvironment.IsTemplateEnvironmentGuid(e.Id.ToString()));

            foreach (var environment in allEnvironments)
            {
                //Convert the values to the main domain value.
                var amEnvironment = AmEnvironment.NewAmEnvironment();
                BusinessObjectsMapper.ObjectMapper.From(environment).To(amEnvironment);
                // Unlike GetEnvironment, this sets EnvironmentInfo but no parent chain.
                amEnvironment.EnvironmentInfo = new IdObject(amEnvironment.Id);
                environments.Add(amEnvironment);
            }

            return environments;
        }

        /// <summary>
        /// Deletes an Environment without returning it
        /// </summary>
        /// <param name="id">The unique identifier for the environment.</param>
        public void DeleteEnvironment(Guid id)
        {
            // The chain lookup below reads _manager.DtapChains, which still lists this id until
            // EditDtapChain rewrites the chain. The environment is therefore removed first and its
            // chain reference afterwards.
            _manager.DeleteEnvironment(id);

            //also delete reference in the dtaps
            var dtapChain = GetAmDtapChainByEnvironmentId(id);
            if (dtapChain is not null)
            {
                dtapChain.Environments.Remove(id);
                EditDtapChain(dtapChain);
            }
        }

        /// <summary>
        /// Refresh an environment based on its environment id
        /// This is mainly used for refreshing the version number of an environment
        /// </summary>
        public void RefreshEnvironment(Guid environmentId)
        {
            var amDtap = GetAmDtapChainByEnvironmentId(environmentId);
            // Guid.Empty is passed when the environment belongs to no chain.
            _manager.RefreshEnvironment(environmentId, amDtap != null ? amDtap.Id : Guid.Empty);
        }

        public List<string> GetExistingEnvironmentsPrefixes()
        {
            // Returns one entry per environment, templates included, with duplicates kept.
            return _manager.Environments.Select(e => e.Prefix).ToList();
        }

        /// <summary>
        /// Adds the DTAP Chain.
        /// </summary>
        /// <param name="dtapChain">The DTAP chain.</param>
        public void AddDtapChain(AmDtapChain dtapChain)
        {
            var newDtapChain = new DtapChain();
            BusinessObjectsMapper.ObjectMapper.From(dtapChain).To(newDtapChain);
            _manager.AddDtapChain(newDtapChain);
        }

        /// <summary>
        /// Edits the DTAP Chain.
        /// </summary>
        /// <param name="dtapChain">The DTAP chain.</param>
        public void EditDtapChain(AmDtapChain dtapChain)
        {
            var dtapChainToUpdate = _manager.DtapChains.FirstOrDefault(d => d.Id == dtapChain.Id);
            if (dtapChainToUpdate is null)
                throw new ObjectNotFoundDataPortalException();

            // Same order as EditEnvironment: map onto the held entity first, then persist by id.
            BusinessObjectsMapper.ObjectMapper.From(dtapChain).To(dtapChainToUpdate);
            _manager.EditDtapChain(dtapChain.Id);
        }

        /// <summary>
        /// Gets the DTAP Chain by id.
        /// </summary>
        /// <param name="id">The id to retrieve by.</param>
        /// <returns>A DTAP Chain.</returns>
        public AmDtapChain GetDtapChain(Guid id)
        {
            var dtapChain = _manager.DtapChains.FirstOrDefault(d => d.Id == id);
            if (dtapChain is null)
                throw new ObjectNotFoundDataPortalException();

            var amDtapChain = AmDtapChain.NewAmDtapChain();
            BusinessObjectsMapper.ObjectMapper.From(dtapChain).To(amDtapChain);

            return amDtapChain;
        }

        /// <summary>
        /// Gets the DTAP Chain that contains the environment.
        /// </summary>
        /// <param name="id">The id of the environment.</param>
        /// <returns>A DTAP Chain.</returns>
        public AmDtapChain GetAmDtapChainByEnvironmentId(Guid id)
        {
            // The first chain that lists the id wins. The match is then loaded again through
            // GetDtapChain, so each hit costs a second scan of the chains.
            foreach (var chain in _manager.DtapChains)
            {
                if (chain.Environments.Any(e => e.Id == id))
                {
                    return GetDtapChain(chain.Id);
                }
            }

            // Null means the environment is in no chain. Every caller in this class checks for it.
            return null;
        }

        /// <summary>
        /// Deletes the DTAP Chain without returning it.
        /// </summary>
        /// <param name="id">The unique identifier for the DTAP Chain.</param>
        public void DeleteDtapChain(Guid id)
        {
            _manager.DeleteDtapChain(id);
        }

        /// <summary>
        /// Gets all the DTAP Chains.
        /// </summary>
        /// <returns>A list of DTAP chains.</returns>
        public List<AmDtapChain> GetAllDtapChains()
        {
            var amDtapChains = new List<AmDtapChain>();

            // Each chain is looked up again by id, so the cost grows with the square of the number
            // of chains.
            _manager.DtapChains.ForEach(a => amDtapChains.Add(GetDtapChain(a.Id)));
            return amDtapChains;
        }

        public LogFileMaintenanceConfiguration GetLogFileMaintenanceSettings()
        {
            return _manager.GetLogFileMaintenanceSettings();
        }

        public void SaveLogFileMaintenanceSettings(LogFileMaintenanceConfiguration logFileMaintenanceSettings)
        {
            _manager.SaveLogFileMaintenanceSettings(logFileMaintenanceSettings);
        }

        public void SaveDataHouseKeepingSettings(DataHouseKeepingConfiguration dataHouseKeepingSettings)
        {
            _manager.SaveDataHouseKeepingSettings(dataHouseKeepingSettings);
        }

        public DataHouseKeepingConfiguration GetDataHouseKeepingSettings()
        {
            return _manager.GetDataHouseKeepingSettings();
        }

        /// <summary>
        /// Get all registered servers
        /// </summary>
        /// <returns>List of AmServers</returns>
        public List<AmServer> GetAmServers()
        {
            return _manager.GetAmServers();
        }

        public void AddAmServer(AmServer server)
        {
            _manager.AddAmServer(server);
        }

        public void EditAmServer(AmServer server)
        {
            _manager.EditAmServer(server);
        }

        public void DeleteAmServer(Guid id)
        {
            _manager.DeleteAmServer(id);
        }

        public IList<IDomainItem> GetAllDomainItems()
        {
            // A new handler is built on every call, so no item list is shared between calls.
            var domainItemHandler = new DomainItemHandler(_manager);
            return domainItemHandler.GetAllDomainItems();
        }

        public IList<IDomainItem> GetDomainItemsOfType<T>()
        {
            var domainItemHandler = new DomainItemHandler(_manager);
            return domainItemHandler.GetDomainItems<T>();
        }

        /// <summary>
        /// Used when an environment is copied, the copied environment becomes an environment of the target dtap
        /// </summary>
        /// <param name="targetDtapId">Id of the target dtap</param>
        /// <param name="copiedEnvironment">The copied environment that becomes the environment of the target dtap</param>
        private void AssignCopiedEnvironmentToDtap(Guid targetDtapId, AmEnvironment copiedEnvironment)
        {
            // An unknown id throws here rather than returning null.
            var dtap = GetDtapChain(targetDtapId);
            if (dtap is not null)
            {
                dtap.Environments.Add(copiedEnvironment);

                EditDtapChain(dtap);
            }
        }
    }
}
