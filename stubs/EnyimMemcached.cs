// Stand-in for the EnyimMemcachedCore client, which no registry here serves: only the members that
// MemcachedCache calls. It speaks memcached's text protocol over one TCP connection to the
// configured server.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Microsoft.Extensions.Logging;

namespace Enyim.Caching.Configuration
{
    public class MemcachedClientOptions
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Only the last server given is kept, whereas the library's options collect every server
        /// added.
        /// </summary>
        public void AddServer(string host, int port)
        {
            Host = host;
            Port = port;
        }
    }

    public class MemcachedClientConfiguration
    {
        public MemcachedClientOptions Options { get; }

        /// <summary>
        /// The logger factory is ignored here.
        /// </summary>
        public MemcachedClientConfiguration(ILoggerFactory loggerFactory, MemcachedClientOptions options)
        {
            Options = options;
        }
    }
}

namespace Enyim.Caching.Memcached
{
    /// <summary>
    /// One TCP connection to a memcached server, opened on first use; one request at a time.
    /// </summary>
    public class MemcachedNode : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private Stream stream;

        public MemcachedNode(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Sends a command line (and its data block) and gives back the reply's first line and,
        /// for a get that found the key, the value's bytes.
        /// </summary>
        public string Request(string command, byte[] data, out byte[] value)
        {
            lock (this)
            {
                stream ??= new BufferedStream(new TcpClient(host, port).GetStream());
                byte[] line = Encoding.UTF8.GetBytes(command + "\r\n");
                stream.Write(line);
                if (data != null)
                {
                    stream.Write(data);
                    stream.Write(Encoding.ASCII.GetBytes("\r\n"));
                }
                stream.Flush();
                string reply = ReadLine();
                value = null;
                if (reply.StartsWith("VALUE "))
                {
                    value = new byte[int.Parse(reply.Split(' ')[3])];
                    stream.ReadExactly(value);
                    ReadLine();
                    reply = ReadLine();
                }
                if (reply.Contains("ERROR"))
                {
                    throw new IOException("memcached: " + reply);
                }
                return reply;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                stream?.Dispose();
                stream = null;
            }
        }

        private string ReadLine()
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new EndOfStreamException("memcached closed the connection");
                }
                line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }
    }
}

namespace Enyim.Caching
{
    public class MemcachedClient : IDisposable
    {
        private readonly MemcachedNode node;

        public MemcachedClient(ILoggerFactory loggerFactory, MemcachedClientConfiguration configuration)
        {
            node = new MemcachedNode(configuration.Options.Host, configuration.Options.Port);
        }

        public object Get(string key)
        {
            node.Request("get " + key, null, out byte[] value);
            return value == null ? null : Encoding.UTF8.GetString(value);
        }

        public bool Set(string key, object value, int seconds)
        {
            // The value is stored as its ToString text in UTF-8 with flags 0, so Get gives back a
            // string whatever type was set, while the library's transcoder keeps the type.
            byte[] data = Encoding.UTF8.GetBytes(value.ToString());
            return node.Request($"set {key} 0 {seconds} {data.Length}", data, out _) == "STORED";
        }

        public bool Set(string key, object value, TimeSpan timeSpan)
        {
            return Set(key, value, (int)timeSpan.TotalSeconds);
        }

        public bool Remove(string key)
        {
            return node.Request("delete " + key, null, out _) == "DELETED";
        }

        public void Dispose()
        {
            node.Dispose();
        }
    }
}
