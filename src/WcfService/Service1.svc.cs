using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace WcfService
{
    public class Service1 : IService
    {
        /// <summary>
        /// NoInlining stops the JIT from inlining this method into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Call(CallerID Caller)
        {
            // A null Caller throws NullReferenceException; otherwise Name is returned as is, even
            // when null.
            return Caller.Name;
        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Log> Logs(string Last, string Phone)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HangUp(int Id) { }

        // ReSharper disable once EmptyConstructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Service1()
        {
        }
    }
}
