/*
 * Sends and receives messages over a RabbitMQ broker on localhost, where each RabbitMsgQueue
 * instance holds one open connection and channel for one queue. The static one-shot helpers create
 * an instance through CreateProducerQueue or CreateConsumerQueue and check createQueueOk. They
 * then do a single publish or get and close in a finally block, so the connection is released on
 * every path. Creating a producer declares the queue, while creating a consumer only opens the
 * connection. Messages travel through the default exchange with the queue name as routing key, and
 * the string variants convert through UTF-8 before delegating to the byte-array methods.
 */
using RabbitMQ.Client;
using System;
using System.Linq;
using System.Text;
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.plugin.rabbitmsgqueue
{
    public class RabbitMsgQueue : BaseMessageQueue
    {
        /// <summary>
        /// Both stay null when opening the connection fails; CloseQueue checks each for null so it
        /// can run after a failed create.
        /// </summary>
        IConnection? connection;
        IModel? channel;
        /// <summary>
        /// Returns an Ok message after publishing, or an error carrying the creation exception
        /// text; an exception thrown by the publish itself reaches the caller after the queue is
        /// closed.
        /// </summary>
        public static ZmReturnMsg PublicOneByteArrayMessage(string queueName, byte[] message, ZmHash config)
        {
            var retMsg = ZmReturnMsg.OkMsg();
            RabbitMsgQueue mq = CreateProducerQueue(queueName, config);
            try
            {
                if (! mq.createQueueOk)
                {
                    return ZmReturnMsg.ErrorMsg(mq.createQueueErrorMessage!);
                }
                mq.PublishByteArrayMessage(message, config);
                return retMsg;
            }
            finally
            {
                mq.CloseQueue();
            }
        }
        public static ZmReturnMsg PublicOneStringMessage(string queueName, string message, ZmHash config)
        {
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            return PublicOneByteArrayMessage(queueName, messageBytes, config);
        }
        /// <summary>
        /// Fetches at most one message: the result holds the body under key "data", or is the error
        /// "nomsg" when the queue was empty, which BasicGet signals by returning null.
        /// </summary>
        public static ZmReturnMsg GetOneByteArrayMessage(string queueName, ZmHash config)
        {
            var retMsg = ZmReturnMsg.OkMsg();
            RabbitMsgQueue mq = CreateConsumerQueue(queueName, config);
            try
            {
                if (!mq.createQueueOk)
                {
                    return ZmReturnMsg.ErrorMsg(mq.createQueueErrorMessage!);
                }
                var data = mq.GetByteArrayMessage(config);
                if (!mq.hasGetMessageOk)
                {
                    return ZmReturnMsg.ErrorMsg("nomsg");
                }
                retMsg.Add("data", data!);
                return retMsg;
            }
            finally
            {
                mq.CloseQueue();
            }
        }
        /// <summary>
        /// On success the decoded text goes into MsgContent while the raw bytes stay under "data";
        /// error results pass through unchanged.
        /// </summary>
        public static ZmReturnMsg GetOneStringMessage(string queueName, ZmHash config)
        {
            var retMsg = GetOneByteArrayMessage(queueName, config);
            if (retMsg.IsStatusOk())
            {
                retMsg.MsgContent = System.Text.Encoding.UTF8.GetString(retMsg.GetByteArrayValue("data")!);
            }
            return retMsg;
        }

        public static byte[]? GetReturnMsgBytesData(ZmReturnMsg retMsg)
        {
            return retMsg.GetByteArrayValue("data");
        }

        /// <summary>
        /// Unlike the one-shot helpers, this hands the caller a live queue, so the caller must call
        /// CloseQueue itself.
        /// </summary>
        public static BaseMessageQueue CreateQueue(string queueName, bool isProducer, bool isBinary, ZmHash config)
        {
            RabbitMsgQueue mq = new RabbitMsgQueue();
            mq.CreateMessageQueue(queueName, isProducer, isBinary, config);
            return mq;
        }
        /// <summary>
        /// Does the work of CreateConsumerQueue, plus the declare of CreateProducerQueue when
        /// isProducer is set, on an existing instance; a connection failure and a declare failure
        /// both end with createQueueOk false and the exception text.
        /// </summary>
        public override void CreateMessageQueue(string queueName, bool isProducer, bool isBinary, ZmHash config)
        {
            base.CreateMessageQueue(queueName, isProducer, isBinary, config);
            try
            {
                var factory = new ConnectionFactory() { HostName = "localhost" };
                connection = factory.CreateConnection();
                channel = connection.CreateModel();
                this.queueName = queueName;
                createQueueOk = true;
                if (isProducer)
                {
                    try
                    {
                        // Redeclaring an existing queue with the same flags succeeds on the
                        // broker; the queue is non-durable, so it does not survive a broker
                        // restart.
                        channel.QueueDeclare(queue: queueName,
                                  durable: false,
                                  exclusive: false,
                                  autoDelete: false,
                                  arguments: null);

                    }
                    catch (Exception e)
                    {
                        createQueueOk = false;
                        createQueueErrorMessage = e.Message;
                    }
                }
            }
            catch (Exception e)
            {
                createQueueOk = false;
                createQueueErrorMessage = e.Message;
            }
        }
        /// <summary>
        /// Adds the declare only when the connection opened; if the declare fails the connection
        /// stays open, so the caller must still call CloseQueue.
        /// </summary>
        public static RabbitMsgQueue CreateProducerQueue(string queueName, ZmHash config)
        {
            RabbitMsgQueue mq = CreateConsumerQueue(queueName, config);
            if (mq.createQueueOk)
            {
                try
                {
                    mq.channel!.QueueDeclare(queue: queueName,
                              durable: false,
                              exclusive: false,
                              autoDelete: false,
                              arguments: null);
                }
                catch (Exception e)
                {
                    mq.createQueueOk = false;
                    mq.createQueueErrorMessage = e.Message;
                }
            }
            return mq;
        }
        /// <summary>
        /// Never throws: any connection error is captured in createQueueOk and
        /// createQueueErrorMessage, which callers must check before touching channel.
        /// </summary>
        public static RabbitMsgQueue CreateConsumerQueue(string queueName, ZmHash config)
        {
            RabbitMsgQueue mq = new RabbitMsgQueue();
            try
            {
                var factory = new ConnectionFactory() { HostName = "localhost" };
                mq.connection = factory.CreateConnection();
                mq.channel = mq.connection.CreateModel();
                mq.queueName = queueName;
                mq.createQueueOk = true;
            }
            catch (Exception e)
            {
                mq.createQueueOk = false;
                mq.createQueueErrorMessage = e.Message;
            }
            return mq;
        }

        /// <summary>
        /// Closes the channel before its connection; the fields keep their references afterwards.
        /// </summary>
        public override void CloseQueue()
        {
            if (channel != null)
            {
                channel.Close();
            }
            if (connection != null)
            {
                connection.Close();
            }
        }
        public override void PublishStringMessage(string message, ZmHash config)
        {
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            PublishByteArrayMessage(messageBytes, config);
        }
        /// <summary>
        /// The empty exchange name selects the broker's default exchange, which routes by routing
        /// key straight to the queue of that name, so queueName must have been set by a create
        /// method first.
        /// </summary>
        public override void PublishByteArrayMessage(byte[] message, ZmHash config)
        {
            channel!.BasicPublish(exchange: "",
                     routingKey: this.queueName!,
                     basicProperties: null,
                     body: message);
        }
        public override byte[]? GetByteArrayMessage(ZmHash config)
        {
            // With autoAck true the broker removes the message as soon as it is handed over, so a
            // message is gone even if the caller fails after this call.
            var msgResult = channel!.BasicGet(this.queueName!, autoAck: true);
            if (msgResult  == null)
            {
                this.hasGetMessageOk = false;
                return null;
            }
            var body = msgResult.Body;
            this.hasGetMessageOk = true;
            // ToArray returns a fresh array the caller owns, independent of the delivered body.
            return body.ToArray();
        }
        /// <summary>
        /// Null means no message was waiting; decoding assumes the publisher used UTF-8.
        /// </summary>
        public override string? GetStringMessage(ZmHash config)
        {
            byte[]? body = this.GetByteArrayMessage(config);
            if (body == null)
            {
                return null;
            }
            return System.Text.Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// Manual check of the instance path: declares the queue, publishes one string and returns
        /// an Ok message naming both; any exception comes back as an error message.
        /// </summary>
        public static ZmReturnMsg Test(string queueName, string msg)
        {
            ZmHash hash = new ZmHash();
            bool isProducer = true;
            bool isBinary = false;
            try
            {
                BaseMessageQueue mq = CreateQueue(queueName, isProducer, isBinary, hash);
                mq.PublishStringMessage(msg, hash);
                mq.CloseQueue();
                return ZmReturnMsg.OkMsg("创建了队列：" + queueName + "并发送了消息：" + msg);
            }
            catch (Exception e)
            {
                return ZmReturnMsg.ErrorMsg(e.Message);
            }
        }

        /// <summary>
        /// Interactive console publisher to the fixed queue "hello"; the using blocks dispose the
        /// channel and then the connection when the loop ends.
        /// </summary>
        public static void TestRaw()
        {
            var factory = new ConnectionFactory();
            factory.HostName = "localhost";
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                channel.QueueDeclare(queue: "hello",
                                     durable: false,
                                     exclusive: false,
                                     autoDelete: false,
                                     arguments: null);

                Console.WriteLine("请输入要发送的消息内容：");

                string? message = null;
                // The loop ends on an empty line or at end of input, where ReadLine returns null.
                while(! string.IsNullOrEmpty(message = Console.ReadLine()))
                {
                    var body = Encoding.UTF8.GetBytes(message);

                    channel.BasicPublish(exchange: "",
                                         routingKey: "hello",
                                         basicProperties: null,
                                         body: body);

                    Console.WriteLine("[x] Sent {0}", message);
                }
            }

        }
    }
}
