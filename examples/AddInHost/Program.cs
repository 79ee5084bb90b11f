using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;

namespace AddInHostExample
{
    /// <summary>
    /// Plays the host: makes the Media Center host stand-in, then initializes and launches the
    /// add-in as Media Center does. Launch returns when the tray program exits.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var addIn = new W7CallerID.MyAddIn();
            addIn.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
            addIn.Launch(new AddInHost());
        }
    }
}
