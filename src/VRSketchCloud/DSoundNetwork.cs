/*
 * Implements a client-only voice transport for Dissonance: reliable packets travel over a
 * WebSocket, and unreliable packets go over UDP with a server-issued key in front of them.
 * DSoundNetwork.InitializeAsClient starts the client, and its Update asks the client each frame
 * whether a keepalive is due. When the WebSocket opens, a background thread sends a JSON join
 * message with the room key and then drains the queue that SendReliable fills. Ws_OnClose nulls
 * the socket under ws_lock and signals the queue, which lets that thread exit. Server-side paths
 * throw NotSupportedException.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text; // Encoding
using System.Threading; // ManualResetEvent
using System.Collections.Generic;
using Dissonance;
using Dissonance.Networking;
using Dissonance.Config;
using WebSocketSharp;

using UnityEngine;

using BaroqueUI;
using VRSketch4;

namespace VRSketchCloud
{
	public class ClientConnectionDetails
	{
		public string server_host;
        public int server_tcp_port;
        public int server_udp_port;
        public string room_key;
	}
	
	/// <summary>
	/// Every override throws NotSupportedException, and DSoundNetwork.CreateServer throws too, so
	/// this type only fills the generic parameters of the client and network classes.
	/// </summary>
	public class DSoundServer: BaseServer<DSoundServer, DSoundClient, int>
	{
		protected override void ReadMessages() { throw new NotSupportedException(); }
		protected override void SendReliable(int connection, ArraySegment<byte> packet) { throw new NotSupportedException(); }
		protected override void SendUnreliable(int connection, ArraySegment<byte> packet) { throw new NotSupportedException(); }
	}



	public class DSoundClient: BaseClient<DSoundServer, DSoundClient, int>
	{
		readonly ClientConnectionDetails addr;
		WebSocket ws_client;
		UdpClient udp_client;

		[Serializable] public class SJoin { public string room_key; public string cmd = "join"; }
		[Serializable] public class DSCommand { public string cmd; public byte[] key; }

		/// <summary>
		/// Set by the server's "key" text message; until then SendUnreliable drops every packet.
		/// </summary>
		byte[] client_key = null;
		/// <summary>
		/// Starts at +infinity so no keepalive fires before Connect; Connect resets it to -infinity
		/// so the first Update after connecting is due one.
		/// </summary>
		Timed.Time out_most_recent = Timed.Time.PositiveInfinity;
		/// <summary>
		/// Stays at 3 seconds until the server sends "udp_ready", then becomes 45 seconds.
		/// </summary>
		float out_keepalive_delay = 3f;  // gets extended after udp_ready

		/// <summary>
		/// Guards ws_client, which both the WebSocket callbacks and the send thread read and null.
		/// </summary>
		readonly object ws_lock = new object();
		Queue<byte[]> out_queue = new Queue<byte[]>();
		/// <summary>
		/// Wakes the send thread after an enqueue in SendReliable or after the socket closes.
		/// </summary>
		AutoResetEvent out_queue_ready = new AutoResetEvent(false);

		public DSoundClient(DSoundNetwork network, ClientConnectionDetails addr) : base(network)
		{
			this.addr = addr;
			// Constructing UdpClient with a host and port sets its default remote, so later Send
			// calls need no endpoint.
			udp_client = new UdpClient(addr.server_host, addr.server_udp_port);
		}

		void Ws_OnOpen(object sender, EventArgs e)
		{
			base.Connected();
			Debug.Log($"DSound connected");
			BkgndThread.Start(Th_Sends);
		}

		void Ws_OnClose(object sender, CloseEventArgs e)
		{
			lock (ws_lock)
			{
				if (ws_client != null)
				{
					ws_client.CloseAsync();
					ws_client = null;
				}
			}
			// Signalled after ws_client is nulled so a waiting send thread wakes, sees null and
			// returns.
			out_queue_ready.Set();
			Debug.Log($"DSound disconnected");
		}

		void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
		{
			Debug.LogWarning($"DSound WebSocket error: {e.Message}");
			NetworkConn.ReportGenericNetworkError();
		}

		void Ws_OnMessage(object sender, MessageEventArgs e)
		{
			switch (e.Type)
			{
			case Opcode.Binary:
				// Binary frames are Dissonance packets; text frames are control commands parsed
				// below.
				base.NetworkReceivedPacket(new ArraySegment<byte>(e.RawData));
				return;
			case Opcode.Text:
				break;
			default:
				return;
			}

			string message = e.Data;
			if (!message.StartsWith("{"))
			{
				Debug.LogError($"DSound: unexpected non-JSON message");
				return;
			}
			DSCommand cmsg = new DSCommand();
			// Overwrites cmd and key from the JSON; fields missing from the message keep their
			// defaults.
			GenericThreadConnection.FromJsonOverwrite(message, cmsg);
			switch (cmsg.cmd)
			{
			case "key":
				client_key = cmsg.key;
				break;
			case "udp_ready":
				out_keepalive_delay = 45f;
				break;
			default:
				Debug.LogWarning($"DSound message with unknown command '{cmsg.cmd}'");
				break;
			}
		}




		public override void Connect()
		{
			ws_client = new WebSocket(String.Format("ws://{0}:{1}/", addr.server_host, addr.server_tcp_port));
			ws_client.OnOpen += Ws_OnOpen;
			ws_client.OnMessage += Ws_OnMessage;
			ws_client.OnError += Ws_OnError;
			ws_client.OnClose += Ws_OnClose;
			ws_client.ConnectAsync();

			out_most_recent = Timed.Time.NegativeInfinity;
		}

		
		void Th_Sends()
		{
			// JsonUtility writes the public fields, so the server receives room_key together with
			// cmd "join" before any queued packet.
			SJoin msg = new SJoin { room_key = addr.room_key };
			string str_message = JsonUtility.ToJson(msg);
			lock (ws_lock)
			{
				if (ws_client != null)
					ws_client.Send(str_message);
			}

			while (true)
			{
				// Count is read without the lock; if the queue empties in between, Dequeue throws
				// and the catch ends this drain pass.
				while (out_queue.Count > 0)
				{
					byte[] packet;
					try
					{
						lock (out_queue)
						{
							packet = out_queue.Dequeue();
						}
					}
					catch (System.InvalidOperationException)
					{
						break;
					}
					
					lock (ws_lock)
					{
						if (ws_client == null)
						{ 
							// Leaves only the drain loop; the check below then ends the thread.
							break;
						}
						ws_client.Send(packet);
					}
				}

				lock (ws_lock)
				{
					if (ws_client == null)
						return;
				}
				// Blocks until SendReliable or Ws_OnClose signals; a signal that arrives while the
				// queue is draining stays set, so no packet is left waiting.
				out_queue_ready.WaitOne();
			}
		}

		public void SendKeepaliveAfterTimeout()
		{
			// For example, with a 3 s delay and the last unreliable send at t=10, an empty packet
			// goes out on the first frame after t=13.
			if (out_most_recent + out_keepalive_delay < Timed.time)
                SendUnreliable(new ArraySegment<byte>(new byte[0]));
		}


		protected override void ReadMessages()
		{
			while (udp_client.Available > 0)
			{
				IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
				byte[] buffer = udp_client.Receive(ref endpoint);
				base.NetworkReceivedPacket(new ArraySegment<byte>(buffer));
			}
		}

		protected override void SendReliable(ArraySegment<byte> packet)
		{
			// A segment that spans its whole array is queued as-is; otherwise the slice is copied,
			// because the send thread sends whole byte arrays.
			byte[] copy = packet.Array;
			if (packet.Offset != 0 || packet.Count != copy.Length)
			{
				copy = new byte[packet.Count];
				Array.Copy(packet.Array, packet.Offset, copy, 0, packet.Count);
			}
			lock (out_queue)
			{ 
				out_queue.Enqueue(copy);
			}
            out_queue_ready.Set();
		}

		protected override void SendUnreliable(ArraySegment<byte> packet)
		{
			// Stamped even when the packet is dropped for lack of a key, so keepalives are pushed
			// back the same way.
			out_most_recent = Timed.time;
			
			if (client_key == null)
				return;
			
			// Datagram layout is key bytes then payload: a k-byte key and a 40-byte packet make a
			// k+40-byte datagram.
			byte[] copy = new byte[client_key.Length + packet.Count];
			Array.Copy(client_key, copy, client_key.Length);
			Array.Copy(packet.Array, packet.Offset, copy, client_key.Length, packet.Count);

			try
			{ 
				udp_client.Send(copy, copy.Length);
			}
			catch
			{
			}
		}
	}

	public class DSoundNetwork: BaseCommsNetwork<DSoundServer, DSoundClient, int, ClientConnectionDetails, Unit>
	{
		public void InitializeAsClient(string server_host, int server_tcp_port, int server_udp_port, string room_key)
		{
			base.RunAsClient(new ClientConnectionDetails { server_host=server_host, server_tcp_port=server_tcp_port, server_udp_port=server_udp_port, room_key=room_key});
			var comms = GetComponent<DissonanceComms>();
			// Cached for GetEmittedSoundAmplitude; cleared again in OnDisable.
			local_state = comms.FindPlayer(comms.LocalPlayerName);
			dsoundnetwork_active = true;
		}

		protected override DSoundClient CreateClient(ClientConnectionDetails connectionParameters)
		{
			return new DSoundClient(this, connectionParameters);
		}

		protected override DSoundServer CreateServer(Unit connectionParameters)
		{
			throw new NotSupportedException();
		}

		protected override void Update()
		{
			base.Update();
			if (Client != null)
				Client.SendKeepaliveAfterTimeout();
		}

		static VoicePlayerState local_state;
		internal static bool dsoundnetwork_active = false;
		protected override void OnDisable()
		{
			local_state = null;
			dsoundnetwork_active = false;
			base.OnDisable();
		}

		public static float GetEmittedSoundAmplitude()
		{
			// The 0.175 power lifts quiet levels, e.g. amplitude 0.01 becomes about 0.45; Clamp01
			// keeps the result in [0,1].
			if (local_state != null && local_state.IsSpeaking)
				return Mathf.Clamp01(Mathf.Pow(local_state.Amplitude, 0.175f));
			else
				return 0f;
		}
	}
}
