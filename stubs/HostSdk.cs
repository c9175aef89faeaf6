// Stand-in for the host's SDK: the attributes, base classes, identifiers and log that collector
// plug-ins build on, with only the members that the plug-in calls.
namespace Torritix.TechHub.Common
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    /// <summary>
    /// One collected instance, kept for the host to read.
    /// </summary>
    public record CollectionDatatypeItem<T>(T Data, ItemId ItemId, DateTimeOffset CollectionTime);
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>
    /// Marks the class that the host loads as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    /// <summary>
    /// Names a plug-in that this one needs loaded beside it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Marks the method that the host calls to collect items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CollectionMethodAttribute : Attribute
    {
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public abstract class BaseCollectorPlugin(string logId)
    {
        protected readonly IDtpLog _log = new DtpLog(logId);
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// Names one instance of a datatype, or with <see cref="All"/> every instance.
    /// </summary>
    public sealed record ItemId(string Id)
    {
        public static readonly ItemId All = new("*");

        public bool IsAll => Id == All.Id;

        public override string ToString() => Id;
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class UnavailablePluginDependencyException(string message) : Exception(message)
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public abstract class DebugExProperty
    {
        protected DebugExProperty(IDtpLog log)
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Trace(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
    }

    /// <summary>
    /// Writes each line, with its level and log id, to standard error.
    /// </summary>
    public class DtpLog(string logId) : IDtpLog
    {
        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());

        private DtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} [{logId}] {message}");
            return this;
        }
    }
}
