/*
 * Turns the entities held by the DataManager's environment into a flat list of AmDomainItem
 * objects. Each item pairs a Placeholder (id, name and sometimes an icon) with a Criteria naming
 * the model type, the entity id and the environment id. Collections and package categories get
 * their parents from their own freshly built lists, and computers get theirs from the collection
 * items passed in. Packages get their parents from the _domainItems field, so that field must
 * already hold the package category items before GetPackageItems runs. GetAllDomainItems and the
 * AmPackage branch of GetDomainItems both set it up in that order.
 */
using System.Drawing;
using Automation.Data.Extensions;
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.Domain.Icons;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Domain.Models.Media;
using BraviDor.Data.Types;
using BraviDor.Data.XmlPersistor.Utilities.Collection;

namespace BraviDor.Data.XmlPersistor.Utilities
{
  /// <summary>
  /// Handler for the creation of DomainItems
  /// </summary>
  public class DomainItemHandler
  {
    private readonly DataManager _manager;
    /// <summary>
    /// Shared state: replaced by GetAllDomainItems and by the AmPackage branch of GetDomainItems,
    /// and read by GetPackageItems to find each package's parent category.
    /// </summary>
    private List<IDomainItem> _domainItems;

    /// <summary>
    /// Initializes a new instance of the <see cref="DomainItemHandler"/> class.
    /// </summary>
    /// <param name="manager">The DataManager instance which contains all environment information.</param>
    public DomainItemHandler(DataManager manager)
    {
      _manager = manager;
      _domainItems = new List<IDomainItem>();
    }

    /// <summary>
    /// Gets all domain items.
    /// </summary>
    /// <returns>Containing all DomainItems.</returns>
    public List<IDomainItem> GetAllDomainItems()
    {
      // Starts a new list on each call so items from an earlier call are neither duplicated nor
      // used as package parents.
      _domainItems = new List<IDomainItem>();

      // The collection items are built once and reused for the computers. A computer's Parent is
      // then the same BusinessItem instance that appears in the returned list.
      var collectionItems = GetCollectionItems().ToArray();

      _domainItems.AddRange(collectionItems);
      _domainItems.AddRange(GetComputers(collectionItems));
      _domainItems.AddRange(GetLayerItems());
      // Package categories must be added before GetPackageItems is called, because that method
      // looks up parent categories in _domainItems. If the two lines are swapped, every package is
      // left without a parent.
      _domainItems.AddRange(GetPackageCategoryItems());
      _domainItems.AddRange(GetPackageItems());
      _domainItems.AddRange(GetUserTargetedLayerItems());
      _domainItems.AddRange(GetPluginItems());
      _domainItems.AddRange(GetEventMapItems());
      _domainItems.AddRange(GetMediaItems());
      _domainItems.AddRange(GetVariableItems());
      _domainItems.AddRange(GetActionItemTemplateItems());

      return _domainItems;
    }

    /// <summary>
    /// Gets the domain items of the selected type.
    /// </summary>
    /// <typeparam name="T">The type of the domain model</typeparam>
    /// <returns>Containing all DomainItems.</returns>
    public List<IDomainItem> GetDomainItems<T>()
    {
      var domainItems = new List<IDomainItem>();

      // Packages need the category items in _domainItems to resolve their parents, so the field is
      // loaded first. The categories themselves are not part of the returned list.
      if (typeof(T) == typeof(AmPackage))
      {
        _domainItems = GetPackageCategoryItems().ToList();
        domainItems = GetPackageItems().ToList();
      }
      else if (typeof(T) == typeof(AmCollection))
      {
        domainItems = GetCollectionItems().ToList();
      }
      else if (typeof(T) == typeof(AmLayer))
      {
        domainItems = GetLayerItems().ToList();
      }
      else if (typeof(T) == typeof(AmPackageCategory))
      {
        domainItems = GetPackageCategoryItems().ToList();
      }
      else if (typeof(T) == typeof(AmComputer))
      {
        domainItems = GetComputerItems().ToList();
      }
      else if (typeof(T) == typeof(AmEventMap))
      {
        domainItems = GetEventMapItems().ToList();
      }
      else if (typeof(T) == typeof(AmMediaInfo))
      {
        domainItems = GetMediaItems().ToList();
      }
      else if (typeof(T) == typeof(AmPlugin))
      {
        domainItems = GetPluginItems().ToList();
      }
      else if (typeof(T) == typeof(AmVariable))
      {
        domainItems = GetVariableItems().ToList();
      }
      else if (typeof(T) == typeof(AmUserTargetedLayer))
      {
        domainItems = GetUserTargetedLayerItems().ToList();
      }

      // Any T that matches no branch, AmActionItemTemplate included, yields an empty list.
      return domainItems;
    }

