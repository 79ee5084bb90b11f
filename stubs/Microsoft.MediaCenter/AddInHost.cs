// Stand-in for Windows Media Center's add-in hosting types. Media Center is the host program that
// loads add-ins; it can't be had, so this is only what lets an add-in be loaded and launched.
using System.Collections.Generic;

namespace Microsoft.MediaCenter.Hosting
{
    public class ApplicationContext
    {
        public bool SingleInstance { get; set; }
    }

    public class AddInHost
    {
        public ApplicationContext ApplicationContext { get; } = new ApplicationContext();
    }

    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);

        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }
}

namespace Microsoft.MediaCenter.UI
{
    // Media Center's UI types; add-ins name this namespace, and no member of it is called.
    internal static class NamespaceMarker
    {
    }
}
