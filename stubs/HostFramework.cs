// Stand-in for the host's SDK: the agent and plug-in manager interfaces that the plug-in calls.
namespace Torritix.Client.Framework.Common
{
    public enum PluginResolution
    {
        First
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        /// <summary>
        /// The loaded plug-ins of type T; with <see cref="PluginResolution.First"/> the first one only.
        /// </summary>
        IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution);
    }
}