    /// <summary>
    /// The query is lazy, so Variables is read only when the caller enumerates it (AddRange or
    /// ToList).
    /// </summary>
    private IEnumerable<IDomainItem> GetVariableItems() => from v in _manager.Environment.Variables
                                                           select new AmDomainItem(new Placeholder(v.Id, v.Name), new Criteria(typeof(AmVariable), v.Id, _manager.EnvironmentId));

    /// <summary>
    /// ReadMedia is called on every enumeration. The Criteria uses Guid.Empty instead of the
    /// environment id.
    /// </summary>
    private IEnumerable<IDomainItem> GetMediaItems() =>
      from m in _manager.ReadMedia()
      select new AmDomainItem(new Placeholder(m.Id, m.ToStringVendorNameLanguageVersion()), new Criteria(typeof(AmMediaInfo), m.Id, Guid.Empty));

    /// <summary>
    /// Works in two passes: first all items are created, then each one is linked to its parent.
    /// This lets a parent be found whatever its position in the list.
    /// </summary>
    private IEnumerable<IDomainItem> GetCollectionItems()
    {
      var collectionList = (from c in
                             _manager.Environment.Collections
                            select new AmDomainItem(new Placeholder(c.Id, c.Name, AmIcon.FromImage(GetCollectionImage(c))), new Criteria(typeof(AmCollection), c.Id.ToString(), _manager.EnvironmentId.ToString()))).ToList();

      foreach (var collectionDomainItem in collectionList)
      {
        var collectionEntity = _manager.Environment.Collections.FirstOrDefault(c => c.Id == collectionDomainItem.BusinessItem.Id);

        // A ParentId of Guid.Empty marks a root collection, and its Parent stays unset.
        if (collectionEntity is not null && collectionEntity.ParentId != Guid.Empty)
        {
          // The parent is searched in collectionList rather than in the environment, so Parent
          // points at the BusinessItem of an item in the same returned list. If the ParentId
          // matches no collection, Parent is left unset. Each lookup is linear, so n collections
          // cost about n² comparisons.
          var parentCollection = collectionList.FirstOrDefault(c => c.BusinessItem.Id == collectionEntity.ParentId);

          if (parentCollection is not null)
          {
            collectionDomainItem.Parent = parentCollection.BusinessItem;
          }
        }
      }

      return collectionList;
    }

    /// <summary>
    /// Uses the same two-pass parent linking as GetCollectionItems, applied to package categories.
    /// </summary>
    private IEnumerable<IDomainItem> GetPackageCategoryItems()
    {
      var packageCategoryList = (from p in
                                  _manager.Environment.PackageCategories
                                 select new AmDomainItem(new Placeholder(p),
                                    new Criteria(typeof(AmPackageCategory), p.Id, _manager.EnvironmentId))).ToList();

      foreach (var packageCategoryDomainItem in packageCategoryList)
      {
        var packageCategoryEntity = _manager.Environment.PackageCategories.FirstOrDefault(c => c.Id == packageCategoryDomainItem.BusinessItem.Id);

        if (packageCategoryEntity is not null && packageCategoryEntity.ParentId != Guid.Empty)
        {
          var parentPackageCategory = packageCategoryList.FirstOrDefault(c => c.BusinessItem.Id == packageCategoryEntity.ParentId);

          if (parentPackageCategory is not null)
          {
            packageCategoryDomainItem.Parent = parentPackageCategory.BusinessItem;
          }
        }
      }

      return packageCategoryList;
    }

    private IEnumerable<IDomainItem> GetPluginItems() =>
      from p in
      _manager.Environment.Plugins
      select new AmDomainItem(new Placeholder(p.Id, p.Name, AmIcon.FromImage(p.GetIcon())),
           new Criteria(typeof(AmPlugin), p.Id, _manager.EnvironmentId));

