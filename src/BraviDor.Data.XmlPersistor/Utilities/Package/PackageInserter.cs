/*
 * Inserts a package that came from another environment, replacing any package with the same id.
 * The package is mapped to an entity and inserted without its private variables. Its Files and AI
 * folders are then brought over from the origin environment's file-share folder. After that, the
 * private variables, the global variables and the icon are written. Variables are added with their
 * filters detached, and the filters are then re-added one by one through the data manager.
 */
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Models;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using EnvironmentDataManager = AM.Data.Manager.Environments.EnvironmentDataManager;

namespace BraviDor.Data.XmlPersistor.Utilities.Package
{
    public class PackageInserter
    {
        private readonly DataManager _dataManager;

        public PackageInserter(DataManager dataManager)
        {
            _dataManager = dataManager;
        }

        public void InsertPackage(AmPackage package)
        {
            var packageEntity = new Data.Package();
            ObjectMapper.From(package).To(packageEntity);
            // A package with the same id is deleted first, so this insert replaces it.
            DeleteOldPackage(packageEntity.Id);

            // Private variables are held back and cleared so the package is inserted without them.
            // Each one is added afterwards through AddVariableToEnvironment.
            var variablesList = packageEntity.PrivateVariables.ToList();
            packageEntity.PrivateVariables.Clear();
            _dataManager.InsertPackage(packageEntity);

            MovePackageFiles(package);

            foreach (var packageVariable in variablesList)
            {
                AddVariableToEnvironment(packageVariable);
            }

            InsertGlobalVariables(package);
            SavePackageIcon(package, packageEntity);
        }

        private void MovePackageFiles(AmPackage package)
        {
            // Needs CloneDetails and its OriginEnvironment to be set; the origin id picks the
            // source folders.
            var originEnvironmentId = package.CloneDetails.OriginEnvironment.Id;

            MoveFiles(package.Id, originEnvironmentId);
            MoveActionItems(package.Id, originEnvironmentId);
        }

        private static void SavePackageIcon(AmPackage package, Data.Package packageEntity)
        {
            // The icon is written as PNG only when the entity has an icon path, and in that case
            // package.Icon must be non-null.
            string iconPath = packageEntity.IconPath;
            if (!string.IsNullOrEmpty(iconPath))
            {
                package.Icon.Image.Save(iconPath, ImageFormat.Png);
            }
        }

        private void InsertGlobalVariables(IAmCompleteVariablesContainer package)
        {
            foreach (AmVariable globalVariable in package.GlobalVariables)
            {
                Variable newVariable = new Variable(package.Id);
                ObjectMapper.From(globalVariable).To(newVariable);
                var oldVariable = _dataManager.Environment.Variables
                    .FirstOrDefault(v => v.Id == globalVariable.Id && v.ParentId == globalVariable.Parent.Id);
                if (oldVariable != null)
                {
                    try
                    {
                        _dataManager.DeleteVariable(oldVariable);
                    }
                    catch (Exception)
                    {
                        // If the manager's delete throws, the variable is removed from the
                        // in-memory list directly, so the add below still goes ahead.
                        _dataManager.Environment.Variables.Remove(oldVariable);
                    }
                }
                AddVariableToEnvironment(newVariable);
            }
        }

        private void DeleteOldPackage(System.Guid id)
        {
            var existingPackage = _dataManager.Environment.Packages.FirstOrDefault(p => p.Id == id);
            if (existingPackage != null)
            {
                _dataManager.DeletePackage(id);
            }
        }

        private void AddVariableToEnvironment(Variable variable)
        {
            // Filters are copied out and cleared before the variable is added. Each filter is then
            // added with the variable's ParentId as the component id.
            var variableFilters = variable.VariableFilters.ToList();
            variable.VariableFilters.Clear();
            _dataManager.AddVariable(variable);
            foreach (var varFilter in variableFilters)
            {
                _dataManager.AddVariableFilter(variable.ParentId, varFilter);
            }
        }

        private void MoveFiles(System.Guid packageId, System.Guid originEnvironmentId)
        {
            // Example: share S, origin O, current environment E and package P give
            // S/O/config/packages/P/Files as the source and S/E/config/packages/P/Files as the
            // destination.
            var oldFilesPath = $"{_dataManager.AMFileShare}/{originEnvironmentId}/config/packages/{packageId}/Files";
            var newFilesPath = $"{_dataManager.AMFileShare}/{_dataManager.EnvironmentId}/config/packages/{packageId}/Files";
            if (!Directory.Exists(oldFilesPath)) return;
            if (!Directory.Exists(newFilesPath))
            {
                Directory.CreateDirectory(newFilesPath);
            }
            var filesNames = Directory.GetFiles(oldFilesPath);
            foreach (var fileName in filesNames)
            {
                var name = Path.GetFileName(fileName);
                if (name != null)
                {
                    var destFileName = Path.Combine(newFilesPath, name);
                    // File.Copy without overwrite throws IOException if the destination already
                    // holds a file of that name. The source file is left in place.
                    File.Copy(fileName, destFileName);
                }
            }
        }

        private void MoveActionItems(System.Guid packageId, System.Guid originEnvironmentId)
        {
            var oldActionItemsPath = $"{_dataManager.AMFileShare}/{originEnvironmentId}/config/packages/{packageId}/AI";
            var newActionItemsPath = $"{_dataManager.AMFileShare}/{_dataManager.EnvironmentId}/config/packages/{packageId}/AI";
            if (!Directory.Exists(oldActionItemsPath)) return;
            if (!Directory.Exists(newActionItemsPath))
            {
                Directory.CreateDirectory(newActionItemsPath);
            }
            // The whole AI tree is copied deep, then the manager's synchronous file operations run
            // on the same source and destination pair.
            EnvironmentDataManager.CopyDirectoryDeep(oldActionItemsPath, newActionItemsPath);
            _dataManager.PerformFileOperationsSynchronously(oldActionItemsPath, newActionItemsPath);
        }
    }
}
