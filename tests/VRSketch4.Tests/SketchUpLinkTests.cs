/*
 * Tests the link to SketchUp in three groups: framing and queuing of messages on a real loopback
 * socket, decoding of entity data with QEntity, and evaluation of Dynamic Component formulas by
 * AnimationContext. Link plays SketchUp's end. Send writes a 4-byte little-endian length, the
 * JSON, then any raw bytes. Read undoes the same framing for the app's replies, and Next polls the
 * connection's command queue. The entity tests build flat arrays of doubles with Entity and
 * Doubles and walk them with ParseNext. The formula tests build small GroupGeometry trees with
 * Group and run one click through Click.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using VRSketch4;
using VRSketch4.DynComp;
using Xunit;

namespace VRSketch4.Tests
{
    // The link to SketchUp: the wire protocol of GenericThreadConnection as NetworkConn opens it,
    // the entity data that GeomBkgndThread reads with QEntity, and the Dynamic Component formulas
    // that AnimationContext runs when an animated component is clicked.
    public class SketchUpLinkTests
    {
        //
        // Wire protocol: NetworkConn's own LocalThreadConnection on an accepted loopback socket
        //

        sealed class Link : IDisposable
        {
            /// <summary>
            /// The app's end of the link, a LocalThreadConnection on the accepted socket; tests
            /// read its parsed commands with GetCommand and write replies through SendObj.
            /// </summary>
            public readonly GenericThreadConnection conn;
            public readonly Socket peer;     // SketchUp's end

            /// <summary>
            /// Binding to port 0 lets the system pick a free port, and connecting before
            /// AcceptSocket leaves a pending connection, so the accept returns without waiting on
            /// another thread.
            /// </summary>
            public Link()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // The 5 s receive timeout makes a Read that the app never answers throw a
                // SocketException instead of hanging the test run.
                peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
                peer.Connect((IPEndPoint)listener.LocalEndpoint);
                Socket accepted = listener.AcceptSocket();
                // Only the listener stops here; the accepted socket stays open and is handed to
                // the connection.
                listener.Stop();
                // as NetworkConn.AcceptNewConnection: new LocalThreadConnection(socket)
                var type = typeof(NetworkConn).GetNestedType("LocalThreadConnection", BindingFlags.NonPublic);
                // The type is nested and non-public, so it is found by name through reflection.
                // Each test's first Read gets the "fcache" greeting, so the connection starts
                // talking as soon as it is built.
                conn = (GenericThreadConnection)Activator.CreateInstance(type, new object[] { accepted });
            }

            /// <summary>
            /// The header counts only the JSON bytes; raw data follows unannounced, and its size
            /// must be given by "rawlength" inside the JSON. Passing length overrides the header to
            /// send broken frames, e.g. "{}" with length 0.
            /// </summary>
            public void Send(string json, byte[] raw = null, int? length = null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                var header = new byte[4];
                // Little-endian on the wire, matching the ReadInt32LittleEndian in Read.
                BinaryPrimitives.WriteInt32LittleEndian(header, length ?? bytes.Length);
                peer.Send(header.Concat(bytes).Concat(raw ?? Array.Empty<byte>()).ToArray());
            }

            /// <summary>
            /// Mirrors Send for the app's replies. A reply without "rawlength" reads zero raw bytes
            /// and yields an empty array, not null.
            /// </summary>
            public (JsonElement json, byte[] raw) Read()
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4));
                var json = JsonDocument.Parse(ReadBytes(length)).RootElement;
                int rawlength = json.TryGetProperty("rawlength", out var r) ? r.GetInt32() : 0;
                return (json, ReadBytes(rawlength));
            }

            /// <summary>
            /// Receive may return fewer bytes than asked, so it loops until n bytes have arrived. A
            /// return of 0 means the app closed its side, which fails the assertion.
            /// </summary>
            byte[] ReadBytes(int n)
            {
                var buffer = new byte[n];
                for (int pos = 0; pos < n;)
                {
                    int count = peer.Receive(buffer, pos, n - pos, SocketFlags.None);
                    Assert.True(count > 0, "the app closed the connection");
                    pos += count;
                }
                return buffer;
            }

            /// <summary>
            /// GetCommand returns null while nothing is queued, so this polls up to 5000 times with
            /// a 1 ms sleep (at least 5 s) before giving up.
            /// </summary>
            public QCommand Next()
            {
                for (int i = 0; i < 5000; i++)
                {
                    var command = conn.GetCommand();
                    if (command != null)
                        return command;
                    Thread.Sleep(1);
                }
                throw new TimeoutException("no command from the connection");
            }

            /// <summary>
            /// Shuts the app's connection before closing SketchUp's socket.
            /// </summary>
            public void Dispose()
            {
                conn.Shutdown();
                peer.Close();
            }
        }

        [Fact]
        public void Framed_commands_arrive_as_QCommands_and_SendObj_frames_the_replies()
        {
            // The connection starts in early message mode, so the first frame from the app is its
            // "fcache" greeting.
            using var link = new Link();
            // the socket connection starts in early message mode: it announces its disk cache
            var (hello, _) = link.Read();
            Assert.Equal("fcache", hello.GetProperty("cmd").GetString());
            Assert.Equal(0, hello.GetProperty("get").GetInt32());

            // an edit operation: its public fields only (not the [NonSerialized] tool icon, not its properties)
            var tool = new GameObject("tool");
            // KeepSelected is serialized as it is returned from Prebuild, and the tool object is
            // only needed to build it.
            link.conn.SendObj(KApplyGeometry.Prebuild("Push/Pull", tool).KeepSelected);
            UnityEngine.Object.DestroyImmediate(tool);
            var photo = new byte[] { 0xFF, 0xD8, 0, 1, 2, 0xFF, 0xD9 };
            // With raw data, SendObj adds "rawlength" to the JSON and sends the bytes right after
            // it; Read uses that to split them off.
            link.conn.SendObj(new PhotoImageFrame.KSavePhoto(), photo);
            var (apply, raw0) = link.Read();
            // The exact key list shows that only the three public fields are written, in this
            // order.
            Assert.Equal(new[] { "cmd", "name", "keep_selected" }, apply.EnumerateObject().Select(p => p.Name));
            Assert.Equal(("edit_apply", "Push/Pull", true),
                         (apply.GetProperty("cmd").GetString(), apply.GetProperty("name").GetString(), apply.GetProperty("keep_selected").GetBoolean()));
            Assert.Empty(raw0);
            var (save, raw1) = link.Read();
            Assert.Equal("save_photo", save.GetProperty("cmd").GetString());
            Assert.Equal(photo.Length, save.GetProperty("rawlength").GetInt32());
            Assert.Equal(photo, raw1);

            var entities = new byte[] { 1, 2, 3, 0, 255 };
            // The unknown "future_field" must be skipped, "été" checks UTF-8 decoding of names,
            // and "rawlength":5 claims the five bytes sent after the JSON.
            link.Send("{\"cmd\":\"setentities\",\"id\":7,\"name\":\"Door\",\"v\":[4127],\"transform\":[1,2,3,4.5,5,6]," +
                      "\"names\":[\"été\"],\"future_field\":{\"a\":1},\"rawlength\":5}", entities);
            // A second frame queued behind the first; commands come out in arrival order.
            link.Send("{\"cmd\":\"updatecomplete\"}");
            QCommand set = link.Next();
            Assert.Equal(("setentities", 7, "Door"), (set.cmd, set.id, set.name));
            Assert.Equal(new double[] { 4127 }, set.v);
            Assert.Equal(new[] { 1, 2, 3, 4.5, 5, 6 }, set.transform);
            Assert.Equal(new[] { "été" }, set.names);
            Assert.Equal(entities, set._rawdata);
            QCommand done = link.Next();
            Assert.Equal("updatecomplete", done.cmd);
            // A command without "rawlength" gets an empty, non-null _rawdata, while arrays missing
            // from its JSON stay null.
            Assert.NotNull(done._rawdata);
            Assert.Empty(done._rawdata);
            Assert.Null(done.v);
            Assert.False(link.conn.IsDisconnected());
        }

        [Fact]
        public void A_closed_peer_gives_disconnected_after_the_complete_messages()
        {
            using var link = new Link();
            link.Read();
            link.Send("{\"cmd\":\"teleport\",\"v\":[1,2,3]}");
            // Claims 100 raw bytes but sends 10, then the peer closes, so this message is never
            // complete.
            link.Send("{\"cmd\":\"setentities\",\"rawlength\":100}", new byte[10]);    // cut short
            link.peer.Shutdown(SocketShutdown.Send);

            // The complete message before the cut frame is still delivered, and only then
            // "disconnected".
            Assert.Equal("teleport", link.Next().cmd);
            Assert.Equal("disconnected", link.Next().cmd);
            // "disconnected" is queued once; after it the queue stays empty.
            Assert.Null(link.conn.GetCommand());
            Assert.True(link.conn.IsDisconnected());
        }

        [Fact]
        public void A_broken_frame_ends_the_connection()
        {
            // Each frame is bad in a different way. A null length sends the true byte length; 64
            // MiB + 1 is one byte over the cap the app applies to a JSON message.
            var bad_frames = new (string json, int? length)[]
            {
                ("{}", 0),                          // length not positive
                ("{}", 64 * 1024 * 1024 + 1),       // longer than any JSON message
                ("null", null),                     // not a JSON object
                ("{\"cmd\":\"teleport\",", null),   // not JSON
            };
            foreach (var (json, length) in bad_frames)
            {
                // A fresh Link per frame, since each bad frame ends its connection.
                using var link = new Link();
                link.Read();
                link.Send("{\"cmd\":\"teleport\"}");
                link.Send(json, length: length);
                // Sent after the bad frame, it never comes out, because the connection stops
                // reading at the first bad frame.
                link.Send("{\"cmd\":\"updatecomplete\"}");     // never read

                Assert.Equal("teleport", link.Next().cmd);
                Assert.Equal("disconnected", link.Next().cmd);
                Assert.Null(link.conn.GetCommand());
                Assert.True(link.conn.IsDisconnected());
            }
        }

        [Fact]
        public void Early_message_mode_asks_for_uncached_data_and_reuses_the_cached_data()
        {
            // 16 random bytes plus 4 fixed ones give a 20-byte checksum unique to this run, so no
            // cache file from an earlier run can match.
            var checksum = Guid.NewGuid().ToByteArray().Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
            // The app keeps cached raw data in lcache under the hex of the checksum, two lowercase
            // digits per byte; the finally block deletes that file.
            string cache_file = Path.Combine(Application.persistentDataPath, "lcache",
                                             string.Concat(checksum.Select(b => b.ToString("x2"))));
            // A cache message carries the checksum followed by the JSON of the message whose raw
            // data is cached.
            byte[] Cached(string json) => checksum.Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            var entities = new byte[] { 9, 8, 7, 6 };
            try
            {
                using (var link = new Link())
                {
                    link.Read();
                    var msg = Cached("{\"cmd\":\"setentities\",\"id\":9}");
                    // First connection: there is no file for this checksum, so the app answers
                    // "fcache" with get=1 and holds the message back.
                    link.Send("{\"cmd\":\"cache\",\"rawlength\":" + msg.Length + "}", msg);
                    link.Send("{\"cmd\":\"updatecomplete\"}");       // waits behind the cached message
                    var (get, _) = link.Read();
                    Assert.Equal("fcache", get.GetProperty("cmd").GetString());
                    Assert.Equal(1, get.GetProperty("get").GetInt32());
                    // While the raw data is awaited, nothing is handed out, not even the
                    // "updatecomplete" queued behind it.
                    Assert.Null(link.conn.GetCommand());

                    // The "fcache" reply supplies the raw data; the held message and everything
                    // queued behind it are then released in order.
                    link.Send("{\"cmd\":\"fcache\",\"rawlength\":4}", entities);
                    QCommand set = link.Next();
                    Assert.Equal(("setentities", 9), (set.cmd, set.id));
                    Assert.Equal(entities, set._rawdata);
                    Assert.Equal("updatecomplete", link.Next().cmd);
                    link.conn.StopEarlyMessageMode();
                }
                // Second connection with the same checksum: the raw data comes from the file
                // written above, so no request is sent.
                using (var link = new Link())
                {
                    link.Read();
                    var msg = Cached("{\"cmd\":\"setentities\",\"id\":10}");
                    link.Send("{\"cmd\":\"cache\",\"rawlength\":" + msg.Length + "}", msg);
                    QCommand set = link.Next();
                    Assert.Equal(("setentities", 10), (set.cmd, set.id));
                    Assert.Equal(entities, set._rawdata);
                    // Leaving early message mode makes the app report its cache hits, here skip=1
                    // for the one reused message.
                    link.conn.StopEarlyMessageMode();      // after "texturescomplete": the count of cache hits
                    var (skip, _) = link.Read();
                    Assert.Equal("fcache", skip.GetProperty("cmd").GetString());
                    Assert.Equal(1, skip.GetProperty("skip").GetInt32());
                }
            }
            finally
            {
                File.Delete(cache_file);
            }
        }

        //
        // Entity data, read with QEntity as GeomBkgndThread reads it
        //

        static byte[] Doubles(params double[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// Builds one entity: a header double holding type + flags + 2048 × entry count, then the
        /// id, then the entries. E.g. an edge with flags 64 and 6 entries has header (int)Edge + 64
        /// + 12288.
        /// </summary>
        static double[] Entity(QEntity.Keyframe.Type type, int flags, int id, params double[] entries)
        {
            return new double[] { (int)type + flags + entries.Length * 2048, id }.Concat(entries).ToArray();
        }

        /// <summary>
        /// Compares within 1e-9, which absorbs the rounding from the inch-to-meter scaling.
        /// </summary>
        static void AssertNear(Vector3d expected, Vector3d actual)
        {
            Assert.True((expected - actual).magnitude < 1e-9, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Meters per inch: SketchUp lengths are in inches and the app works in meters.
        /// </summary>
        const double IN = 0.0254;

        [Fact]
        public void Entities_decode_from_SketchUp_inches_and_axes()
        {
            var E = QEntity.Keyframe.Type.Edge;
            var su_translation = new double[] { 10, 20, 30 };
            // Edge entries are start and end points. A face has normal, front and back material,
            // then per loop a count followed by signed edge ids. An instance has definition,
            // material and 16 matrix entries.
            byte[] data = Doubles(new[]
            {
                Entity(E, 64, 11, 10, 20, 30, 110, 20, 30),
                Entity(E, 64, 12, 110, 20, 30, 10, 80, 30),
                Entity(E, 64, 13, 10, 20, 30, 10, 80, 30),      // the loop goes round it backwards
                Entity(E, 64, 21, 30, 30, 30, 50, 30, 30),
                Entity(E, 64, 22, 30, 40, 30, 50, 30, 30),
                Entity(E, 64, 23, 30, 40, 30, 30, 30, 30),
                // face: normal, front and back material, outer loop, hole
                Entity(QEntity.Keyframe.Type.Face, 0, 30, 0, 0, 1, 2, -1, 3, 11, 12, -13, 3, 21, -22, 23),
                // component instance: definition 5, default material, turned 90 degrees around Z, moved
                Entity(QEntity.Keyframe.Type.Instance, 32, 40, 5, -1,
                       0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, su_translation[0], su_translation[1], su_translation[2], 1),
            }.SelectMany(e => e).ToArray());

            var qent = new QEntity();
            var edges = new Dictionary<int, (Vector3d, Vector3d)>();
            int read_pos = 0;
            // The six edges come first, and ParseNext moves read_pos past each one.
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal(E, qent.ParseNext(data, ref read_pos));
                Assert.Equal(64, qent.flags);
                edges[qent.id] = (qent.ExtractVector(data, 0), qent.ExtractVector(data, 3));
            }
            // (x, y, z) inches in SketchUp is (x, z, y) meters here
            AssertNear(new Vector3d(10, 30, 20) * IN, edges[11].Item1);
            // The end (110, 20, 30) of edge 11 swaps y and z and scales the same way as its start.
            AssertNear(new Vector3d(110, 30, 20) * IN, edges[11].Item2);

            Assert.Equal(QEntity.Keyframe.Type.Face, qent.ParseNext(data, ref read_pos));
            Assert.Equal(30, qent.id);
            // Normals take the axis swap, SketchUp (0,0,1) becoming up (0,1,0), but no inch
            // scaling.
            AssertNear(new Vector3d(0, 1, 0), qent.ExtractVector_NoScale(data, 0));
            // Entries 3 and 4 are the front and back materials, kept as raw ints.
            Assert.Equal((2, -1), (qent.ExtractInt(data, 3), qent.ExtractInt(data, 4)));
            // FaceNextLoop returns one loop's signed edge ids and advances pos, setting it to -1
            // after the last loop.
            int pos = qent.GetFirstLoopPosition();
            Assert.Equal(new[] { 11, 12, -13 }, qent.FaceNextLoop(data, ref pos));
            Assert.NotEqual(-1, pos);
            Assert.Equal(new[] { 21, -22, 23 }, qent.FaceNextLoop(data, ref pos));
            Assert.Equal(-1, pos);

            Assert.Equal(QEntity.Keyframe.Type.Instance, qent.ParseNext(data, ref read_pos));
            Assert.Equal((40, 32, 5, -1), (qent.id, qent.flags, qent.ExtractInt(data, 0), qent.ExtractInt(data, 1)));
            // The matrix starts at entry 2, after the definition and material entries.
            Matrix4x4d m = QCommand.Matrix(qent.ExtractTransform(data, 2));
            // the origin goes to the translation; SketchUp's x axis to its y axis; up stays up
            AssertNear(new Vector3d(10, 30, 20) * IN, m.MultiplyPoint(Vector3d.zero));
            // Input is in app meters: 1 m along app x is 1/IN inches along SketchUp x, which the
            // rotation turns to SketchUp y and the axis swap to app z.
            AssertNear(new Vector3d(10, 30, 20 + 1 / IN) * IN, m.MultiplyPoint(new Vector3d(1, 0, 0)));
            AssertNear(new Vector3d(10, 30 + 1 / IN, 20) * IN, m.MultiplyPoint(new Vector3d(0, 1, 0)));
            // All three entities together use up the buffer exactly.
            Assert.Equal(data.Length, read_pos);
        }

        [Fact]
        public void Entity_entries_that_move_with_the_flags_and_bad_entities()
        {
            var qent = new QEntity();
            var front = Enumerable.Range(100, 12).Select(i => (double)i).ToArray();
            var back = Enumerable.Range(200, 12).Select(i => (double)i).ToArray();
            // Flags 256+512+128 add six normal entries after the two points, then the curve flag,
            // 13 entries in all.
            var smooth_edge = Entity(QEntity.Keyframe.Type.Edge, 256 + 512 + 128, 1, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1, 0, 1);
            // Flags 32 and 64 put 12 front and 12 back UV values after the normal and two
            // materials, so the one loop (count 2: 1, -1) starts at entry 29.
            var face = Entity(QEntity.Keyframe.Type.Face, 32 + 64, 2,
                              new double[] { 0, 0, 1, -1, -1 }.Concat(front).Concat(back).Concat(new double[] { 2, 1, -1 }).ToArray());
            byte[] data = Doubles(smooth_edge.Concat(face).ToArray());
            int read_pos = 0;

            // smooth edge: normals not scaled, then the curve flag after them
            qent.ParseNext(data, ref read_pos);
            Assert.Equal(256 + 512 + 128, qent.flags);
            AssertNear(new Vector3d(0, 1, 0), qent.ExtractVector_NoScale(data, 6));
            AssertNear(new Vector3d(0, 0, 1), qent.ExtractVector_NoScale(data, 9));
            Assert.Equal(1, qent.ExtractInt(data, 12));

            // face with the textures of both sides: the loops come after them
            qent.ParseNext(data, ref read_pos);
            // UVs start at entry 5, after the normal (3) and the two materials.
            int pos5 = 5;
            Assert.Equal(front, qent.ExtractUVs(data, ref pos5, 32));
            Assert.Equal(back, qent.ExtractUVs(data, ref pos5, 64));
            // 5 + 12 + 12 = 29: each ExtractUVs advances past the values of its side.
            Assert.Equal(29, pos5);
            int pos = qent.GetFirstLoopPosition();
            Assert.Equal(new[] { 1, -1 }, qent.FaceNextLoop(data, ref pos));
            Assert.Equal(-1, pos);

            // GeomBkgndThread drops a face on KeyNotFoundException: a loop or an entry past the entity
            byte[] bogus = Doubles(Entity(QEntity.Keyframe.Type.Face, 0, 3, 0, 0, 1, -1, -1, 4, 1, 2, 3));
            read_pos = 0;
            qent.ParseNext(bogus, ref read_pos);
            pos = qent.GetFirstLoopPosition();
            // With neither UV flag set, the first loop starts right after the normal and
            // materials.
            Assert.Equal(5, pos);
            Assert.Null(qent.ExtractUVs(bogus, ref pos, 32));     // no texture numbers: nothing to skip
            Assert.Equal(5, pos);
            Assert.Throws<KeyNotFoundException>(() => qent.FaceNextLoop(bogus, ref pos));
            // Entries are numbered 0 to 8, so 9 lies past the entity and throws rather than
            // reading into the next one.
            Assert.Throws<KeyNotFoundException>(() => qent.ExtractDouble(bogus, 9));

            // an entity that claims more entries than the data holds ends with the data
            byte[] cut = Doubles(Entity(QEntity.Keyframe.Type.Edge, 0, 4, 1, 2, 3, 4, 5, 6)).Take(16 + 8 * 4).ToArray();
            read_pos = 0;
            qent.ParseNext(cut, ref read_pos);
            // num_entries shrinks to the 4 entries present, and read_pos stops at the end of the
            // data.
            Assert.Equal((4, cut.Length), (qent.num_entries, read_pos));
            Assert.Throws<KeyNotFoundException>(() => qent.ExtractVector(cut, 3));
        }

        //
        // Dynamic Component formulas, run by AnimationContext on a small tree of groups
        //

        static GroupGeometry Group(GroupGeometry parent, params string[] attrs)
        {
            // Attributes come as name/value pairs and are stored under the given names, which the
            // tests write in lower case as SketchUp sends them.
            var gdef = new GroupDefinition { dyn_comp_attributes = new Dictionary<string, string>() };
            for (int i = 0; i < attrs.Length; i += 2)
                gdef.dyn_comp_attributes[attrs[i]] = attrs[i + 1];
            var ggeom = new GroupGeometry(null, gdef, Matrix4x4d.identity, null);
            if (parent != null)
            {
                ggeom.parent = parent;
                // Linking both ways lets formulas reach the parent with Parent! and siblings by
                // their _name.
                parent.children = parent.children.Append(ggeom).ToArray();
            }
            return ggeom;
        }

        /// <summary>
        /// IsComplexAnimation must accept the component before ExtractAnimation runs from time 0.
        /// It returns the callback that sets the animation time, its end time, and the animated
        /// cells keyed by name.
        /// </summary>
        static Dictionary<string, Cell> Click(GroupGeometry door, List<string> reports, out Action<double> activate, out double end_time)
        {
            Assert.True(AnimationContext.IsComplexAnimation(door, reports.Add, out var ac));
            AnimationContext.ExtractAnimation(ac, 0, out activate, out end_time, out var cells);
            return cells.ToDictionary(c => c.name);
        }

        [Fact]
        public void A_click_animates_its_cell_and_recomputes_the_formulas_that_depend_on_it()
        {
            // SketchUp sends the attribute names in lower case; formulas name them in any case
            var cabinet = Group(null, "_name", "Cabinet", "lenx", "40");
            // At RotZ 0: W = 1+18-0 = 19; X takes the else branch, -1; Y = ROUND(0,3) + 2.54cm = 1
            // inch; Z = MAX(1,4,0) = 4 joined with "0" as text, giving 40.
            var door = Group(cabinet, "_name", "Door", "onclick", "ANIMATE(RotZ, 0, 90)", "rotz", "0",
                             "w", "0", "_w_formula", "=1+2*3^2 - RotZ/10",
                             "x", "5", "_x_formula", "IF(rotz > 45, Parent!LenX/2 + W, -1)",
                             "y", "0", "_y_formula", "ROUND(SIN(rotz/3)*2, 3) + 2.54cm",
                             "z", "0", "_z_formula", "MAX(1, Handle!LenZ, RotZ/10) & \"0\"");
            Group(cabinet, "_name", "Handle", "lenz", "4");
            var reports = new List<string>();

            var cells = Click(door, reports, out var activate, out double end_time);
            // W has a formula but is not among the returned cells; only RotZ and the three
            // positions are.
            Assert.Equal(new[] { "rotz", "x", "y", "z" }, cells.Keys.OrderBy(k => k));
            Assert.Equal(0.5, end_time);        // ANIMATE: half a second

            activate(0);
            Assert.Equal(new double[] { 0, -1, 1, 40 }, new[] { "rotz", "x", "y", "z" }.Select(k => Math.Round(cells[k].value, 9)));
            // Halfway through the time gives halfway through the 0 to 90 range.
            activate(end_time / 2);
            Assert.Equal(45, cells["rotz"].value, 9);
            activate(end_time);
            // w = 19 - 9 is computed before x reads it
            Assert.Equal(new double[] { 90, 30, 2, 90 }, new[] { "rotz", "x", "y", "z" }.Select(k => Math.Round(cells[k].value, 9)));
            Assert.Empty(reports);
        }

        [Fact]
        public void Bad_formulas_are_reported_not_thrown()
        {
            var reports = new List<string>();
            var rotate = Group(null, "_name", "Lid", "onclick", "ROTATE(RotZ, 0, 90)", "rotz", "0");
            // An unsupported click function is reported, and no animation context is made.
            Assert.False(AnimationContext.IsComplexAnimation(rotate, reports.Add, out var none));
            Assert.Null(none);
            Assert.Equal("ROTATE() is not supported in VR\n(component 'Lid' in 'onclick' formula 'ROTATE(RotZ, 0, 90)')",
                         Assert.Single(reports));
            reports.Clear();

            // X reads Missing only in the branch taken while RotZ <= 45.
            var door = Group(null, "_name", "Door", "onclick", "ANIMATE(RotZ, 0, 90)", "rotz", "0",
                             "x", "5", "_x_formula", "IF(RotZ > 45, 1, Missing)",     // Missing only read when RotZ <= 45
                             "y", "6", "_y_formula", "FOO(RotZ)",
                             "z", "7", "_z_formula", "RotZ +* 2",
                             "rotx", "8", "_rotx_formula", "RotZ/0");                 // not finite: not stored
            var cells = Click(door, reports, out var activate, out double end_time);
            // The cell formulas are not run during extraction, so nothing is reported yet.
            Assert.Empty(reports);

            activate(0);
            // Three reports: Missing (RotZ is 0), FOO and the syntax error; RotZ/0 is not
            // reported, only not stored.
            Assert.Equal(3, reports.Count);
            Assert.Contains("unknown attribute 'missing'\n(component 'Door' in 'x' formula 'IF(RotZ > 45, 1, Missing)')", reports);
            Assert.Contains("unknown function FOO()\n(component 'Door' in 'y' formula 'FOO(RotZ)')", reports);
            Assert.Contains(reports, r => r.StartsWith("Syntax error in formula: ") &&
                                          r.EndsWith("\n(component 'Door' in 'z' formula 'RotZ +* 2')"));
            // Every failed formula leaves its cell at the attribute's value.
            Assert.Equal(new double[] { 5, 6, 7, 8 }, new[] { "x", "y", "z", "rotx" }.Select(k => cells[k].value));

            reports.Clear();
            activate(end_time);
            // At RotZ 90 the IF takes its first branch, so Missing is never read and X becomes 1.
            Assert.Equal(2, reports.Count);      // FOO and the syntax error, not the unused branch
            Assert.Equal(new double[] { 1, 6, 7, 8 }, new[] { "x", "y", "z", "rotx" }.Select(k => cells[k].value));
        }

        [Fact]
        public void Attributes_with_a_decimal_point_read_the_same_in_a_locale_with_a_decimal_comma()
        {
            var culture = CultureInfo.CurrentCulture;
            // The current culture is changed for this thread, and the finally block restores it
            // for the tests that run after.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                // "2.5" must parse as 2.5 even though fr-FR writes decimals with a comma; at the
                // end X = 90/90 + 2.5 = 3.5.
                var door = Group(null, "_name", "Door", "onclick", "ANIMATE(RotZ, 0, 90)", "rotz", "0",
                                 "w", "2.5", "x", "0", "_x_formula", "RotZ/90 + W");
                var reports = new List<string>();
                var cells = Click(door, reports, out var activate, out double end_time);
                activate(end_time);
                Assert.Equal(3.5, cells["x"].value, 9);
                Assert.Empty(reports);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
