/*
 * Reply tagged LicenseAnswer carrying an id, a from/to date range, an active flag and error
 * details.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace TcpConnectWrap.Models
{
    [Message(MessageType.LicenseAnswer)]
    [Serializable]
    public class LicAnswer
    {
        public string licId;
        public DateTime from;
        public DateTime to;
        public bool active;
        public bool isError;
        public string errorMessage;
    }
}
