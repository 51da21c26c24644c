/*
 * Saves a cloned package synchronously. A foreign clone is handed to PackageInserter. A local
 * clone is copied from the original through the data manager under the package's name and id, then
 * overwritten with the business object's values and saved. If any step after the copy fails, the
 * copy is deleted and the exception is rethrown.
 */
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Exceptions;
using System;
using System.Linq;

namespace BraviDor.Data.XmlPersistor.Utilities.Package
{
    public static class PackageCloningUtilities
    {
        public static void CloneAndSave(this AmPackage package, ICloneDetails cloneDetails, DataManager manager)
        {
            if (cloneDetails.IsForeignClone)
            {
                CloneForeignPackage(package, manager);
                return;
            }
            CloneLocalPackage(package, cloneDetails, manager);
        }

        private static void CloneForeignPackage(AmPackage package, DataManager manager)
        {
            var inserter = new PackageInserter(manager);
            inserter.InsertPackage(package);
        }

        private static void CloneLocalPackage(AmPackage package, ICloneDetails cloneDetails, DataManager manager)
        {
            // A fresh category id is used when the package has no category; otherwise the
            // package's category is mapped onto this object.
            var packageCategory = new PackageCategory { Id = Guid.NewGuid() };
            if (package.PackageCategory != null)
            {
                ObjectMapper.From(package.PackageCategory).To(packageCategory);
            }
            // Only the original's id is set on this entity, so the manager locates the original by
            // id alone.
            manager.CopyPackage(new Data.Package { Id = cloneDetails.OriginalObject.Id }, packageCategory, package.Name, package.Id);
            try
            {
                var clonedPackage = manager.Environment.Packages.FirstOrDefault(p => p.Id == package.Id);
                if (clonedPackage == null)
                {
                    throw new ObjectNotFoundException(string.Format("Package with id {0} not found. Most likely it wasn't copied properly.", package.Id));
                }

                package.Path = clonedPackage.Path;
                // Path was just taken from the copy, so this mapping keeps the copy's path rather
                // than the one the business object carried.
                ObjectMapper.From(package).To(clonedPackage);
                manager.EditPackage(clonedPackage);
            }
            catch
            {
                manager.DeletePackage(package.Id);
                throw;
            }
        }
    }
}
