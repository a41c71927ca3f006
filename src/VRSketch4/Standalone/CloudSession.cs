/*
 * Keeps one WebSocket session to the cloud service for a device key, and later serves that socket
 * as the binary connection used by NetworkConn. JSON text messages are turned into CCommand
 * objects and handled through SceneLoader.OneShotEvent. The first non-empty binary message
 * switches the session into direct mode, and binary payloads are queued for Receive. Shutdown
 * closes the socket and enqueues an empty array, which Receive reports as end of stream.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4;
using VRSketch4.Dialog;
using WebSocketSharp;

namespace VRSketch4.Standalone
{
    public class CloudSession : IBinaryConnection
    {
        const string CLOUD_SESSION_URL_PREFIX = "wss://sketch-cloud.example/cloudsession/d1?key=";

        /// <summary>
        /// The socket callbacks and Shutdown can run on different threads, so ws is only created,
        /// read or cleared under this lock.
        /// </summary>
        readonly object ws_lock = new object();
        string device_key;
        string unique_short_id;
        WebSocket ws;
        Queue<object> outgoing = new Queue<object>();
        /// <summary>
        /// Incoming binary messages in arrival order. An empty array is reserved as the shutdown
        /// marker, so Ws_OnMessage never enqueues real empty payloads.
        /// </summary>
        TwoEndedQueue<byte[]> incoming_raw = new TwoEndedQueue<byte[]>();
        bool first_direct_message;

        public enum SessionState
        {
            Connecting,
            Connected,
            DirectCloud,
        }
        SessionState state;

        public CloudSession(string device_key)
        {
            this.device_key = device_key;

            SceneLoader.OneShotEvent(() =>
            {
                CloudModelDlg.RefreshSessionBtn();
                lock (ws_lock)
                {
                    ws = new WebSocket(CloudServerSetting.Rebase(CLOUD_SESSION_URL_PREFIX) + device_key);
                    ws.OnOpen += Ws_OnOpen;
                    ws.OnMessage += Ws_OnMessage;
                    ws.OnError += Ws_OnError;
                    ws.OnClose += Ws_OnClose;
                    ws.ConnectAsync();
                }
            });
        }

        /// <summary>
        /// Can run more than once, from the close and error callbacks or from CheckCurrent. Each
        /// call enqueues another end marker.
        /// </summary>
        public void Shutdown()
        {
            SceneLoader.OneShotEvent(() => CloudModelDlg.StopSession(this));

            lock (ws_lock)
            {
                if (ws != null)
                {
                    ws.CloseAsync();
                    ws = null;
                }
            }

            incoming_raw.Enqueue(new byte[] { });
        }

        void ChangeSessionState(SessionState new_state)
        {
            state = new_state;
            CloudModelDlg.RefreshSessionBtn();
        }

        /// <summary>
        /// code stays null until the first unique_id message has been accepted.
        /// </summary>
        public SessionState GetSessionState(out string code)
        {
            code = unique_short_id;
            return state;
        }

        void Ws_OnOpen(object sender, EventArgs e)
        {
        }

        void Ws_OnClose(object sender, CloseEventArgs e)
        {
            lock (ws_lock)
                ws = null;
            Shutdown();
        }

        void Ws_OnError(object sender, ErrorEventArgs e)
        {
            lock (ws_lock)
            {
                if (ws != null)
                    SceneLoader.OneShotEvent(CloudModelDlg.ShowConnectionError);
            }

            Shutdown();
        }

        /// <summary>
        /// The first_direct_message flag makes StartDirectCloudConnection run only once, even
        /// though every later binary message is queued as well.
        /// </summary>
        void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            switch (e.Type)
            {
                case Opcode.Text:
                    CCommand command = new CCommand();
                    GenericThreadConnection.FromJsonOverwrite(e.Data, command);
                    SceneLoader.OneShotEvent(() => AcceptMessage(command));
                    break;

                case Opcode.Binary:
                    var rawdata = e.RawData;
                    if (rawdata.Length > 0)
                    {
                        if (!first_direct_message)
                        {
                            first_direct_message = true;
                            SceneLoader.OneShotEvent(StartDirectCloudConnection);
                        }
                        incoming_raw.Enqueue(rawdata);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shuts down any session that the dialog no longer holds as its current one, so stale
        /// sessions stop by themselves.
        /// </summary>
        bool CheckCurrent()
        {
            if (CloudModelDlg.session == this)
                return true;
            Shutdown();
            return false;
        }

        void AcceptMessage(CCommand command)
        {
            if (!CheckCurrent())
                return;

            switch (command.cmd)
            {
                // Only the first id is taken. Receiving it moves the state to Connected, which
                // direct mode requires.
                case "unique_id":
                    if (command.v != null && unique_short_id == null)
                    {
                        unique_short_id = command.v;
                        CloudModelDlg.InitializeUniqueShortId(unique_short_id);
                        ChangeSessionState(SessionState.Connected);
                    }
                    break;

                case "model_list":
                    CloudModelDlg.UpdateModelList(this, command.models);
                    break;

                case "close_link":
                    SceneLoader.Get<NetworkConn>().ShutdownConn();
                    break;
            }
        }

        /// <summary>
        /// Direct mode is refused, and the session shut down, unless the unique id has arrived
        /// first.
        /// </summary>
        void StartDirectCloudConnection()
        {
            if (!CheckCurrent())
                return;
            if (state != SessionState.Connected)
            {
                Shutdown();
                return;
            }

            SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(this, null, early_message_mode: false);
            PopupDialogsContainer.CloseDialog<CloudModelDlg>();

            ChangeSessionState(SessionState.DirectCloud);
        }

        //
        // interface for NetworkConn
        //

        byte[] _incoming_raw_next;
        int _incoming_raw_next_index;

        /// <summary>
        /// Blocks until data is queued, then copies at most stop-start bytes and keeps the
        /// remainder for the next call. For example, a 100-byte message read with room for 40
        /// returns 40, and the next call returns the other 60. A return of 0 means the session was
        /// shut down.
        /// </summary>
        int IBinaryConnection.Receive(byte[] input, int start, int stop)
        {
            if (_incoming_raw_next == null)
            {
                byte[] next = incoming_raw.BlockDequeue();
                if (next.Length == 0)
                {
                    return 0;
                }
                _incoming_raw_next = next;
                _incoming_raw_next_index = 0;
            }

            Debug.Assert(start < stop);
            Debug.Assert(_incoming_raw_next_index < _incoming_raw_next.Length);
            var ori_incoming_raw_next = _incoming_raw_next;
            int amount = stop - start;
            int max_amount = ori_incoming_raw_next.Length - _incoming_raw_next_index;
            if (max_amount <= amount)
            {
                amount = max_amount;
                _incoming_raw_next = null;
            }
            Debug.Assert(amount > 0);
            Array.Copy(ori_incoming_raw_next, _incoming_raw_next_index,
                       input, start, amount);
            _incoming_raw_next_index += amount;
            return amount;
        }

        /// <summary>
        /// Messages of up to 32768 bytes are sent whole, and larger ones are split. For example,
        /// 70000 bytes goes out as 32768, 32768 and then 4464, with the last piece copied into a
        /// buffer of exact size.
        /// </summary>
        void IBinaryConnection.SendAll(byte[] rawdata)
        {
            lock (ws_lock)
            {
                if (ws != null)
                {
                    if (rawdata.Length <= 32768)
                        ws.Send(rawdata);
                    else
                    {
                        int pos = 0;
                        byte[] buf = new byte[32768];
                        while (pos < rawdata.Length)
                        {
                            int size = rawdata.Length - pos;
                            if (size >= 32768)
                                size = 32768;
                            else
                                buf = new byte[size];
                            Buffer.BlockCopy(rawdata, pos, buf, 0, size);
                            ws.Send(buf);
                            pos += size;
                        }
                    }
                }
            }
        }

        //
        //

        [Serializable] public class CCommand
        {
            public string cmd;
            public string v;
            public CloudModelDlg.ModelList models;
        }
    }
}
