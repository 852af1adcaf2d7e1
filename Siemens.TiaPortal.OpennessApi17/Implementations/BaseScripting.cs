using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Base of the wrappers: reads and writes the attributes of the wrapped engineering object and
    /// deletes it through InnerDelete. Engineering errors are rethrown as OpennessAccessException.
    /// </summary>
    public abstract class BaseScripting : MarshalByRefObject, IBaseScripting, IDisposable
    {
        private readonly IEngineeringObject _instance;

        protected BaseScripting(IEngineeringObject instance)
        {
            _instance = instance;
        }

        public string GetProperty(string name)
        {
            try
            {
                return Convert.ToString(_instance.GetAttribute(name), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public bool SetProperty(string name, object value)
        {
            try
            {
                _instance.SetAttribute(name, value);
                return true;
            }
            catch (EngineeringException ex)
            {
                LogManager.GetLogger(GetType()).Error(ex.Message?.Trim() ?? string.Empty);
                return false;
            }
        }

        public IReadOnlyList<string> GetProperties()
        {
            try
            {
                return _instance.GetAttributeInfos().Select(info => info.Name).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public void Delete()
        {
            try
            {
                InnerDelete();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        protected virtual void InnerDelete()
        {
            throw new NotSupportedException($"{GetType().Name} cannot be deleted.");
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The names of the groups of type TGroup that hold the object, outermost first.
        /// </summary>
        protected List<string> GetParentGroupName<TGroup>(IEngineeringObject obj) where TGroup : IEngineeringObject
        {
            var names = new List<string>();
            for (var parent = obj.Parent; parent is TGroup; parent = parent.Parent)
            {
                names.Insert(0, parent.GetAttribute("Name") as string);
            }
            return names;
        }

        /// <summary>
        /// The external source group of the PLC software or software unit that holds the object.
        /// </summary>
        protected PlcExternalSourceSystemGroup GetExternalSourceSystemGroupOverParent(IEngineeringObject obj)
        {
            for (var parent = obj.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is PlcUnit unit)
                {
                    return unit.ExternalSourceGroup;
                }
                if (parent is PlcSoftware software)
                {
                    return software.ExternalSourceGroup;
                }
            }
            return null;
        }

        /// <summary>
        /// The GUID of the library type the object is an instance of, or null.
        /// </summary>
        protected string GetTypeGuidBase(LibraryTypeInstanceInfo instanceInfo)
        {
            try
            {
                return instanceInfo?.LibraryTypeVersion.TypeObject.Guid.ToString().ToUpperInvariant();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// The GUID of the library type version the object is an instance of, or null.
        /// </summary>
        protected string GetTypeVersionGuidBase(LibraryTypeInstanceInfo instanceInfo)
        {
            try
            {
                return instanceInfo?.LibraryTypeVersion.Guid.ToString().ToUpperInvariant();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
    }
}
