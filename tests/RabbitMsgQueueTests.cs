/*
 * Exercises RabbitMsgQueue against a RabbitMQ broker: one-shot static publish and get helpers with
 * their status messages, a rabbitmqctl count showing those helpers leave no connection open, queue
 * objects made as producer or consumer, and the Test and TestRaw helpers. Each test uses a fresh
 * queue name, except the TestRaw check, which drains and reuses a queue named hello.
 */
using System;
using System.Text;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.plugin.rabbitmsgqueue;
using Xunit;

// Needs RabbitMQ on localhost:5672 (servers.sh).
public class RabbitMsgQueueTests
{
    /// <summary>
    /// One empty config shared by every call.
    /// </summary>
    static readonly ZmHash config = new ZmHash();

    static string NewQueue() => "test" + Guid.NewGuid().ToString("N");

    [Fact]
    public void OneMessageIsPublishedAndFetchedOnce()
    {
        string queue = NewQueue();
        Assert.True(RabbitMsgQueue.PublicOneStringMessage(queue, "hello", config).IsStatusOk());
        var msg = RabbitMsgQueue.GetOneStringMessage(queue, config);
        Assert.True(msg.IsStatusOk());
        Assert.Equal("hello", msg.MsgContent);
        // GetReturnMsgBytesData gives the raw body of a fetched message, here the UTF-8 bytes of
        // hello.
        Assert.Equal("hello", Encoding.UTF8.GetString(RabbitMsgQueue.GetReturnMsgBytesData(msg)));
        // A declared but empty queue gives a failed status with content nomsg rather than null or
        // an exception.
        var none = RabbitMsgQueue.GetOneStringMessage(queue, config);
        Assert.False(none.IsStatusOk());
        Assert.Equal("nomsg", none.MsgContent);

        RabbitMsgQueue.PublicOneByteArrayMessage(queue, new byte[] { 1, 2, 3 }, config);
        // Byte arrays come back unchanged through the same one-shot path.
        Assert.Equal(new byte[] { 1, 2, 3 }, RabbitMsgQueue.GetReturnMsgBytesData(RabbitMsgQueue.GetOneByteArrayMessage(queue, config)));
    }

    static int OpenConnections()
    {
        // rabbitmqctl must be on the PATH; -q and no headers leave one connection name per output
        // line.
        var info = new System.Diagnostics.ProcessStartInfo("rabbitmqctl", "list_connections -q --no-table-headers name") { RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(info);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Empty entries are dropped so the trailing newline is not counted; no connections gives
        // 0.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    [Fact]
    public void OneShotHelpersCloseTheirConnections()
    {
        // The check at the end needs no more connections than at the start, however many existed
        // before.
        int before = OpenConnections();
        string queue = NewQueue();
        RabbitMsgQueue.PublicOneStringMessage(queue, "hello", config);
        RabbitMsgQueue.GetOneStringMessage(queue, config);
        RabbitMsgQueue.GetOneStringMessage(queue, config);
        // Getting from a queue that was never published to throws, unlike the nomsg result for an
        // empty known queue, and its connection must still be closed.
        Assert.ThrowsAny<Exception>(() => RabbitMsgQueue.GetOneStringMessage(NewQueue(), config));
        RabbitMsgQueue.Test(queue, "check");
        Assert.True(OpenConnections() <= before);
    }

    [Fact]
    public void QueueObjectPublishesAndGets()
    {
        string queue = NewQueue();
        BaseMessageQueue producer = RabbitMsgQueue.CreateQueue(queue, true, false, config);
        Assert.True(producer.createQueueOk);
        producer.PublishStringMessage("text", config);
        producer.PublishByteArrayMessage(new byte[] { 7 }, config);
        // The producer closes before the consumer opens; the messages stay in the queue.
        producer.CloseQueue();

        RabbitMsgQueue consumer = RabbitMsgQueue.CreateConsumerQueue(queue, config);
        Assert.Equal("text", consumer.GetStringMessage(config));
        // hasGetMessageOk reflects the last get, true after a message and false after the empty
        // read.
        Assert.True(consumer.hasGetMessageOk);
        Assert.Equal(new byte[] { 7 }, consumer.GetByteArrayMessage(config));
        // An empty queue gives null here rather than a status message.
        Assert.Null(consumer.GetStringMessage(config));
        Assert.False(consumer.hasGetMessageOk);
        consumer.CloseQueue();

        RabbitMsgQueue second = RabbitMsgQueue.CreateProducerQueue(NewQueue(), config);
        Assert.True(second.createQueueOk);
        second.CloseQueue();
    }

    [Fact]
    public void TestAndTestRawPublish()
    {
        string queue = NewQueue();
        Assert.True(RabbitMsgQueue.Test(queue, "check").IsStatusOk());
        Assert.Equal("check", RabbitMsgQueue.GetOneStringMessage(queue, config).MsgContent);

        // An empty message is published first so the hello queue exists, then the loop drains
        // whatever it holds.
        RabbitMsgQueue.PublicOneStringMessage("hello", "", config);
        while (RabbitMsgQueue.GetOneStringMessage("hello", config).IsStatusOk())
        {
        }
        // TestRaw reads lines from standard input and publishes them until the first empty line,
        // so a and b are sent and c is not.
        ConsoleRun.Capture(RabbitMsgQueue.TestRaw, "a\nb\n\nc\n");
        Assert.Equal("a", RabbitMsgQueue.GetOneStringMessage("hello", config).MsgContent);
        Assert.Equal("b", RabbitMsgQueue.GetOneStringMessage("hello", config).MsgContent);
        Assert.False(RabbitMsgQueue.GetOneStringMessage("hello", config).IsStatusOk());
    }
}
