/*
 * Request tagged LicenseRequest with string fields and an optional integer CRMID.
 */
using System;

namespace TcpConnectWrap.Models
{
    [Message(MessageType.LicenseRequest)]
    [Serializable]
    public class LicRequest
    {
        public string project;
        public string indentifier;
        public int? CRMID;
        public string RMS;
    }
}
