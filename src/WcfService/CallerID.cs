using System.Drawing;
using System.Runtime.Serialization;

namespace WcfService
{
    /// <summary>
    /// One incoming call as the tray server sends it: the modem index, where it came from, the
    /// caller and the seconds the popup stays up.
    /// </summary>
    [DataContract]
    public class CallerID
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int Duration { get; set; }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public string Mac { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public string Line { get; set; }

        [DataMember]
        public Bitmap Image { get; set; }
    }
}
