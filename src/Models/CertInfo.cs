/*
 * Message tagged CertInfo carrying an openCert string and an issuedDate timestamp.
 */
using System;

namespace TcpConnectWrap.Models
{
    [Message(MessageType.CertInfo)]
    [Serializable]
    public class CertInfo
    {
        public string openCert;
        public DateTime issuedDate;
    }
}
