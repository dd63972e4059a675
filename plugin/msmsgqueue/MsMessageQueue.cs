/*
 * Wraps one message queue behind BaseMessageQueue so callers can send and receive string or
 * byte-array messages. CreateQueue builds an instance and opens the queue at the given path,
 * creating it if absent, and picks a binary or XML formatter. Setup failures go into createQueueOk
 * and createQueueErrorMessage rather than being thrown. The queue field is set only in
 * CreateMessageQueue, so setup must succeed before any send or receive.
 */
using System;
using MSMQ.Messaging;

using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.plugin.msmsgqueue {
public class MsMessageQueue
	: BaseMessageQueue {
	private MessageQueue queue;

	public static BaseMessageQueue CreateQueue(string queueName, bool isProducer, bool isBinary,
		ZmHash config) {
		MsMessageQueue q = new MsMessageQueue();
		// Failures are reported only through createQueueOk, so callers must check that flag, as
		// Test does.
		q.CreateMessageQueue(queueName, isProducer, isBinary, config);
		return q;
	}

	public override void CreateMessageQueue(string queueName, bool isProducer, bool isBinary,
		ZmHash config) {
		base.CreateMessageQueue(queueName, isProducer, isBinary, config);
		string path = queueName;
		// An empty path returns before the queue is opened, leaving the queue field null.
		if (String.IsNullOrEmpty(path)) {
			createQueueOk = false;
			createQueueErrorMessage = "没有在web.config/app.config中设置系统异常消息的消息队列路径。";
			return;
		}

		try {
			if (MessageQueue.Exists(path)) {
				queue = new MessageQueue(path);
			}
			else {
				queue = MessageQueue.Create(path);
			}
			if (isBinary) {
				queue.Formatter = new BinaryMessageFormatter();
			}
			else {
				// The XML formatter is given both string and byte[] as known types, so either Get
				// method can read its bodies.
				queue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string), typeof(byte[]) });
			}
		}
		catch {
			createQueueOk = false;
			createQueueErrorMessage = "构造消息队列错误，需要的消息队列路径为：" + path;
		}
	}

	/// <summary>The oldest message, or null when none comes within the minute.</summary>
	private Message ReceiveOrNull() {
		try {
			return queue.Receive(new TimeSpan(0, 1, 0)); // 等待一分钟
		}
		catch (MessageQueueException e) when (e.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) {
			return null;
		}
	}

	public override string GetStringMessage(ZmHash config) {
		Message m = ReceiveOrNull();
		if (m is null) {
			return null;
		}
		else {
			// The as cast gives null when the body is not a string, so an empty queue and a wrong
			// body type look the same.
			return m.Body as string; // 返回消息
		}
	}

	public override void PublishStringMessage(string message, ZmHash config) {
		queue.Send(message);
	}

	public override void PublishByteArrayMessage(byte[] message, ZmHash config) {
		queue.Send(message);
	}

	public override byte[] GetByteArrayMessage(ZmHash config) {
		Message m = ReceiveOrNull();
		if (m is null) {
			return null;
		}
		else {
			return m.Body as byte[]; // 返回消息
		}
	}

	public static ZmReturnMsg Test(string queueName, string msg) {
		ZmHash config = new ZmHash();
		bool isProducer = true;
		bool isBinary = false;
		try {
			BaseMessageQueue bmq = CreateQueue(queueName, isProducer, isBinary, config);
			if (!bmq.createQueueOk) {
				return ZmReturnMsg.ErrorMsg(bmq.createQueueErrorMessage);
			}
			bmq.PublishStringMessage(msg, config);
			return ZmReturnMsg.OkMsg("创建了队列：" + queueName + "并发送了消息：" + msg);
		}
		catch (System.Exception ex) {
			return ZmReturnMsg.ErrorMsg(ex.Message);
		}
	}

	public static void TestRaw() {
		System.Console.WriteLine("Hello, Wo2rld!");
		// Creates the fixed private queue with a first message if it is missing, then sends a
		// dated message when the queue is writable.
		if (false == MessageQueue.Exists(@".\Private$\SampleQueueMSMQ")) {
			using (MessageQueue mq2 = MessageQueue.Create(@".\Private$\SampleQueueMSMQ")) {
				mq2.Label = "SampleQueueMSMQ";
				System.Console.WriteLine("已经创建了一个私有队列");
				System.Console.WriteLine("路径为:{0}", mq2.Path);
				System.Console.WriteLine("私有队列名字为:{0}", mq2.QueueName);
				mq2.Send("MSMQ Private Message", @"SampleQueueMSMQ");
			}
		}
		if (MessageQueue.Exists(@".\Private$\SampleQueueMSMQ")) {
			using MessageQueue mq = new MessageQueue(@".\Private$\SampleQueueMSMQ");
			if (mq.CanWrite) {
				mq.Send("Sending MSMQ private message" + DateTime.Now.ToLongDateString(),
					@"SampleQueueMSMQ");
			}
			System.Console.WriteLine("Private Message is sent to {0}", mq.Path);
		}
		// Blocks until console input arrives.
		System.Console.Read();
	}
}
}
