/*
 * Converts a stored package into a business package for the data manager's environment. Each
 * environment variable whose ParentId is the package id is mapped into a new business variable,
 * with OriginId set to the package id. Then the package's own fields and icon are mapped. The
 * collected variables are appended to GlobalVariables last.
 */
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Icons;
using BraviDor.Data.Domain.Models;
using System.Linq;

namespace BraviDor.Data.XmlPersistor.Utilities
{
    public static class MappingUtilities
    {
        public static AmPackage ToBusinessObject(this BraviDor.Data.Package package, DataManager manager)
        {
            var businessPackage = AmPackage.NewPackage(manager.EnvironmentId, false);
            var packageVariables = new AmVariables(businessPackage);
            manager.Environment.Variables
                .Where(v => v.ParentId == package.Id)
                .ToList()
                .ForEach(gv =>
                {
                    var globalVariable = AmVariable.NewAmVariable(manager.EnvironmentId);
                    ObjectMapper.From(gv).To(globalVariable);
                    packageVariables.Add(globalVariable);
                    globalVariable.OriginId = package.Id;
                });

            ObjectMapper.From(package).To(businessPackage);
            businessPackage.Icon = AmIcon.FromImage(package.GetIcon());
            businessPackage.GlobalVariables.AddRange(packageVariables);

            return businessPackage;
        }
    }
}
