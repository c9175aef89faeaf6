// Stand-in for the host's agent: its plug-in manager finds, by type, the plug-ins it was created with.
namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public class Agent(params object[] plugins) : IAgent, IPluginManager
    {
        public IPluginManager PluginManager => this;

        // PluginResolution.First, the only resolution there is here: the first one found.
        public IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution) => plugins.OfType<T>().Take(1);
    }
}
