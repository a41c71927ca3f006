using System;
using System.Net.Sockets;

namespace VRSketch4
{
    // The byte stream of a TCP connection (the one SketchUp opens to the app).
    public class SocketBinaryConnection : IBinaryConnection
    {
        readonly Socket socket;

        public SocketBinaryConnection(Socket socket)
        {
            this.socket = socket;
            socket.NoDelay = true;       // small messages (positions, operations) go at once
        }

        // bytes into input[start..stop), 0 when the connection is closed
        public int Receive(byte[] input, int start, int stop)
        {
            return socket.Receive(input, start, stop - start, SocketFlags.None);
        }

        public void SendAll(byte[] rawdata)
        {
            int pos = 0;
            while (pos < rawdata.Length)
                pos += socket.Send(rawdata, pos, rawdata.Length - pos, SocketFlags.None);
        }

        public void Shutdown()
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // already closed
            }
            socket.Close();
        }
    }
}