    private IEnumerable<IDomainItem> GetUserTargetedLayerItems() =>
      from u in
      _manager.Environment.UserTargetedLayers
      select new AmDomainItem(new Placeholder(u),
           new Criteria(typeof(AmUserTargetedLayer), u.Id, _manager.EnvironmentId));

    /// <summary>
    /// Packages have no parents of their own type. Each package is linked to its PackageCategory by
    /// searching _domainItems, so the result depends on what the caller loaded there beforehand.
    /// </summary>
    private IEnumerable<IDomainItem> GetPackageItems()
    {
      var packageList = (from p in
                          _manager.Environment.Packages
                         select new AmDomainItem(new Placeholder(p.Id, p.Name, AmIcon.FromImage(p.GetIcon())),
                              new Criteria(typeof(AmPackage), p.Id, _manager.EnvironmentId))).ToList();

      foreach (var packageDomainItem in packageList)
      {
        var package = _manager.Environment.Packages.FirstOrDefault(c => c.Id == packageDomainItem.BusinessItem.Id);

        if (package is not null)
        {
          var packageCategory = package.PackageCategory;

          // Both a null category and a category whose Id is Guid.Empty leave the package without a
          // parent.
          if (package.PackageCategory is not null && packageCategory.Id != Guid.Empty)
          {
            // Matches on BusinessItem.Id alone, so any item already in _domainItems with that id
            // would be accepted as the parent.
            var parentPackageCategory = _domainItems.FirstOrDefault(c => c.BusinessItem.Id == packageCategory.Id);

            if (parentPackageCategory is not null)
            {
              packageDomainItem.Parent = parentPackageCategory.BusinessItem;
            }
          }
        }
      }

      return packageList;
    }

    private IEnumerable<IDomainItem> GetLayerItems() =>
      from l in
      _manager.Environment.Layers
      select new AmDomainItem(new Placeholder(l),
           new Criteria(typeof(AmLayer), l.Id, _manager.EnvironmentId));

    private IEnumerable<IDomainItem> GetEventMapItems() =>
      from e in
      _manager.Environment.EventMap
      select new AmDomainItem(new Placeholder(e.Id, e.Name, AmIcon.FromImage(e.GetIcon())),
           new Criteria(typeof(AmEventMap), e.Id.ToString(), _manager.EnvironmentId.ToString()));

    /// <summary>
    /// Builds a fresh set of collection items so the computers can be linked to parents when only
    /// computers are requested.
    /// </summary>
    private IEnumerable<IDomainItem> GetComputerItems()
    {
      IDomainItem[] collections = GetCollectionItems().ToArray();
      return GetComputers(collections);
    }

    private IEnumerable<IDomainItem> GetComputers(IDomainItem[] collections)
    {
      // The list is pre-sized to the number of computers because exactly one item is added per
      // computer.
      var computerList = new List<IDomainItem>(_manager.Environment.Computers.Count);

      foreach (var computer in _manager.Environment.Computers)
      {
        // A computer whose CollectionId matches no collection item gets a null parent, through the
        // null-conditional on the next line.
        var collection = collections.FirstOrDefault(col => col.BusinessItem.Id == computer.CollectionId);

        var parentCollection = collection?.BusinessItem;

        var computerItem = new AmDomainItem(new Placeholder(computer),
          new Criteria(typeof(AmComputer), computer.Id.ToString(), _manager.EnvironmentId.ToString()), parentCollection);

        computerList.Add(computerItem);
      }

      return computerList;
    }

    private IEnumerable<IDomainItem> GetActionItemTemplateItems() =>
      from t in _manager.Environment.ActionItemTemplates
      select new AmDomainItem(new Placeholder(t), new Criteria(typeof(AmActionItemTemplate), t.Id.ToString(), _manager.EnvironmentId.ToString()));

    /// <summary>
    /// Icon lookup is delegated to CollectionIconResolver together with the manager. The result may
    /// be null, and it is passed to AmIcon.FromImage as is.
    /// </summary>
    private Image? GetCollectionImage(BraviDor.Data.Collection collection)
    {
      return CollectionIconResolver.GetCollectionImage(collection, _manager);
    }
  }
}
