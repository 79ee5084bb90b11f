using System.Collections.Generic;
using System.ServiceModel;

namespace WcfService
{
    /// <summary>
    /// Contract between the tray server and its receivers: Call hands a caller on, Logs reads the
    /// call log and HangUp ends the call on a modem.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        string Call(CallerID Caller);

        [OperationContract]
        List<Log> Logs(string Last, string Phone);

        [OperationContract]
        void HangUp(int Id);
    }
}
