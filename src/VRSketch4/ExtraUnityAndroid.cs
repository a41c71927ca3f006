/*
 * Opens a TCP listener on a port and returns it. On the same port, it starts a background thread
 * that answers UDP probes. A datagram whose first 8 bytes match the request prefix gets a reply
 * with the reply prefix. If a short id is available, its ASCII bytes are appended. Socket errors
 * are ignored after a pause, so the responder thread never exits.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using UnityEngine;

namespace VRSketch4
{
    [CreateAssetMenu(
        fileName = "ExtraUnityAndroid.asset",
        menuName = "VRSketch/ExtraUnityAndroid",
        order = 999)]
    public class ExtraUnityAndroid : ScriptableObject
    {
        public GrayTool cloudOpenCmdPrefab;

        public TcpListener StartListeningOnPort(int port)
        {
            TcpListener setup_listener = new TcpListener(IPAddress.Any, port);
            // ReuseAddress is set before Start so the bind can succeed while the port is still
            // held by a recent socket.
            setup_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            setup_listener.Start();

            var udp_client = new UdpClient();
            // Specifically bind to the same port, because android devices seem to refuse to
            // receive on a port if they never send with it
            udp_client.Client.Bind(new IPEndPoint(IPAddress.Any, port));

            BkgndThread.Start(delegate() {
                // Receive fills this with the sender's address, and the reply is sent back to it.
                IPEndPoint endpoint = new IPEndPoint(0, 0);
                byte[] req_primer = { 0x7b, 0xfc, 0xb2, 0xeb, 0x1e, 0x6e, 0xbb, 0x53 };
                byte[] reply_primer = { 0x6a, 0x68, 0x6c, 0xcc, 0x5e, 0xbd, 0xaa, 0xd6 };
                while (true) {
                    try {
                        var request = udp_client.Receive(ref endpoint);
                        // Requests shorter than 8 bytes give a shorter head, which fails the
                        // comparison and gets no reply.
                        var req_head = request.Take(req_primer.Length);
                        bool is_req = req_head.SequenceEqual(req_primer);
                        Debug.Log("Received UDP request (valid=" + is_req + "): "
                            + string.Join(", ", req_head.Select(b => b.ToString()).ToArray())
                        );
                        if (is_req) {
                            // If GetUniqueShortId returns null, only the 8-byte prefix is sent.
                            // Concat builds a new array, so reply_primer itself stays unchanged.
                            var response = reply_primer;
                            var zipname = Standalone.CloudModelDlg.GetUniqueShortId();
                            if (zipname != null) {
                                var utf8_zipname = System.Text.Encoding.ASCII.GetBytes(zipname);
                                response = response.Concat(utf8_zipname).ToArray();
                            }
                            udp_client.Send(response, response.Length, endpoint);
                        }
                    } catch (System.Net.Sockets.SocketException) {
                        // android seems to like to throw this; we're going to just keep going
                        Thread.Sleep(1280);
                    }
                }
            });

            return setup_listener;
        }
    }
} // namespace VRSketch4
