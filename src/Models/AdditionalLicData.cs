/*
 * Message tagged AdditionalLicData pairing a signature string with a CertInfo.
 */
using System;

namespace TcpConnectWrap.Models
{
    [Message(MessageType.AdditionalLicData)]
    [Serializable]
    public class AdditionalLicData
    {
        public string signature;
        public CertInfo certificate;
    }
}
