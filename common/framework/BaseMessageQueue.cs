/*
 * Abstract message queue: a subclass publishes and gets messages as strings or byte arrays, and
 * each call takes a config hash. The base CreateMessageQueue only stores the name and sets
 * createQueueOk to true, and the base CloseQueue does nothing. Both are virtual, so a subclass can
 * replace them.
 */
namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    public abstract class BaseMessageQueue
    {
        public string? queueName;
        public bool createQueueOk;
        public string? createQueueErrorMessage;
        public bool hasGetMessageOk;

        public virtual void CreateMessageQueue(string queueName, bool isProducer, bool isBinary, ZmHash config)
        {
            this.queueName = queueName;
            createQueueOk = true;
        }

        public virtual void CloseQueue()
        {
        }

        public abstract void PublishStringMessage(string message, ZmHash config);

        public abstract void PublishByteArrayMessage(byte[] message, ZmHash config);

        public abstract byte[]? GetByteArrayMessage(ZmHash config);

        public abstract string? GetStringMessage(ZmHash config);
    }
}
