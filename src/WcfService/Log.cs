using System;
using System.Runtime.Serialization;

namespace WcfService
{
    /// <summary>
    /// One logged call as the log service returns it.
    /// </summary>
    [DataContract]
    public class Log
    {
        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Line { get; set; }

        [DataMember]
        public byte[] Image { get; set; }
    }
}
