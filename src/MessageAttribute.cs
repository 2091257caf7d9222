/*
 * Attribute carrying one MessageType, set once through its constructor and read via Type.
 */
namespace TcpConnectWrap
{
    class MessageAttribute : System.Attribute
    {
        public MessageAttribute(MessageType type)
        {
            this.Type = type;
        }
        public MessageType Type { get; private set; }
    }
}
