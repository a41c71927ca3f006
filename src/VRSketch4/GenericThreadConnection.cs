using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using Debug = UnityEngine.Debug;

namespace VRSketch4
{
    // The wire protocol between the app and SketchUp (TCP port 17352), the same both ways, over
    // any IBinaryConnection (a byte stream: a socket, the cloud session, a multi-player session):
    //
    //   message = length (4 bytes, little-endian), then 'length' bytes: one JSON object in UTF-8,
    //             then, if the object has "rawlength": n (n > 0), n raw bytes.
    //
    // The JSON objects are the public fields of the message classes (as Unity's JsonUtility
    // writes them: no properties, [NonSerialized] fields left out, byte[] as an array of numbers);
    // missing fields keep their defaults, unknown ones are ignored, null ones are not written.
    // The object says what it is in "cmd".  From SketchUp, each object is read into a QCommand
    // whose _rawdata gets the raw bytes (empty if none); a message without "cmd" carries the
    // position of a remote player in its raw bytes.  To SketchUp, the app sends the K* objects
    // (edit operations, KPositionMsg, ...); SendObj(obj, rawdata) sets "rawlength" itself, e.g.
    // {"cmd":"save_photo","rawlength":n} followed by the n bytes of the photo.
    //
    // Early message mode (the model's first load over a slow link): the app first sends
    // {"cmd":"fcache","get":0}, saying that it keeps a disk cache (EarlyCache).  SketchUp may then
    // send a big message as {"cmd":"cache","rawlength":n}, whose raw bytes are a 20-byte checksum
    // followed by the JSON object of the real message.  If the app has the checksum in its cache,
    // it uses the cached raw bytes, and counts it in {"cmd":"fcache","skip":k} (sent every 16 and
    // at the end); otherwise it answers {"cmd":"fcache","get":1} (or "skip":k,"get":1) and SketchUp
    // sends {"cmd":"fcache","rawlength":m} with the real raw bytes.  The mode ends after
    // "texturescomplete".
    //
    // When the link breaks, GetCommand() returns {"cmd":"disconnected"} after the messages already
    // received.
    public abstract class GenericThreadConnection
    {
        const int MAX_JSON_LENGTH = 64 * 1024 * 1024;

        IBinaryConnection binary_conn;
        readonly BoundedSizeQueue<QCommand> in_queue = new BoundedSizeQueue<QCommand>();
        readonly TwoEndedQueue<Packet> out_queue = new TwoEndedQueue<Packet>();
        readonly object out_lock = new object();
        Packet waiting_direct;           // the last 'force_direct' packet, while not yet sent
        volatile bool disconnected, shutdown_requested;

        readonly object early_lock = new object();
        EarlyCache early_cache;
        volatile bool stop_early;

        class Packet
        {
            public byte[] data;
        }

        protected abstract void LogOutboundPacket(string s);

        protected void Start(IBinaryConnection binary_conn, bool early_message_mode)
        {
            this.binary_conn = binary_conn;
            if (early_message_mode)
                early_cache = new EarlyCache(obj => SendObj(obj));
            BkgndThread.Start(Th_Receive);
            BkgndThread.Start(Th_Send);
        }

        public bool IsDisconnected() => disconnected;

        // the next message received, or null
        public QCommand GetCommand()
        {
            return in_queue.TryLockDequeue(out QCommand command) ? command : null;
        }

        // Any thread.  A 'force_direct' message is a snapshot (the user's position): while the
        // previous one still waits to be sent, the new one takes its place.
        public void SendObj(object obj, byte[] rawdata = null, bool force_direct = false)
        {
            var packet = Encode(obj, rawdata, out string json);
            lock (out_lock)
            {
                if (force_direct && waiting_direct != null)
                {
                    waiting_direct.data = packet;
                    return;
                }
                var p = new Packet { data = packet };
                if (force_direct)
                    waiting_direct = p;
                out_queue.Enqueue(p);
            }
            if (!force_direct)
                LogOutboundPacket(json);
        }

        // sent in this order, not mixed with the messages of other threads
        public void SendObjs(IEnumerable<object> objs)
        {
            var packets = new List<byte[]>();
            foreach (var obj in objs)
            {
                packets.Add(Encode(obj, null, out string json));
                LogOutboundPacket(json);
            }
            lock (out_lock)
                foreach (var packet in packets)
                    out_queue.Enqueue(new Packet { data = packet });
        }

        public void StopEarlyMessageMode()
        {
            stop_early = true;
            TryFinishEarlyMode();
        }

        public void Shutdown()
        {
            if (shutdown_requested)
                return;
            shutdown_requested = disconnected = true;
            out_queue.Enqueue(null);
            binary_conn.Shutdown();
            // makes room in case the receiving thread waits on a full queue
            while (in_queue.TryLockDequeue(out QCommand _))
                continue;
        }

