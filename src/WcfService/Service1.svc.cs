/*
 * Implements the IService contract, where Call returns the name carried in the CallerID it
 * receives.
 */
using System.Collections.Generic;
using System.Management;
using System.ServiceModel;

namespace WcfService
{
    public class Service1 : IService
    {
        public string Call(CallerID Caller)
        {
            // A null Caller throws a NullReferenceException here.
            return Caller.Name;
        }

        
        public List<Log> Logs(string Last, string Phone)
        {
            return null;
        }

        public void HangUp(int Id) { }

        // ReSharper disable once EmptyConstructor
        public Service1()
        {
        }
    }
}
