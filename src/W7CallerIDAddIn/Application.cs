using Microsoft.MediaCenter.Hosting;

namespace W7CallerID
{
    /// <summary>
    /// The add-in's application: keeps the Media Center host that launched it and starts the main
    /// program, the tray server.
    /// </summary>
    public class Application
    {
        private readonly AddInHost host;

        public Application(AddInHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Runs the tray server W7CallerIDServer; returns when it exits.
        /// </summary>
        public void Start()
        {
            W7CallerIDServer.Main();
        }
    }
}
