/*
 * Builds the process-wide data manager container by creating one environment manager per known
 * environment, then registers the container and a complex-validation object with the application
 * context. Environment ids and names are read as strings and parsed back to GUIDs. They are
 * wrapped in an object from which, together with an XML repository, the environment manager is
 * created. The static container is set only by RegisterEnvironments, so Initialize needs that call
 * to have run first. A static list records which environment ids have been read, so a later read
 * of the same environment takes the reread path.
 */
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Validation;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Domain.Validation;
using BraviDor.Data.Types;
using BraviDor.Licensing.AMLicenseReader.Exceptions;
using System;
using System.Collections.Generic;
using EnvironmentDataManager = AM.Data.Manager.Environments.EnvironmentDataManager;

namespace BraviDor.Data.XmlPersistor.Utilities.Environment
{
    public static class EnvironmentsInfoUtilities
    {
        private static readonly List<Guid> _alreadyReadEnvironments = new List<Guid>();
        private static DataManagerContainer _dataManagerContainer;

        public static void RegisterEnvironments()
        {
            _dataManagerContainer = DataManagerContainer.CreateDataManagerContainer();
            var environmentsInfo = GetEnvironmentsIdInfo();
            foreach (var item in environmentsInfo)
            {
                try
                {
                    // An environment whose setup throws AmLicenseException is skipped, and the
                    // loop goes on with the rest.
                    Initialize(item.Key, item.Value);
                }
                catch (AmLicenseException)
                {
                }
            }
            var complexValidation = new AmComplexValidation();
            ApplicationContext.Current.RegisterContext<IComplexValidationContainer>(complexValidation);
            ApplicationContext.Current.RegisterContext<IDataManagerContainer>(_dataManagerContainer);
        }

        public static Dictionary<string, string> GetEnvironmentsIdInfo()
        {
            Dictionary<string, string> environments = new Dictionary<string, string>();

            // Keys are the environment GUIDs as strings. Dictionary.Add throws ArgumentException
            // if two environments share an id.
            new EnvironmentDataManager().Environments.ForEach(e => environments.Add(e.Id.ToString(), e.Name));
            return environments;
        }

        public static void Initialize(string environmentId, string environmentName)
        {
            _dataManagerContainer.Register(GetEnvironmentManager(environmentId, environmentName));
        }

        private static IEnvironmentManager GetEnvironmentManager(string environmentId, string environmentName)
        {
            var amObject = new AMObject(Guid.Parse(environmentId), environmentName);
            return EnvironmentManager.GetEnvironmentManager(amObject, GetRepository(amObject));
        }

        private static IAMRepository GetRepository(Types.IAMObject amObject)
        {
            if (_alreadyReadEnvironments.Contains(amObject.Id))
            {
                return EnvironmentXmlRepository.RereadFromEnvironmentId(amObject.Id, "");
            }
            var repository = EnvironmentXmlRepository.FromEnvironmentId(amObject.Id, "");
            _alreadyReadEnvironments.Add(amObject.Id);
            return repository;
        }
    }
}
