/*
 * Synchronizes avatar state between players who share one model. On the sending side,
 * TryGetPositionUpdate throttles to NETWORK_UPDATE_TIME and then GetPositionUpdate packs the model
 * scale, the headset, the controllers or hands and the teleport arc into a static BinaryBuilder in
 * model-local coordinates, optionally followed by tool overlays. On the receiving side,
 * CloudPlayerPosition reads the same layout for a sender registered by MsgConnected and drives
 * per-player OverlayLists built from colorized prefab copies. A player who sends nothing for
 * PLAYER_POSITION_TIMEOUT has their models destroyed but keeps their entry, and MsgDisconnected
 * removes the entry.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using System.Linq;
using VRSketch4;
using System.Runtime.CompilerServices;

namespace VRSketchCloud
{
	public class MultiPlayer : MonoBehaviour
	{
		/// <summary>
		/// Seconds between outgoing packets; TryGetPositionUpdate advances its schedule by this
		/// amount.
		/// </summary>
		public const float NETWORK_UPDATE_TIME = 0.1f;
		/// <summary>
		/// Object ids travel in the low 8 bits of each entry header and also index ghostPrefabs
		/// through GetGhostPrefab.
		/// </summary>
		public const int OID_HEADSET = 0;
		public const int OID_CTRL_VIVE = 1;
		public const int OID_CTRL_OCULUS_LEFT = 2;
		public const int OID_CTRL_OCULUS_RIGHT = 3;
		public const int OID_TELEPORT_BEAM = 4;
		public const int OID_HAND_LEFT = 5;
		public const int OID_HAND_RIGHT = 6;

		/// <summary>
		/// Indexed by object id; each OtherPlayer instantiates its own colorized copies lazily from
		/// this array.
		/// </summary>
		public VRSketch4.O_HeadSetAndController[] ghostPrefabs;
		public AudioSource bellAudioSource;

	    /// <summary>
	    /// Static, so it is shared by every instance; InvalidateUserName clears it.
	    /// </summary>
	    static string _my_user_name;
	    Dictionary<int, OtherPlayer> other_players = new Dictionary<int, OtherPlayer>();
	    Timed.Time next_sending_position;
	    /// <summary>
	    /// Host, TCP port, UDP port and room key, consumed by the next MsgConnected.
	    /// </summary>
	    string[] pending_sound_keys;
	    /// <summary>
	    /// Last ToolBase.selection_overlays_tag that was sent; a different reference triggers a
	    /// full resend of the selection overlays.
	    /// </summary>
	    object selection_overlays_tag;

		/// <summary>
		/// Seconds without a packet before a remote player's models are destroyed.
		/// </summary>
		const float PLAYER_POSITION_TIMEOUT = 5f;

		public static Color ColorForUserName(string user_name)
		{
			// Example for "ab": h = 97, then 97*31+98 = 3105, and 3105*0.0000123 ≈ 0.038 becomes
			// the hue; int overflow wraps, and Abs plus the modulo keep the hue in [0,1).
			// Saturation and value are fixed, so only the hue differs between users.
			int h = 0;
			foreach (char c in user_name) h = h * 31 + c;     // the same in every process, unlike GetHashCode()
			var h2 = (Math.Abs(h * 0.000012300000) % 1.0);
            return Color.HSVToRGB((float)h2, 0.5f, 0.6901961f);
		}

		public static string MyUserName
		{
			get
			{
				// Resolved once: the custom name, else "Quest #" plus the short id, else "Quest";
				// after the first read the result is never null.
				if (_my_user_name == null)
				{
					var name = VRSketch4.Standalone.CloudModelDlg.GetCustomUserName();
					if (string.IsNullOrEmpty(name))
					{
						name = VRSketch4.Standalone.CloudModelDlg.GetUniqueShortId();
						if (!string.IsNullOrEmpty(name))
							name = "Quest #" + name;
						else
							name = "Quest";
					}
					_my_user_name = name;
				}
				return _my_user_name;
			}
		}

		public static void InvalidateUserName()
		{
			_my_user_name = null;
		}

		/// <summary>
		/// MsgConnected increments it and MsgDisconnected sets it from the server count; while it
		/// is zero, packets are skipped and overlays are not serialized.
		/// </summary>
		public int num_other_connected_players { get; private set; }

		/// <summary>
		/// Loopback test: registers a fake player 9999 with a far timeout and every second feeds
		/// this client's own packet back through CloudPlayerPosition, so the local avatar shows up
		/// as a ghost.
		/// </summary>
		public IEnumerator TestAddOtherUser()
		{
			OtherPlayer other_player = new OtherPlayer
			{
				timeout = Timed.time + 600.0f,
				user_name = "Mister X"
			};
			other_player.AssignColor(this);
			other_player.timeout = Timed.time + 9.999999e+06f;

			other_players[9999] = other_player;
			num_other_connected_players += 1;

			object sotag = null;
			while (true)
			{
				bool required_packet;
				byte[] src_rawdata = GetPositionUpdate(serialize_tools: true, required_packet: out required_packet, sel_ov_tag: ref sotag);

				// hack the rawdata into a new array starting from the first serialized player's id (at position 4:4+4)
				byte[] dst_rawdata = new byte[4 + src_rawdata.Length];
				// Prepends the sender id that CloudPlayerPosition reads first.
				var src_id = new int[1] { 9999 };
				Buffer.BlockCopy(src_id, 0, dst_rawdata, 0, sizeof(int));
				Buffer.BlockCopy(src_rawdata, 0, dst_rawdata, 4, src_rawdata.Length);

				yield return new WaitForSecondsRealtime(1.0f);

				// Exceptions are logged so the loop keeps running.
				try
				{
					CloudPlayerPosition(dst_rawdata, unserialize_tools: true);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
				}
			}
		}

	    /// <summary>
	    /// GetPositionUpdate and MPSerialization both write into this one builder, so overlays
	    /// serialized through _bbuild_ser land in the same packet as the positions.
	    /// </summary>
	    static BinaryBuilder _bbuild = new BinaryBuilder();
	    static ISerialization _bbuild_ser = new MPSerialization();

		/// <summary>
		/// Layout: an optional int length header, the float model scale, then entries of float
		/// header (object id in the low byte, count of extra 4-byte floats from bit 8), position,
		/// Euler angles and the extra floats.
		/// </summary>
		private byte[] GetPositionUpdate(bool serialize_tools, out bool required_packet, ref object sel_ov_tag)
		{
			var model_tr = SceneLoader.Get<VRSketch4.Model>().transform;
			// Converts world rotations into model-relative ones; positions go through
			// InverseTransformPoint.
			Quaternion model_rot_inv = Quaternion.Inverse(model_tr.localRotation);

			// Only the y scale is sent; the receiver divides prefab and beam sizes by it.
			float model_size = model_tr.localScale.y;

			VRSketch4.QuestHands.AddEntry1 add_entry = (object_id, p, q) =>
			{
				_bbuild.AddFloat(object_id);
				_bbuild.AddVector3(model_tr.InverseTransformPoint(p));
				_bbuild.AddVector3((model_rot_inv * q).eulerAngles);
			};

			System.Action<int, Transform, float> add_transform = (object_id, tr, br) =>
			{
				// Example: controller id 1 with brightness 0.6 gives header 257, which the reader
				// splits into id 1 with one extra float.
				if (br > 0f)
					object_id |= 256;   // hack: reserve this bit in object_id to mean br>0
				add_entry(object_id, tr.position, tr.rotation);
				if (br > 0f)
					_bbuild.AddFloat(br);
			};

			_bbuild.Clear();
			// Placeholder at offset 0, overwritten later by OverwriteInt with the length of the
			// position section.
			if (serialize_tools)
				_bbuild.AddInt(OID_HEADSET);
			_bbuild.AddFloat(model_size);


			// The headset's extra float carries this amplitude, and only when it is positive.
			float emitted_amplitude = DSoundNetwork.GetEmittedSoundAmplitude();

			add_transform(OID_HEADSET, Baroque.GetHeadTransform(), emitted_amplitude);


			Controller[] controllers = Baroque.GetControllers();
			for (int ictrl = 0; ictrl < controllers.Length; ictrl++)
			{
				Controller ctrl = controllers[ictrl];

				if (ctrl.isReady)
				{
					int ctrl_oid;
					// On Oculus, index 0 is the left controller and any other index the right;
					// every other model uses the single Vive id.
					if (ctrl.controllerModel == Controller.Model.OculusTouch)
						ctrl_oid = (ictrl == 0 ? OID_CTRL_OCULUS_LEFT : OID_CTRL_OCULUS_RIGHT);
					else
						ctrl_oid = OID_CTRL_VIVE;

					// Touchpad gives 0.5, trigger overrides it with 0.6, and grip adds 0.3, so
					// trigger plus grip gives 0.9; with nothing pressed no extra float is written.
					float brightness = 0f;
					if (ctrl.touchpadPressed) brightness = 0.50f;
					if (ctrl.triggerPressed) brightness = 0.6f;
					if (ctrl.gripPressed) brightness += 0.3f;

					add_transform(ctrl_oid, ctrl.transform, brightness);
				}
				else if (ctrl.handMode != null)
				{
					// Controllers that are not ready but are in hand mode write their own entries
					// through add_entry.
					SceneLoader.Get<QuestHands>().RecordExtraPositionUpdate(ctrl, _bbuild, add_entry);
				}
			}


			TeleportArc arc;
			if (SceneLoader.Get<Teleporter>().TryCurrentArcIfActive(out arc))
			{
				// With a floor point the entry carries 9 extra floats (three vectors); without one
				// it carries 6.
				bool beam_shown = arc.floor_point.HasValue;

				add_entry(OID_TELEPORT_BEAM | ((beam_shown ? 9 : 6) << 8),
					arc.startPos, Quaternion.identity);
				_bbuild.AddVector3(model_tr.InverseTransformVector(arc.projectileVelocity));
				// Packs hit time, final thickness and the model-space gravity y into one vector,
				// which the receiver unpacks in the same order.
				_bbuild.AddVector3(new Vector3(
					arc.arcHitTime,
					arc.final_beam_thickness,
					model_tr.InverseTransformVector(arc.current_half_gravity).y));
				if (beam_shown)
					_bbuild.AddVector3(model_tr.InverseTransformPoint(arc.floor_point.Value));
			}

			required_packet = false;
			if (serialize_tools)
			{
				// Bytes after the 4-byte header so far, which covers only the position section;
				// the receiver uses this value to find where the overlay data starts.
				int header = _bbuild.Position - 4;
				if (num_other_connected_players > 0)
				{
					// If anyone is listening at all, serialize the changed overlays beyond this point.
					// Start with the overlays from VR tools...
					//
					ToolBase.SerializeOverlays(_bbuild_ser);

					//
					// ... then the ToolSelectionUI overlays
					SceneLoader.Get<VRSketch4.ToolSelectionUI>().SerializeOverlays(_bbuild_ser);

					// Reference comparison; MsgConnected replaces the local tag, which forces a
					// resend for each new player.
					if (!object.ReferenceEquals(sel_ov_tag, ToolBase.selection_overlays_tag))
					{
						sel_ov_tag = ToolBase.selection_overlays_tag;
						// The -0.5 marker tells the receiver to switch to the selection overlay
						// list.
						_bbuild_ser.Add(-0.5f);
						ToolBase.SerializeSelectionOverlays(_bbuild_ser);
						// The top bit flags the packet as required; the receiver masks it off with
						// int.MaxValue.
						header |= int.MinValue;  // = 0x80000000
						required_packet = true;  // we must make sure this packet is sent
					}
				}
				_bbuild.OverwriteInt(0, header);
			}

			return _bbuild.GetBuffer();
		}

	    /// <summary>
	    /// Positions only, and nothing when no one else is connected.
	    /// </summary>
	    public bool TryGetPositionUpdate(out byte[] rawdata)
	    {
	    	bool required_packet;
		    return TryGetPositionUpdate(out rawdata, serialize_tools: false,
				serialize_basics_even_if_no_one_else: false, required_packet: out required_packet);
	    }

	    public bool TryGetPositionUpdate(out byte[] rawdata, bool serialize_tools, bool serialize_basics_even_if_no_one_else,
			out bool required_packet)
		{
			RemoveRemotePlayersIfTimeout(Timed.time);

			string my_user_name = MyUserName;
			if (!string.IsNullOrEmpty(my_user_name))
			{
				// Tints this client's own controllers with the same color that others see.
				Color player_color = MultiPlayer.ColorForUserName(my_user_name);
				SceneLoader.Get<VRSketch4.CustomizeController>().SetControllersColor(player_color, my_user_name);
			}

			if (next_sending_position > Timed.time ||
			    (num_other_connected_players == 0 && !serialize_basics_even_if_no_one_else))
			{
				rawdata = null;
			    required_packet = false;
				return false;
			}
			// Example: a schedule of 10.0 at time 10.0 becomes min(10.1, 10.05) = 10.05; at time
			// 10.3 it becomes 10.1, which is still due, so a late caller sends on each poll until
			// it catches up.
			next_sending_position += NETWORK_UPDATE_TIME;
			next_sending_position = Timed.Time.Min(next_sending_position, Timed.time + 0.05f);

			rawdata = GetPositionUpdate(serialize_tools, out required_packet, ref selection_overlays_tag);
			return true;
		}

		/// <summary>
		/// Keeps the entry with an infinite timeout and re-arms the bell, so a later packet
		/// rebuilds the ghosts and rings again.
		/// </summary>
		void RemoveRemotePlayersIfTimeout(Timed.Time current_time)
		{
			foreach (var kv in other_players)
				if (current_time > kv.Value.timeout)
				{
					kv.Value.DestroyModels(play_bell_again: true);
			        kv.Value.timeout = Timed.Time.PositiveInfinity;
			    }
		}

		public void RemoveAllRemotePlayers()
		{
			// Infinity destroys the models of every player with a finite timeout; players already
			// at infinity were cleaned earlier.
			RemoveRemotePlayersIfTimeout(Timed.Time.PositiveInfinity);
			other_players.Clear();
		}

	    void OnDestroy()
	    {
	        RemoveAllRemotePlayers();
	    }

		public class OtherPlayer
		{
			public Color player_color { get; private set; }
			public OverlayList model_ghosts;
            public OverlayList model_selection_ghosts;
			public Timed.Time timeout;
			public string user_name;
            public bool bell_sound_played;

			/// <summary>
			/// org_ghost_prefabs is MultiPlayer's shared array, and ghost_prefabs holds this
			/// player's colorized copies.
			/// </summary>
			VRSketch4.O_HeadSetAndController[] org_ghost_prefabs, ghost_prefabs;

			public bool IsAvatarShown => ghost_prefabs != null;

			/// <summary>
			/// Destroys the existing copies so that GetGhostPrefab rebuilds them in the new color;
			/// the bell is not re-armed.
			/// </summary>
			public void AssignColor(MultiPlayer mp, Color? opt_color = null)
			{
				player_color = opt_color ?? MultiPlayer.ColorForUserName(user_name);
				DestroyModels(play_bell_again: false);
			    org_ghost_prefabs = mp.ghostPrefabs;
			}

			/// <summary>
			/// AssignColor must have run first. An index past the array returns null, and
			/// CloudPlayerPosition then skips that entry.
			/// </summary>
			public VRSketch4.O_HeadSetAndController GetGhostPrefab(int index)
			{
				if (ghost_prefabs == null)
					ghost_prefabs = new VRSketch4.O_HeadSetAndController[org_ghost_prefabs.Length];

				if (index >= ghost_prefabs.Length)
					return null;

				if (ghost_prefabs[index] == null)
				{
					var copy = GameObject.Instantiate(org_ghost_prefabs[index]);

					// Menus will not be instantiated anyway because we don't copy all the children of the O_HeadSetAndController
					// (for sure not the ToolMenu child, because it only has components ToolMenu, RaycastDispatcher, BoxCollider,
					// and we don't copy these).  That's why I don't worry about nested OverlayLists in these prefabs.

					GrayTool.Prefabify(copy.gameObject);
					copy.RecursivelyColorize(player_color);

					ghost_prefabs[index] = copy;
				}
				return ghost_prefabs[index];
			}

			/// <summary>
			/// Clearing bell_sound_played makes the next model_ghosts creation ring the bell.
			/// </summary>
			public void DestroyModels(bool play_bell_again)
			{
				if (play_bell_again)
					bell_sound_played = false;

				if (model_ghosts != null)
				{
					model_ghosts.Destroy();
					model_ghosts = null;
				}
                if (model_selection_ghosts != null)
                {
                    model_selection_ghosts.Destroy();
                    model_selection_ghosts = null;
                }

				if (ghost_prefabs != null)
				{
                    foreach (var prefab in ghost_prefabs)
                        if (prefab != null)
                            UnityEngine.Object.Destroy(prefab.gameObject);
					ghost_prefabs = null;
				}
			}
		}

		/// <summary>
		/// Has no fields, so every copy writes into the static _bbuild.
		/// </summary>
		private struct MPSerialization : ISerialization
		{
			public void Add(float x)
			{
				_bbuild.AddFloat(x);
			}

			public void Add(Vector3 v)
			{
				_bbuild.AddVector3(v);
			}

			public void Add(Quaternion q)
			{
				_bbuild.AddLowPrecisionQuaternion(q);
			}

			static uint Col2UInt(Color32 col32)
			{
				// Packs ARGB; opaque red (255,0,0,255) gives 0xFFFF0000.
				uint raw = (uint)col32.a << 24;
				raw |= (uint)col32.r << 16;
				raw |= (uint)col32.g << 8;
				raw |= (uint)col32.b;
				return raw;
			}

			public void Add(Color col)
			{
				_bbuild.AddUInt(Col2UInt(col));
			}

			/// <summary>
			/// Alpha works as a tag: 0 with r 255 means no material, and 1 means silhouette with
			/// the outline color. Plain materials with alpha ≤ 1 become all-zero, so they decode as
			/// GetMaterial and not as a tag.
			/// </summary>
			public void AddPlainOrSilhouetteMat(Material mat)
			{
				Color32 raw_col;
				if (mat == null)
				{
					raw_col = new Color32(255, 255, 255, a: 0);
				}
				else if (mat.shader == SceneLoader.Get<VRSketch4.Selection>().silhouetteShader)
				{
					raw_col = mat.GetColor("g_vOutlineColor");
					raw_col.a = 1;   // means: silhouette
				}
				else
				{
					raw_col = ToolBase.GetMaterialColor(mat);
					if (raw_col.a <= 1)   // unlikely in the new scheme
						raw_col = new Color32(0, 0, 0, 0);
				}
				_bbuild.AddUInt(Col2UInt(raw_col));
			}

			public void AddUShort(ushort x)
			{
				_bbuild.AddUShort(x);
			}

			public void AddSByte(sbyte x)
			{
				_bbuild.AddByte((byte)x);
			}
		}

		class MPBinaryUnbuilder : BinaryUnbuilder, IDeserialization
		{
			public MPBinaryUnbuilder(byte[] buffer) : base(buffer) {}

			/// <summary>
			/// Reads a float and truncates it; direct calls on this class, as in
			/// CloudPlayerPosition, use the base NextInt.
			/// </summary>
			int IDeserialization.NextInt()
			{
				return (int)NextFloat();
			}

			public sbyte NextSByte()
			{
				return (sbyte)NextByte();
			}

			public Quaternion NextQuaternion()
			{
				return NextLowPrecisionQuaternion();
			}

			static Color32 UInt2Col(uint raw)
			{
				uint a = raw >> 24;
				// Reverses Col2UInt's ARGB packing.
				return new Color32((byte)(raw >> 16), (byte)(raw >> 8), (byte)raw, (byte)a);
			}

			public Color NextColor()
			{
				return UInt2Col(NextUInt());
			}

			public Material NextPlainOrSilhouetteMat()
			{
				Color32 raw_col = UInt2Col(NextUInt());
				if (raw_col.a == 0 && raw_col.r == 255)     // plain_color32
					return null;
				else if (raw_col.a == 1)           // silhouette
					return VRSketch4.Selection.GetSilhouetteMaterial(raw_col);
				else
					return VRSketch4.Selection.GetMaterial(raw_col);
			}
		}

		/// <summary>
		/// Reads the sender id, then the position section, then the optional overlay section,
		/// reusing the player's OverlayLists through a Start/NextOverlay/Done cycle.
		/// </summary>
		public void CloudPlayerPosition(byte[] rawdata, bool unserialize_tools = false)
		{
			MPBinaryUnbuilder unbuild = new MPBinaryUnbuilder(rawdata);
			int total_length = rawdata.Length;

			int id = unbuild.NextInt();

			OtherPlayer other_player;
			if (!other_players.TryGetValue(id, out other_player))
			{
				Debug.LogWarning($"Player {id} is not connected");
				return;
			}

			// Any packet from this player refreshes its timeout.
			other_player.timeout = Timed.time + PLAYER_POSITION_TIMEOUT;

			if (unserialize_tools)
			{
				// Masks off the required flag, checks the length against the buffer, and then
				// limits the entry loop to the position section.
				int header = unbuild.NextInt() & int.MaxValue;
				if (unbuild.Position + header > total_length)
				{
					Debug.LogWarning("CloudPlayerPosition: invalid header");
					return;
				}
				total_length = unbuild.Position + header;
			}

			/* The model transform is not only scaled, but possibly rotated as well
			 * to make sure it is correctly aligned with the floor.  The serialization
			 * uses model coordinates, so we can extract simply the scale value.
			 */
			float model_size = unbuild.NextFloat();
			float model_size_inverse = 1.0f / model_size;

			// A null list means the first packet since joining or since a timeout, so the bell
			// rings once for it.
			var model_ghosts = other_player.model_ghosts;
			if (model_ghosts == null)
			{
				other_player.model_ghosts = model_ghosts = new OverlayList("Player " + id);
				if (!other_player.bell_sound_played)
				{
					other_player.bell_sound_played = true;
					PlayBell();
				}
			}
			model_ghosts.Start();

			while (unbuild.Position < total_length)
			{
				// Example: header 257 gives id 1 and 1 extra float; data_length is counted in
				// 4-byte units.
				int header = (int)unbuild.NextFloat();
				int object_id = header & 255;
				int data_length = header >> 8;
				Vector3 pos = unbuild.NextVector3();
				Vector3 rot = unbuild.NextVector3();
				long new_position = unbuild.Position + data_length * 4L;

				if (data_length < 0 || new_position > total_length)
				{
					Debug.LogWarning("CloudPlayerPosition: invalid data");
					return;
				}

				// Unknown ids yield null, and their extra data is skipped by the jump to
				// new_position.
				var prefab = other_player.GetGhostPrefab(object_id);
				if (prefab != null)
				{
					Vector3 scale = prefab.transform.localScale;

					prefab = model_ghosts.NextOverlay(prefab);
					switch (object_id)
					{
						case OID_TELEPORT_BEAM:
							prefab.UpdateFromCloud(Vector3.zero, Quaternion.identity, Vector3.one);
							// The arc is updated only when the entry carries at least the 6
							// floats.
							if (data_length >= 6)
							{
								var t = SceneLoader.Get<VRSketch4.Model>().transform;
								var arc = prefab.teleportArc;
								arc.time_out = Timed.time + 0.4f;
								arc.movement = t.worldToLocalMatrix;
								arc.startPos = t.TransformPoint(pos);
								arc.projectileVelocity = t.TransformVector(unbuild.NextVector3());
								Vector3 ahg = unbuild.NextVector3();
								arc.arcHitTime = ahg.x;
								// Ratio of the local model scale to the sender's scale.
								float br = t.localScale.y * model_size_inverse;
								arc.initial_beam_thickness = br;
								arc.final_beam_thickness = ahg.y * br;
								arc.current_half_gravity = t.TransformVector(ahg.z * Vector3.up);
								if (data_length < 9)
									arc.floor_point = null;   // no explicit floor point
								else
									arc.floor_point = t.TransformPoint(unbuild.NextVector3());
								arc.SetColor(other_player.player_color * 0.35f);
							}
							break;

                        case OID_HAND_LEFT:
                        case OID_HAND_RIGHT:
							((VRSketch4.O_Hand)prefab).UpdateHandFromCloud(pos, Quaternion.Euler(rot), scale * model_size_inverse,
								other_player.player_color, unbuild, data_length);
							break;

                        default:
							// The extra float exists only when the sender set bit 8.
							float brightness = data_length >= 1 ? unbuild.NextFloat() : 0.0f;
							prefab.UpdateFromCloud(pos, Quaternion.Euler(rot), scale * model_size_inverse, other_player.player_color, brighter_color: brightness);
							prefab.SetUserName(other_player.user_name);
							break;
					}
				}

				// Jumps past the entry whatever the case actually read, so each entry starts where
				// its header says.
				unbuild.Position = (int)new_position;
			}
			Debug.Assert(unbuild.Position == total_length);

			if (unserialize_tools)
			{
				while (unbuild.HasMoreData())
				{
					float header2f = unbuild.NextFloat();
					// Closes the first list; the overlays that follow go into a separate selection
					// list.
					if (header2f == -0.5f)    /* special hack to switch to the selection_overlays */
					{
						/* End of model_ghosts, but these overlays are not Remove()d */
						model_ghosts.Done();

						model_ghosts = other_player.model_selection_ghosts;
						if (model_ghosts == null)
							other_player.model_selection_ghosts = model_ghosts = new OverlayList("Player Selection " + id);
						model_ghosts.Start();
						continue;
					}

					// Index of a prefab overlay; an unknown index stops reading the rest of the
					// overlays.
					int entry_index = (int)header2f;
					Debug.Assert(entry_index >= 0);  // <0 is for special hacks
					Overlay prefab_overlay;
					if (!SerializeVRTools.TryGetPrefabOverlay(entry_index, out prefab_overlay))
					{
						Debug.LogError("Overlay not found: " + header2f);
						break;
					}

					Vector3 scale = prefab_overlay.transform.localScale;
					prefab_overlay = model_ghosts.NextOverlay(prefab_overlay);
					prefab_overlay.DeserializeOverlay(unbuild, scale * model_size_inverse);
				}
			}

			/* End of the last model_ghosts (but these overlays are not Remove()d) */
			model_ghosts.Done();
		}

		/// <summary>
		/// Expects host, TCP port, UDP port and room key in that order.
		/// </summary>
		public void MsgSoundServer(string[] sound_server)
		{
			pending_sound_keys = sound_server;
		}

		public void MsgConnected(int new_id, string player_name, Color? opt_color = null)
		{
			// Incremented even when the id is already known.
			num_other_connected_players += 1;
			OtherPlayer other_player;
			if (!other_players.TryGetValue(new_id, out other_player))
			{
				other_player = new OtherPlayer
				{
					timeout = Timed.time + 60.0f,
					user_name = string.Format("#{0}", new_id)
				};
				other_players[new_id] = other_player;
				// Forces the next outgoing packet to resend the selection overlays.
				selection_overlays_tag = new object();
			}
			if (!string.IsNullOrEmpty(player_name))
				other_player.user_name = player_name;
			other_player.AssignColor(this, opt_color);

			// Starts the sound connection on the first connect after the keys arrive; int.Parse
			// throws on malformed ports.
			if (pending_sound_keys != null)
			{
				string sound_host = pending_sound_keys[0];
				int sound_tcp_port = int.Parse(pending_sound_keys[1]);
				int sound_udp_port = int.Parse(pending_sound_keys[2]);
				string room_key = pending_sound_keys[3];
				pending_sound_keys = null;

				var dsn = GetComponentInChildren<DSoundNetwork>(includeInactive: true);
				dsn.gameObject.SetActive(true);
				SceneLoader.OneShotEvent(() => dsn.InitializeAsClient(sound_host, sound_tcp_port, sound_udp_port, room_key));
			}
		}

		public void MsgDisconnected(int old_id, int remaining_count)
		{
			// remaining_count 3 gives 2, and 0 or less gives 0.
			num_other_connected_players = remaining_count <= 0 ? 0 : remaining_count - 1;
			OtherPlayer other_player;
			if (other_players.TryGetValue(old_id, out other_player))
			{
				other_player.DestroyModels(play_bell_again: false);
				other_players.Remove(old_id);
			}
		}

		/// <summary>
		/// Static: bells within 0.42 s of each other across all instances collapse into one.
		/// </summary>
		static Timed.Time dont_play_again_before;

		private void PlayBell()  // when a new player joins
		{
			if (Timed.time < dont_play_again_before)
				return;
			dont_play_again_before = Timed.time + 0.42f;
			bellAudioSource.PlayOneShot(bellAudioSource.clip, volumeScale: 0.5f);
		}

		/// <summary>
		/// Looked up again on every access, including inactive children.
		/// </summary>
		Dissonance.VoiceBroadcastTrigger voice_trigger_component => GetComponentInChildren<Dissonance.VoiceBroadcastTrigger>(true);
		public bool IsSendingVoiceData
		{
			get => voice_trigger_component.enabled;
			set => voice_trigger_component.enabled = value;
		}

		/// <summary>
		/// Ordered by id and includes timed-out entries that are still in the dictionary.
		/// </summary>
		public IEnumerable<OtherPlayer> EnumOtherPlayers() => other_players.OrderBy(kv => kv.Key).Select(kv => kv.Value);
	}
}
