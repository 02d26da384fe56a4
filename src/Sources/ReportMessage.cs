/*
 * Holds a message text with its type and treats two instances as equal when both match. The hash
 * uses only the text, which stays consistent because equal instances always share it.
 */
namespace CyneNex.Sources
{
    class ReportMessage
    {
        public string Message { get; }
        public MessageType Type { get; }

        public ReportMessage(MessageType type, string message)
        {
            Type = type;
            Message = message;
        }

        public override int GetHashCode() => Message == null ? 0 : Message.GetHashCode();

        public override bool Equals(object obj)
        {
            ReportMessage other = obj as ReportMessage;
            return other != null && string.Equals(other.Message, Message) && other.Type.Equals(Type);
        }
    }
}
