/*
 * Builds a flat list of domain items from the environment data manager, wrapping each environment
 * and each DTAP chain in an AmDomainItem with a Criteria for its type. Environment items are
 * created first and kept in _domainItems. Chain items are then created, and each environment item
 * listed in a chain gets that chain's business item as its Parent. The typed query returns only
 * one kind and skips that combined list.
 */
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.Domain.Models.Environment;
using EnvironmentDataManager = AM.Data.Manager.Environments.EnvironmentDataManager;

namespace BraviDor.Data.XmlPersistor.Dtap.Utilities
{
    public class DomainItemHandler
    {
        private readonly EnvironmentDataManager _manager;
        private List<IDomainItem> _domainItems;

        public DomainItemHandler(EnvironmentDataManager manager)
        {
            _manager = manager;
            _domainItems = new List<IDomainItem>();
        }

        private List<IDomainItem> GetDomainItems()
        {
            // The list is rebuilt on each call, and environments are added before chains because
            // GetDtapChains looks up environment items here to set their parents.
            _domainItems = new List<IDomainItem>();
            _domainItems.AddRange(GetEnvironments());
            _domainItems.AddRange(GetDtapChains());

            return _domainItems;
        }

        private IEnumerable<IDomainItem> GetEnvironments()
        {
            return _manager.Environments.Select(e => new AmDomainItem(new Placeholder(e), 
                new Criteria(typeof(AmEnvironment), e.Id.ToString(), e.Id.ToString()))).ToList();
        }

        private IEnumerable<IDomainItem> GetDtapChains()
        {
            var dtapChainItems = _manager.DtapChains.Select(dc => new AmDomainItem(new Placeholder(dc.Id, dc.Name),
                new Criteria(typeof(AmDtapChain), dc.Id.ToString(), Guid.Empty.ToString()))).ToList();

            AssignParentItemsForEnvironments(dtapChainItems);
            return dtapChainItems;
        }

        private void AssignParentItemsForEnvironments(IEnumerable<AmDomainItem> dtapChains)
        {
            foreach (var dtapChainItem in dtapChains)
            {
                var dtapChain = _manager.DtapChains.FirstOrDefault(d => d.Id == dtapChainItem.BusinessItem.Id);
                if (dtapChain is not null)
                {
                    // Each environment id in the chain is matched against _domainItems, and ids
                    // with no matching item are skipped, so with an empty list no parents are set.
                    foreach (var childEnvironmentDomainItem in dtapChain.Environments.Select(childEnvironment => _domainItems.FirstOrDefault(e => e.BusinessItem.Id == childEnvironment.Id)).Where(childEnvironmentDomainItem => childEnvironmentDomainItem is not null))
                    {
                        childEnvironmentDomainItem!.Parent = dtapChainItem.BusinessItem;
                    }
                }
            }
        }

        public IList<IDomainItem> GetAllDomainItems()
        {
            return GetDomainItems();
        }

        internal IList<IDomainItem> GetDomainItems<T>()
        {
            var domainItems = new List<IDomainItem>();
            if (typeof (T) == typeof (AmEnvironment))
            {
                domainItems = GetEnvironments().ToList();
            }

            if (typeof(T) == typeof(AmDtapChain))
            {
                // Parents are set only on items already in _domainItems, not on the chain items
                // returned here.
                domainItems = GetDtapChains().ToList();
            }

            return domainItems;
        }
    }
}
