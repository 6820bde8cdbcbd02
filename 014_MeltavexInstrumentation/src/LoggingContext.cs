// The 022 security providers name these classes both through this namespace and as
// LoggingContext.X from files that only import Meltavex.Instrumentation.
global using LoggingContext = Meltavex.Instrumentation.LoggingContext;

namespace Meltavex.Instrumentation.LoggingContext
{
    /// <summary>
    /// Context naming the user an audit or event concerns.
    /// </summary>
    public class UserContext : Logging.Context
    {
        public string UserName
        {
            get { return TryGetValue(LoggingContextNames.UserName, out var value) ? value : null; }
            set { this[LoggingContextNames.UserName] = value; }
        }
    }

    /// <summary>
    /// Context naming a role.
    /// </summary>
    public class RoleContext : Logging.Context
    {
        public string RoleName
        {
            get { return TryGetValue(LoggingContextNames.RoleName, out var value) ? value : null; }
            set { this[LoggingContextNames.RoleName] = value; }
        }
    }

    /// <summary>
    /// Context naming a product.
    /// </summary>
    public class ProductContext : Logging.Context
    {
        public string ProductName
        {
            get { return TryGetValue(LoggingContextNames.Product, out var value) ? value : null; }
            set { this[LoggingContextNames.Product] = value; }
        }
    }

    /// <summary>
    /// Context naming a facility by ID and name.
    /// </summary>
    public class FacilityContext : Logging.Context
    {
        public string FacilityID
        {
            get { return TryGetValue(LoggingContextNames.FacilityID, out var value) ? value : null; }
            set { this[LoggingContextNames.FacilityID] = value; }
        }

        public string FacilityName
        {
            get { return TryGetValue(LoggingContextNames.FacilityName, out var value) ? value : null; }
            set { this[LoggingContextNames.FacilityName] = value; }
        }
    }

    /// <summary>
    /// Context naming a (profile) property and its default key.
    /// </summary>
    public class PropertyContext : Logging.Context
    {
        public string PropertyName
        {
            get { return TryGetValue(LoggingContextNames.PropertyName, out var value) ? value : null; }
            set { this[LoggingContextNames.PropertyName] = value; }
        }

        public string DefaultPropertyKey
        {
            get { return TryGetValue(LoggingContextNames.DefaultPropertyKey, out var value) ? value : null; }
            set { this[LoggingContextNames.DefaultPropertyKey] = value; }
        }
    }

    /// <summary>
    /// Context naming the machine a request came from.
    /// </summary>
    public class MachineContext : Logging.Context
    {
        public string MachineName
        {
            get { return TryGetValue(LoggingContextNames.MachineName, out var value) ? value : null; }
            set { this[LoggingContextNames.MachineName] = value; }
        }
    }

    /// <summary>
    /// Context naming the process that called into a session.
    /// </summary>
    public class SessionContext : Logging.Context
    {
        public string CallingProcess
        {
            get { return TryGetValue(LoggingContextNames.CallingProcess, out var value) ? value : null; }
            set { this[LoggingContextNames.CallingProcess] = value; }
        }
    }

    /// <summary>
    /// Context naming a medical group and, where given, its description, tenant filter and a user.
    /// </summary>
    public class MedicalGroupContext : Logging.Context
    {
        public string MedicalGroupName
        {
            get { return TryGetValue(LoggingContextNames.MedicalGroupName, out var value) ? value : null; }
            set { this[LoggingContextNames.MedicalGroupName] = value; }
        }

        public string Description
        {
            get { return TryGetValue(LoggingContextNames.Description, out var value) ? value : null; }
            set { this[LoggingContextNames.Description] = value; }
        }

        public string TenantFilter
        {
            get { return TryGetValue(LoggingContextNames.TenantFilter, out var value) ? value : null; }
            set { this[LoggingContextNames.TenantFilter] = value; }
        }

        public string Username
        {
            get { return TryGetValue(LoggingContextNames.UserName, out var value) ? value : null; }
            set { this[LoggingContextNames.UserName] = value; }
        }
    }

    /// <summary>
    /// Context naming a patient group and its description.
    /// </summary>
    public class PatientContext : Logging.Context
    {
        public string PatientGroup
        {
            get { return TryGetValue(LoggingContextNames.PatientGroup, out var value) ? value : null; }
            set { this[LoggingContextNames.PatientGroup] = value; }
        }

        public string PatientGroupDescription
        {
            get { return TryGetValue(LoggingContextNames.PatientGroupDescription, out var value) ? value : null; }
            set { this[LoggingContextNames.PatientGroupDescription] = value; }
        }
    }
}
