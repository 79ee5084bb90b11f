using System;
using System.ServiceModel;
using WcfService;

namespace ReceiverHostExample
{
    /// <summary>
    /// Hosts Service1 at net.tcp://localhost:8000, the receivers' port, with the binding the tray
    /// program sends with, until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding();
            tcpBinding.MaxReceivedMessageSize = 1000000;
            tcpBinding.ReaderQuotas.MaxArrayLength = 1000000;
            tcpBinding.Security.Mode = SecurityMode.None;
            ServiceHost host = new ServiceHost(typeof(Service1));
            host.AddServiceEndpoint(typeof(IService), tcpBinding, "net.tcp://localhost:8000");
            host.Open();
            Console.WriteLine("Service1 listens on net.tcp://localhost:8000; Enter stops it.");
            Console.ReadLine();
            host.Close();
        }
    }
}
