using System;
using System.Collections.Generic;
using System.Linq;
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Domain.Persistence.Exceptions;
using BraviDor.Data.Types;
using BraviDor.Data.XmlPersistor.Utilities.Environment;

namespace BraviDor.Data.XmlPersistor
{
	/// <summary>
	/// Represents the Data Manager container.
	/// </summary>
	public class DataManagerContainer : IDataManagerContainer
	{
		#region Constructor

		/// <summary>
		/// <see cref="DataManagerContainer"/> standard constructor.
		/// </summary>
		protected DataManagerContainer()
		{
			// DataManagers is static, so every container shares one list. Register replaces by id,
			// so creating another container overwrites the default entry instead of adding a
			// second one.
			Register(GetDefaultDataManager());
		}

		/// <summary>
		/// Creates a new instance of <see cref="DataManagerContainer"/> class.
		/// </summary>
		/// <returns>Returns a new instance of <see cref="DataManagerContainer"/> class.</returns>
		public static DataManagerContainer CreateDataManagerContainer()
		{
			return new DataManagerContainer();
		}

		#endregion Constructor

		#region Private Methods

		/// <summary>
		/// Gets the default data manager.
		/// </summary>
		/// <returns>Returns the default data manager.</returns>
		private static IEnvironmentManager GetDefaultDataManager()
		{
			return EnvironmentManager.GetEnvironmentManager(new AMObject(Guid.Empty, "Default environment"), new DefaultAMPersistor());
		}

		/// <summary>
		/// Gets a data manager that is identified by a unique environment id.
		/// </summary>
		/// <param name="environmentId">The (unique) environment id.</param>
		/// <returns>Returns a matching data manager or returns null if no match is found.</returns>
		private static IEnvironmentManager GetDataManagerById(Guid environmentId)
		{
			return DataManagers.FirstOrDefault(dm => dm.EnvironmentId == environmentId);
		}

		/// <summary>
		/// Turns a null lookup result into EnvironmentDoesntExistException, so the public getters
		/// never return null.
		/// </summary>
		private static IEnvironmentManager RequestDataManager<T>(Func<T, IEnvironmentManager> queryFunc, T queryParam, string errorMessage)
		{
			IEnvironmentManager foundDataManager = queryFunc(queryParam);

			if (foundDataManager == null)
				throw new EnvironmentDoesntExistException(errorMessage);

			return foundDataManager;
		}
		#endregion

		#region Protected Members

		/// <summary>
		/// List of currently registered data managers.
		/// </summary>
		protected static readonly List<IEnvironmentManager> DataManagers = new List<IEnvironmentManager>();

		// Error message strings
		protected static readonly string UnregisteredEnvironmentIdMessage = string.Format(EnvironmentNotFoundExceptionText, "Id");
		protected static readonly string UnregisteredEnvironmentNameMessage = string.Format(EnvironmentNotFoundExceptionText, "Name");

		/// <summary>
		/// Because this is a const, it is substituted at compile time, so the static fields above
		/// can format it even though they are declared earlier.
		/// </summary>
		protected const string EnvironmentNotFoundExceptionText = "Environment with the specified {0} isn't registered.";
		#endregion Protected Members

		#region Interface IDataManagerContainer

		/// <summary>
		/// Gets the current data manager.
		/// </summary>
		public IEnvironmentManager Current
		{
			// Sorting on a bool puts managers with a non-empty id first, and the sort is stable,
			// so the earliest registered of them wins. The default manager (Guid.Empty) is
			// returned only when no other is registered. Null is returned when the list is empty.
			get { return DataManagers.OrderByDescending(dm => dm.EnvironmentId != Guid.Empty).FirstOrDefault(); }
		}

		/// <summary>
		/// Gets the data manager by id.
		/// </summary>
		/// <param name="environmentId">The (unique) environment id.</param>
		/// <returns>Returns the matching data manager. Can not return null. If there is no match an exception is thrown.</returns>
		/// <exception cref="EnvironmentDoesntExistException">If no matching data manager is found.</exception>
		public IEnvironmentManager GetById(Guid environmentId)
		{
			return RequestDataManager(GetDataManagerById, environmentId, UnregisteredEnvironmentIdMessage);
		}

		/// <summary>
		/// Gets the data manager by name.
		/// </summary>
		/// <param name="environmentName">Name of the environment.</param>
		/// <returns>Returns the matching data manager. Can not return null. If there is no match an exception is thrown.</returns>
		/// <exception cref="EnvironmentDoesntExistException">If no matching data manager is found.</exception>
		public IEnvironmentManager GetByName(string environmentName)
		{
			// Names are compared with ordinal equality. If several managers share a name, the
			// first registered one is returned.
			return RequestDataManager(name => DataManagers.FirstOrDefault(dm => dm.EnvironmentName == name), environmentName, UnregisteredEnvironmentNameMessage);
		}

		/// <summary>
		/// Registers the specified data manager. If already registered, the manager will be overwritten.
		/// </summary>
		/// <param name="dataManager">The data manager to be registered.</param>
		public void Register(IEnvironmentManager dataManager)
		{
			if (dataManager == null)
			{
				throw new ArgumentNullException("dataManager", "Argument cannot be null.");
			}

			// overwrite if already registered
			int existingIndex = DataManagers.FindIndex(dm => dm.EnvironmentId == dataManager.EnvironmentId);

			if (existingIndex < 0)
			{
				DataManagers.Add(dataManager);
			}
			else
			{
				// Replacing in place keeps the manager's list position, which decides what Current
				// returns.
				DataManagers[existingIndex] = dataManager;
			}
		}

		/// <summary>
		/// Unregisters the environment manager with the specified id.
		/// </summary>
		/// <param name="environmentManagerId">The environment manager id.</param>
		public void Unregister(Guid environmentManagerId)
		{
			var dataManager = DataManagers.FirstOrDefault(dm => dm.EnvironmentId == environmentManagerId);

			// An unknown id is ignored. Unregistering Guid.Empty removes the default manager,
			// after which Current can be null.
			if (dataManager != null)
			{
				DataManagers.Remove(dataManager);
			}
		}

		public IAmDtapRepository GetEnvironmentsRepository()
		{
			IAmDtapRepository repository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
			// Without a repository in the application context, each call creates a new default
			// persistor.
			return repository ?? new DefaultAmDtapPersistor();
		}

		public void RegisterExistingEnvironments()
		{
			EnvironmentsInfoUtilities.RegisterEnvironments();
		}
		#endregion Interface IDataManagerContainer
	}
}
