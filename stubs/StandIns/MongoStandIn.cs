// Stand-in for a MongoDB server: a small wire-protocol server on 127.0.0.1 that keeps its collections in memory.
// It answers the handshake (OP_QUERY / OP_REPLY) and the OP_MSG commands that MongoDB.Driver 3.14.0 sends for
// iWCS: insert; find (filter, sort, limit); update ($set, multi); delete (limit 0 or 1); the aggregate of
// CountDocuments ($match, $group that counts); ok:1 for the rest. Filters: field equality, $ne, $and.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace StandIns
{
    public class MongoStandIn
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private readonly TcpListener listener;
        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();

        public MongoStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                BinaryReader reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        int requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        int opCode = reader.ReadInt32();
                        BinaryReader message = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                        if (opCode == OpQuery)
                        {
                            message.ReadInt32();
                            ReadCString(message);
                            message.ReadInt32();
                            message.ReadInt32();
                            MemoryStream reply = new MemoryStream();
                            BinaryWriter writer = new BinaryWriter(reply);
                            writer.Write(0);
                            writer.Write(0L);
                            writer.Write(0);
                            writer.Write(1);
                            writer.Write(Run(ReadDocument(message)));
                            Send(stream, requestId, OpReply, reply.ToArray());
                        }
                        else if (opCode == OpMsg)
                        {
                            uint flags = message.ReadUInt32();
                            long end = message.BaseStream.Length - ((flags & 1) != 0 ? 4 : 0);
                            BsonDocument command = new BsonDocument();
                            while (message.BaseStream.Position < end)
                            {
                                if (message.ReadByte() == 0)
                                {
                                    command.Merge(ReadDocument(message), true);
                                    continue;
                                }
                                long sectionEnd = message.BaseStream.Position + message.ReadInt32();
                                string identifier = ReadCString(message);
                                BsonArray documents = new BsonArray();
                                while (message.BaseStream.Position < sectionEnd)
                                {
                                    documents.Add(ReadDocument(message));
                                }
                                command[identifier] = documents;
                            }
                            if ((flags & 2) == 0)
                            {
                                byte[] reply = Run(command);
                                Send(stream, requestId, OpMsg, new byte[5].Concat(reply).ToArray());
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static string ReadCString(BinaryReader reader)
        {
            List<byte> bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
        }

        private static void Send(Stream stream, int responseTo, int opCode, byte[] payload)
        {
            MemoryStream message = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(message);
            writer.Write(16 + payload.Length);
            writer.Write(0);
            writer.Write(responseTo);
            writer.Write(opCode);
            writer.Write(payload);
            stream.Write(message.ToArray());
        }

        private byte[] Run(BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            lock (collections)
            {
                return Execute(name, command).ToBson();
            }
        }

        private BsonDocument Execute(string name, BsonDocument command)
        {
            if (name == "isMaster" || name == "ismaster" || name == "hello")
            {
                return new BsonDocument
                {
                    { "ismaster", true }, { "isWritablePrimary", true }, { "minWireVersion", 0 }, { "maxWireVersion", 21 },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 }, { "ok", 1 }
                };
            }
            if (!command[0].IsString)
            {
                return new BsonDocument("ok", 1);
            }
            string ns = command.GetValue("$db", "") + "." + command[0].AsString;
            if (!collections.TryGetValue(ns, out List<BsonDocument> documents))
            {
                documents = collections[ns] = new List<BsonDocument>();
            }
            int n = 0;
            switch (name)
            {
                case "insert":
                    // Duplicate _id values are accepted here, whereas a real MongoDB server
                    // rejects them with a duplicate key error.
                    documents.AddRange(command["documents"].AsBsonArray.Select(d => d.AsBsonDocument));
                    n = command["documents"].AsBsonArray.Count;
                    break;
                case "find":
                    IEnumerable<BsonDocument> found = documents.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                    if (command.Contains("sort"))
                    {
                        found = found.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) => command["sort"].AsBsonDocument
                            .Select(key => a.GetValue(key.Name, BsonNull.Value).CompareTo(b.GetValue(key.Name, BsonNull.Value)) * key.Value.ToInt32())
                            .FirstOrDefault(c => c != 0)));
                    }
                    int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    // Every match goes into firstBatch with cursor id 0. A real server returns at
                    // most 101 documents in a find's first batch by default and keeps a live
                    // cursor for the rest.
                    return Cursor(ns, limit > 0 ? found.Take(limit) : found);
                case "update":
                    foreach (BsonDocument update in command["updates"].AsBsonArray)
                    {
                        List<BsonDocument> matched = documents.Where(d => Matches(d, update["q"].AsBsonDocument)).ToList();
                        foreach (BsonDocument document in update.GetValue("multi", false).ToBoolean() ? matched : matched.Take(1))
                        {
                            // The upsert option is ignored, and nModified counts every match even
                            // when the values were unchanged. A real server upserts when asked and
                            // counts only changed documents.
                            document.Merge(update["u"]["$set"].AsBsonDocument, true);
                            n++;
                        }
                    }
                    return new BsonDocument { { "n", n }, { "nModified", n }, { "ok", 1 } };
                case "delete":
                    foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                    {
                        List<BsonDocument> matched = documents.Where(d => Matches(d, delete["q"].AsBsonDocument)).ToList();
                        foreach (BsonDocument document in delete["limit"].ToInt32() == 1 ? matched.Take(1) : matched)
                        {
                            documents.Remove(document);
                            n++;
                        }
                    }
                    break;
                case "aggregate":
                    List<BsonDocument> result = documents;
                    foreach (BsonDocument stage in command["pipeline"].AsBsonArray)
                    {
                        if (stage.Contains("$match"))
                        {
                            result = result.Where(d => Matches(d, stage["$match"].AsBsonDocument)).ToList();
                        }
                        else if (stage.Contains("$group") && result.Count > 0)
                        {
                            BsonDocument group = new BsonDocument("_id", stage["$group"]["_id"]);
                            // Every input document lands in one group whatever _id names. A real
                            // server groups by the _id value.
                            foreach (BsonElement counter in stage["$group"].AsBsonDocument.Skip(1))
                            {
                                group[counter.Name] = result.Count;
                            }
                            result = new List<BsonDocument> { group };
                        }
                    }
                    return Cursor(ns, result);
            }
            return new BsonDocument { { "n", n }, { "ok", 1 } };
        }

        private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> batch)
        {
            BsonDocument cursor = new BsonDocument { { "id", 0L }, { "ns", ns }, { "firstBatch", new BsonArray(batch) } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (BsonElement condition in filter)
            {
                if (condition.Name == "$and")
                {
                    if (!condition.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)))
                    {
                        return false;
                    }
                }
                else if (condition.Value is BsonDocument op && op.Contains("$ne"))
                {
                    if (Equal(document, condition.Name, op["$ne"]))
                    {
                        return false;
                    }
                }
                else if (!Equal(document, condition.Name, condition.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Equal(BsonDocument document, string name, BsonValue value)
        {
            // Field names are looked up literally, so dotted paths do not reach nested fields, and
            // a missing field never equals null. A real server matches {field: null} against
            // documents that lack the field.
            return document.TryGetValue(name, out BsonValue field) && field.CompareTo(value) == 0;
        }
    }
}
