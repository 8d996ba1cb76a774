using Common.Enum;
using Common.Model;

namespace Server
{
    public abstract class ServerFunction : IDisposable
    {
        protected ServerFunction(Functions function, MsgType msgType)
        {
            Function = function;
            MsgType = msgType;
        }

        public Functions Function { get; }
        public MsgType MsgType { get; }

        public void Start() => OnStartup();

        // The server hands each incoming message here.
        public void Receive(MsgModels msg) => IncomingMsg(msg);

        public void Dispose() => dispose();

        protected abstract void OnStartup();
        protected abstract void IncomingMsg(MsgModels msg);
        public abstract void Stop();
        protected abstract void dispose();
    }
}
