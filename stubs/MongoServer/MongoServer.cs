// Stand-in for a MongoDB server: the wire-protocol listener (OP_QUERY handshake, OP_MSG commands), written for this project's tests and local runs.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace NationalInstruments.Skyline.Stubs.MongoServer
{
    /// <summary>
    /// An in-memory MongoDB server on 127.0.0.1 that the MongoDB C# driver can talk to.
    /// It answers the commands the driver sends from data it holds; nothing is persisted.
    /// </summary>
    public sealed class MongoServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const uint ChecksumPresent = 1;
        private const uint MoreToCome = 2;

        private readonly int requestedPort;
        private readonly CommandHandler handler = new CommandHandler();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;
        private Thread acceptThread;
        private int nextConnectionId;
        private int nextRequestId;

        /// <summary>Creates a server for the given port; 0 picks a free port when started.</summary>
        public MongoServer(int port)
        {
            if (port < 0 || port > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException(nameof(port));
            requestedPort = port;
            Port = port;
        }

        /// <summary>The port listened on (the one picked, once started with port 0).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            lock (clients)
            {
                if (listener != null)
                    throw new InvalidOperationException("The server is already started.");
                var socket = new TcpListener(IPAddress.Loopback, requestedPort);
                socket.Start();
                listener = socket;
                Port = ((IPEndPoint)socket.LocalEndpoint).Port;
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MongoServer accept" };
                acceptThread.Start(listener);
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (clients)
            {
                if (listener == null)
                    return;
                listener.Stop();
                listener = null;
                thread = acceptThread;
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
            thread.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop(object state)
        {
            var socket = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = socket.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                lock (clients)
                {
                    if (listener != socket)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                }
                int connectionId = Interlocked.Increment(ref nextConnectionId);
                new Thread(() => Serve(client, connectionId)) { IsBackground = true, Name = "MongoServer connection " + connectionId }.Start();
            }
        }

        /// <summary>Reads messages from one connection and answers each, until the peer closes it or the server stops.</summary>
        private void Serve(TcpClient client, int connectionId)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var header = new byte[16];
                while (true)
                {
                    stream.ReadExactly(header);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    // Opcodes other than OP_QUERY and OP_MSG end the connection here,
                    // OP_COMPRESSED included, whereas a MongoDB server decompresses OP_COMPRESSED
                    // messages.
                    if (length < 16 || length > 48000000 || (opCode != OpQuery && opCode != OpMsg))
                        return;
                    var body = new byte[length - 16];
                    stream.ReadExactly(body);
                    byte[] reply = opCode == OpQuery ? HandleQuery(body, requestId, connectionId) : HandleMessage(body, requestId, connectionId);
                    if (reply != null)
                        stream.Write(reply);
                }
            }
            catch (Exception)
            {
                // The peer closed the connection, the server stopped, or the message was malformed: drop the connection.
            }
            finally
            {
                client.Close();
                lock (clients)
                {
                    clients.Remove(client);
                }
            }
        }

        /// <summary>OP_QUERY, used by the driver for the connection handshake: a command on "db.$cmd", answered with OP_REPLY.</summary>
        private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
        {
            int position = 4;
            int end = Array.IndexOf(body, (byte)0, position);
            string collectionName = Encoding.UTF8.GetString(body, position, end - position);
            position = end + 1 + 8;
            BsonDocument query = ReadDocument(body, ref position);
            if (query.TryGetValue("$query", out BsonValue wrapped))
                query = wrapped.AsBsonDocument;
            BsonDocument result;
            var prefix = new byte[20]; // responseFlags, cursorID, startingFrom, numberReturned
            BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(16), 1);
            if (collectionName.EndsWith(".$cmd", StringComparison.Ordinal))
            {
                query["$db"] = collectionName.Substring(0, collectionName.Length - 5);
                result = handler.Execute(query, connectionId);
            }
            else
            {
                prefix[0] = 2; // QueryFailure
                result = new BsonDocument { { "$err", "OP_QUERY is only supported for commands" }, { "code", 2 } };
            }
            return Frame(OpReply, requestId, prefix, result.ToBson());
        }

        /// <summary>OP_MSG: a kind-0 command body plus kind-1 document sequences, which join the command as arrays.</summary>
        private byte[] HandleMessage(byte[] body, int requestId, int connectionId)
        {
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
            // The trailing CRC-32C checksum is only skipped here, whereas a MongoDB server
            // verifies it and rejects a message whose checksum does not match.
            int end = body.Length - ((flags & ChecksumPresent) != 0 ? 4 : 0);
            int position = 4;
            BsonDocument command = null;
            var sequences = new List<(string Name, BsonArray Documents)>();
            while (position < end)
            {
                byte kind = body[position++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref position);
                    continue;
                }
                int sectionEnd = position + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
                int nameEnd = Array.IndexOf(body, (byte)0, position + 4);
                string name = Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
                position = nameEnd + 1;
                var documents = new BsonArray();
                while (position < sectionEnd)
                    documents.Add(ReadDocument(body, ref position));
                sequences.Add((name, documents));
            }
            foreach (var sequence in sequences)
                command[sequence.Name] = sequence.Documents;
            BsonDocument result = handler.Execute(command, connectionId);
            return (flags & MoreToCome) != 0 ? null : Frame(OpMsg, requestId, new byte[5], result.ToBson()); // flagBits 0, section kind 0
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int position)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(position));
            BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(position, length).ToArray());
            position += length;
            return document;
        }

        private byte[] Frame(int opCode, int responseTo, byte[] prefix, byte[] document)
        {
            var message = new byte[16 + prefix.Length + document.Length];
            BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref nextRequestId));
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
            prefix.CopyTo(message, 16);
            document.CopyTo(message, 16 + prefix.Length);
            return message;
        }
    }
}
