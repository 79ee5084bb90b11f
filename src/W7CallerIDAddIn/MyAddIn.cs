/*
 * Media Center add-in entry class: when the host calls Launch, it marks the application context
 * single-instance if one exists, then creates and starts the W7CallerID Application with that
 * host.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;


namespace W7CallerID
{
    public class MyAddIn : IAddInModule, IAddInEntryPoint
    {
        public void Initialize(
          Dictionary<string, object> appInfo,
          Dictionary<string, object> entryPointInfo)
        {
            // Do nothing
        }


        public void Uninitialize()
        {
            // Do nothing
        }


        public MyAddIn()
        {
        }

        public void Launch(AddInHost host)
        {
            // Force Single Instance
            if (host != null && host.ApplicationContext != null)
              host.ApplicationContext.SingleInstance = true;

            // The host goes to Application even when null, since only the single-instance step
            // checks it.
            W7CallerID.Application app = new W7CallerID.Application(host);
            app.Start();
        }
    }
}
