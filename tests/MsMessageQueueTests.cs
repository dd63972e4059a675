/*
 * Drives MsMessageQueue against local private queues: creating and reopening a queue, the failure
 * on an empty path, ordered string and byte-array delivery, the null read from an empty queue, and
 * the static Test and TestRaw helpers. Results of CreateQueue are read through createQueueOk,
 * createQueueErrorMessage and queueName rather than exceptions, and the config argument may be
 * null.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.plugin.msmsgqueue;
using Xunit;

public class MsMessageQueueTests
{
    /// <summary>
    /// A private queue on the local machine, made unique by the GUID.
    /// </summary>
    static string NewPath() => @".\Private$\test" + Guid.NewGuid().ToString("N");

    [Fact]
    public void CreateQueueCreatesOrOpensAndRefusesAnEmptyPath()
    {
        string path = NewPath();
        Assert.True(MsMessageQueue.CreateQueue(path, true, false, new ZmHash()).createQueueOk);
        // With the first flag false the existing queue is opened, and queueName reports the path
        // as given.
        var opened = MsMessageQueue.CreateQueue(path, false, false, new ZmHash());
        Assert.True(opened.createQueueOk);
        Assert.Equal(path, opened.queueName);

        // An empty path is reported through the result's flag and message instead of an exception.
        var empty = MsMessageQueue.CreateQueue("", true, false, new ZmHash());
        Assert.False(empty.createQueueOk);
        Assert.False(string.IsNullOrEmpty(empty.createQueueErrorMessage));
    }

    [Fact]
    public void MessagesComeBackInTheOrderSent()
    {
        string path = NewPath();
        var producer = MsMessageQueue.CreateQueue(path, true, false, new ZmHash());
        producer.PublishStringMessage("first", null);
        producer.PublishStringMessage("second", null);
        // A second object on the same path reads what the producer sent, first message first.
        var consumer = MsMessageQueue.CreateQueue(path, false, false, null);
        Assert.Equal("first", consumer.GetStringMessage(null));
        Assert.Equal("second", consumer.GetStringMessage(null));

        // This queue is created with the second flag true and carries byte arrays.
        var binary = MsMessageQueue.CreateQueue(NewPath(), true, true, null);
        binary.PublishByteArrayMessage(Encoding.UTF8.GetBytes("bytes"), null);
        // Both queues are empty after this read, and the two final reads run in parallel so their
        // one-minute waits overlap instead of adding up.
        Assert.Equal("bytes", Encoding.UTF8.GetString(binary.GetByteArrayMessage(null)));
        // An empty queue gives null once the minute's wait is over.
        Parallel.Invoke(() => Assert.Null(consumer.GetStringMessage(null)), () => Assert.Null(binary.GetByteArrayMessage(null)));
    }

    [Fact]
    public void TestAndTestRawSend()
    {
        Assert.True(MsMessageQueue.Test(NewPath(), "hello").IsStatusOk());
        // Test reports a failed status for an empty path rather than throwing.
        Assert.False(MsMessageQueue.Test("", "hello").IsStatusOk());

        // TestRaw prints both forms of the sample queue path and leaves two messages on that
        // queue, which the reads below take in order.
        string output = ConsoleRun.Capture(MsMessageQueue.TestRaw);
        Assert.Contains(@":.\Private$\SampleQueueMSMQ", output);
        Assert.Contains(@":Private$\SampleQueueMSMQ", output);
        var queue = MsMessageQueue.CreateQueue(@".\Private$\SampleQueueMSMQ", false, false, null);
        Assert.Equal("MSMQ Private Message", queue.GetStringMessage(null));
        Assert.StartsWith("Sending MSMQ private message", queue.GetStringMessage(null));
    }
}
