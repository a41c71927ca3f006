using System;
using VRSketch4;
using VRSketch4.Standalone;

namespace VRSketchCloud
{
    /* A collaboration session: SketchUp hosts it on the cloud server and shows its 9-digit code; each
     * headset that joins with the code (CollabCode) edits the model as if SketchUp were connected to it.
     * The link is a SessionLink at <cloud_base_url>/collab/<code>.  Its binary messages carry the wire
     * protocol of GenericThreadConnection: from the server, SketchUp's stream; to the server, the stream
     * for SketchUp.  The relay sends the frames without "cmd" (player positions, raw bytes = sender's id
     * and MultiPlayer's packet) to the other headsets instead of SketchUp.  The session is ready at the
     * "welcome" message.
     */
    public class MultiPlayerNetworking : IBinaryConnection
    {
        readonly SessionLink link;
        readonly IncomingBytes incoming = new IncomingBytes();
        bool accepted;

        public MultiPlayer multiplayer => link.multiplayer;

        [Serializable]
        class KPlayerPosition { }

        // 'on_status' gets the state for the user: "connected", or the error
        public MultiPlayerNetworking(string code, Action<string> on_status)
        {
            link = new SessionLink(SceneLoader.Get<NetworkConn>().cloud_base_url, "collab/" + code);
            link.on_binary = incoming.Add;
            link.on_text = (msg, text) =>
            {
                if (msg.cmd != "welcome" || accepted)
                    return;
                accepted = true;
                CloudModelDlg.loading_model_started = true;
                SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(this, null, false);
                VRSketch4.Dialog.PopupDialogsContainer.CloseDialog<CloudModelDlg>();
                on_status("connected");
            };
            link.on_closed = error =>
            {
                incoming.End();
                on_status(error ?? "disconnected");
            };
        }

        public void ReceiveRemotePlayerPosition(byte[] rawdata)
        {
            if (multiplayer != null)
                multiplayer.CloudPlayerPosition(rawdata, unserialize_tools: true);
        }

        public void SendPositionUpdate(GenericThreadConnection conn)
        {
            if (multiplayer != null && multiplayer.TryGetPositionUpdate(out byte[] rawdata, true, false, out bool required_packet))
                conn.SendObj(new KPlayerPosition(), link.WithMyId(rawdata), force_direct: !required_packet);
        }

        public void Shutdown()
        {
            link.Shutdown();
            incoming.End();
        }

        int IBinaryConnection.Receive(byte[] input, int start, int stop)
        {
            return incoming.Receive(input, start, stop);
        }

        void IBinaryConnection.SendAll(byte[] rawdata)
        {
            link.Send(rawdata);
        }
    }
}
