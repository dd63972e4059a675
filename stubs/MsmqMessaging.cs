// Stand-in for the MSMQ client (MSMQ.Messaging), a Windows service that can't run here: only the
// members that MsMessageQueue calls. Its queues live in the process, by path. As in MSMQ, a
// receive that times out throws, and a body is read through the queue's formatter: the default XML
// formatter reads only the target types it was given.
using System;
using System.Collections.Concurrent;

namespace MSMQ.Messaging
{
    public class Message
    {
        private object body;

        public object Body
        {
            get => Formatter is XmlMessageFormatter xml && Array.IndexOf(xml.TargetTypes, body.GetType()) < 0
                ? throw new InvalidOperationException("The XML formatter has no target type " + body.GetType())
                : body;
            set => body = value;
        }

        public string Label { get; set; }
        public object Formatter { get; set; }
    }

    public class BinaryMessageFormatter
    {
    }

    public class XmlMessageFormatter
    {
        public Type[] TargetTypes { get; }

        public XmlMessageFormatter() : this(new Type[0])
        {
        }

        public XmlMessageFormatter(Type[] targetTypes)
        {
            TargetTypes = targetTypes;
        }
    }

    public enum MessageQueueErrorCode
    {
        IOTimeout,
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueErrorCode MessageQueueErrorCode { get; }

        public MessageQueueException(MessageQueueErrorCode code) : base("Timeout for the requested operation has expired.")
        {
            MessageQueueErrorCode = code;
        }
    }

    public class MessageQueue : IDisposable
    {
        private static readonly ConcurrentDictionary<string, BlockingCollection<Message>> queues =
            new ConcurrentDictionary<string, BlockingCollection<Message>>(StringComparer.OrdinalIgnoreCase);

        public string Path { get; }
        public string Label { get; set; }
        public object Formatter { get; set; } = new XmlMessageFormatter();

        public MessageQueue(string path)
        {
            Path = path;
        }

        /// <summary>The path without its machine part, such as Private$\name.</summary>
        public string QueueName => Path.Substring(Path.IndexOf('\\') + 1);

        public bool CanWrite => Exists(Path);

        public static bool Exists(string path)
        {
            return queues.ContainsKey(path);
        }

        public static MessageQueue Create(string path)
        {
            if (!queues.TryAdd(path, new BlockingCollection<Message>()))
            {
                throw new InvalidOperationException("A queue already exists at " + path);
            }
            return new MessageQueue(path);
        }

        public void Send(object body)
        {
            Send(body, null);
        }

        public void Send(object body, string label)
        {
            queues[Path].Add(new Message() { Body = body, Label = label });
        }

        /// <summary>The oldest message, read through this queue's formatter.</summary>
        public Message Receive(TimeSpan timeout)
        {
            if (!queues[Path].TryTake(out Message message, timeout))
            {
                throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
            }
            message.Formatter = Formatter;
            return message;
        }

        public void Dispose()
        {
        }
    }
}