        static byte[] Encode(object obj, byte[] rawdata, out string json)
        {
            if (rawdata == null)
                json = JsonSerializer.Serialize(obj, obj.GetType(), json_options);
            else
            {
                var node = JsonSerializer.SerializeToNode(obj, obj.GetType(), json_options).AsObject();
                node["rawlength"] = rawdata.Length;
                json = node.ToJsonString(json_options);
            }
            int length = Encoding.UTF8.GetByteCount(json);
            var packet = new byte[4 + length + (rawdata?.Length ?? 0)];
            BinaryPrimitives.WriteInt32LittleEndian(packet, length);
            Encoding.UTF8.GetBytes(json, 0, json.Length, packet, 4);
            rawdata?.CopyTo(packet, 4 + length);
            if (rawdata != null)
                json += " + " + rawdata.Length + " bytes";
            return packet;
        }

        void Th_Send()
        {
            try
            {
                while (true)
                {
                    Packet p = out_queue.BlockDequeue();
                    if (p == null)
                        break;
                    byte[] data;
                    lock (out_lock)
                    {
                        data = p.data;
                        if (p == waiting_direct)
                            waiting_direct = null;
                    }
                    binary_conn.SendAll(data);
                    DownloadStats.main_upload.Add(data.Length);
                }
            }
            catch (Exception e)
            {
                if (shutdown_requested)
                    return;
                Debug.LogWarning("Connection lost while sending: " + e.Message);
                disconnected = true;
                binary_conn.Shutdown();     // ends the receiving thread, which reports it
            }
        }

        void Th_Receive()
        {
            try
            {
                var header = new byte[4];
                while (ReadFully(header))
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length <= 0 || length > MAX_JSON_LENGTH)
                        throw new FormatException("bad message length " + length);
                    var json = new byte[length];
                    if (!ReadFully(json))
                        break;
                    QCommand command = FromJson<QCommand>(Encoding.UTF8.GetString(json));
                    if (command == null)
                        throw new FormatException("message is not a JSON object");
                    if (command.rawlength > 0)
                    {
                        command._rawdata = new byte[command.rawlength];
                        if (!ReadFully(command._rawdata))
                            break;
                    }
                    Deliver(command);
                }
            }
            catch (Exception e)
            {
                if (!shutdown_requested)
                    Debug.LogWarning("Connection lost: " + e.Message);
            }
            disconnected = true;
            if (!shutdown_requested)
                in_queue.LockEnqueue(new QCommand { cmd = "disconnected" });
        }

        bool ReadFully(byte[] buffer)
        {
            int pos = 0;
            while (pos < buffer.Length)
            {
                int count = binary_conn.Receive(buffer, pos, buffer.Length);
                if (count <= 0)
                    return false;
                DownloadStats.main_download.Add(count);
                pos += count;
            }
            return true;
        }

        void Deliver(QCommand command)
        {
            bool done = false;
            lock (early_lock)
            {
                if (early_cache != null)
                {
                    early_cache.Th_Enqueue(command, in_queue);
                    done = true;
                }
            }
            if (!done)
                in_queue.LockEnqueue(command);
            TryFinishEarlyMode();
        }

        // Ends the early mode unless the receiving thread is in the middle of a message (it may
        // wait on a full queue that the main thread empties); then that thread ends it after.
        void TryFinishEarlyMode()
        {
            while (stop_early && early_cache != null && Monitor.TryEnter(early_lock))
            {
                try
                {
                    if (early_cache != null)
                        early_cache.Done();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Early message mode: " + e.Message);
                }
                finally
                {
                    early_cache = null;
                    Monitor.Exit(early_lock);
                }
            }
        }

        //
        // JSON
        //

        static readonly JsonSerializerOptions json_options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,     // UTF-8 text as it is
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString |
                             JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
            Converters = { new ByteArrayConverter() },
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo field) || IsNonSerialized(field))
                    info.Properties.RemoveAt(i);
        }

        static bool IsNonSerialized(FieldInfo field) => field.IsDefined(typeof(NonSerializedAttribute));

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, json_options);
        }

        // sets the fields of 'obj' that the JSON object gives, leaves the others
        public static void FromJsonOverwrite(string json, object obj)
        {
            using (var doc = JsonDocument.Parse(json))
            {
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var field = obj.GetType().GetField(prop.Name, BindingFlags.Public | BindingFlags.Instance);
                    if (field != null && !IsNonSerialized(field) && !field.IsInitOnly)
                        field.SetValue(obj, prop.Value.Deserialize(field.FieldType, json_options));
                }
            }
        }

        // byte[] as an array of numbers, as JsonUtility; a base64 string is read too
        class ByteArrayConverter : JsonConverter<byte[]>
        {
            public override byte[] Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            {
                if (reader.TokenType == JsonTokenType.String)
                    return reader.GetBytesFromBase64();
                if (reader.TokenType != JsonTokenType.StartArray)
                    throw new JsonException("expected an array of bytes");
                var bytes = new List<byte>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    bytes.Add(reader.GetByte());
                return bytes.ToArray();
            }

            public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
            {
                writer.WriteStartArray();
                foreach (byte b in value)
                    writer.WriteNumberValue(b);
                writer.WriteEndArray();
            }
        }
    }
}
