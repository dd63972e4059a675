// Stand-in for the MSMQ client (MSMQ.Messaging), a Windows service that can't run here: only the
// members that MsMessageQueue calls. Its queues live in the process, by path.
using System;
using System.Collections.Concurrent;

namespace MSMQ.Messaging
{
    public class Message
    {
        public object Body { get; set; }
        public string Label { get; set; }
    }

    public class BinaryMessageFormatter
    {
    }

    public class MessageQueue : IDisposable
    {
        private static readonly ConcurrentDictionary<string, BlockingCollection<Message>> queues =
            new ConcurrentDictionary<string, BlockingCollection<Message>>(StringComparer.OrdinalIgnoreCase);

        public string Path { get; }
        public string Label { get; set; }
        public object Formatter { get; set; }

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

        /// <summary>The oldest message, or null when none came within the timeout.</summary>
        public Message Receive(TimeSpan timeout)
        {
            return queues[Path].TryTake(out Message message, timeout) ? message : null;
        }

        public void Dispose()
        {
        }
    }
}
