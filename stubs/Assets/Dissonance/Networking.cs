// Plain stand-in for Dissonance's network base classes: a client that connects, reads and sends the packets of the voice pipeline.
using System;
using System.Text;
using UnityEngine;

namespace Dissonance.Networking
{
    public struct Unit
    {
    }

    public interface ICommsNetworkState
    {
        DissonanceComms Comms { get; }
    }

    public abstract class BaseCommsNetwork<TServer, TClient, TPeer, TClientParam, TServerParam> : MonoBehaviour, ICommsNetworkState
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        protected TClient Client { get; private set; }

        public DissonanceComms Comms => GetComponent<DissonanceComms>();

        public void RunAsClient(TClientParam connection_parameters)
        {
            Stop();
            Client = CreateClient(connection_parameters);
        }

        protected abstract TClient CreateClient(TClientParam connection_parameters);
        protected abstract TServer CreateServer(TServerParam connection_parameters);

        protected virtual void Update()
        {
            if (Client != null)
                Client.Update();
        }

        protected virtual void OnDisable()
        {
            Stop();
        }

        void Stop()
        {
            if (Client != null)
                Client.Disconnect();
            Client = null;
        }
    }

    public abstract class BaseServer<TServer, TClient, TPeer>
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        protected abstract void ReadMessages();
        protected abstract void SendReliable(TPeer connection, ArraySegment<byte> packet);
        protected abstract void SendUnreliable(TPeer connection, ArraySegment<byte> packet);
    }

    // The stand-in voice pipeline captures no audio: once connected, it only announces the local
    // player by a reliable "hello" packet, and learns the remote players from theirs.
    public abstract class BaseClient<TServer, TClient, TPeer>
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        static readonly byte[] HelloMagic = Encoding.ASCII.GetBytes("DSH1");

        readonly DissonanceComms comms;
        bool connect_called;

        public bool IsConnected { get; private set; }

        protected BaseClient(ICommsNetworkState network)
        {
            comms = network.Comms;
        }

        public abstract void Connect();
        protected abstract void ReadMessages();
        protected abstract void SendReliable(ArraySegment<byte> packet);
        protected abstract void SendUnreliable(ArraySegment<byte> packet);

        // once per frame: Connect the first time, then read what arrived
        internal void Update()
        {
            if (!connect_called) {
                connect_called = true;
                Connect();
            }
            else
                ReadMessages();
        }

        public virtual void Disconnect()
        {
            IsConnected = false;
        }

        // called by the subclass when its connection is up (from any thread)
        protected void Connected()
        {
            IsConnected = true;
            if (comms == null)
                return;
            byte[] name = Encoding.UTF8.GetBytes(comms.LocalPlayerName);
            byte[] packet = new byte[HelloMagic.Length + name.Length];
            HelloMagic.CopyTo(packet, 0);
            name.CopyTo(packet, HelloMagic.Length);
            SendReliable(new ArraySegment<byte>(packet));
        }

        // called by the subclass with each packet received (from any thread)
        protected void NetworkReceivedPacket(ArraySegment<byte> packet)
        {
            if (packet.Count <= HelloMagic.Length)
                return;
            for (int i = 0; i < HelloMagic.Length; i++)
                if (packet.Array[packet.Offset + i] != HelloMagic[i])
                    return;     // voice data: nothing plays it here
            string name = Encoding.UTF8.GetString(packet.Array, packet.Offset + HelloMagic.Length, packet.Count - HelloMagic.Length);
            comms?.AddPlayer(name);
        }
    }
}
