using Net.Wire;

namespace Net
{
    /// <summary>What Requests forwards to while a session runs.</summary>
    public interface IRequests
    {
        ushort Send(byte req, BitWriter args, Prediction prediction, ReplyHandler done);
        void Handle(byte req, RequestHandler handler);
        void Peek(TargetRef target);
    }
}
