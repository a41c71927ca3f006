/*
 * Drives an in-world frame that previews and captures images. Setup picks whether the frame shows
 * the local camera's own render texture or the shared video-recording camera's target texture, and
 * rebuilds materials only when the source or the resolution changes. SetActiveText is the entry
 * point: it runs Setup, enables or disables the self-viewer and toggles the label objects.
 * TakePhoto reads the render texture back, sends it as a JPEG through the network connection and,
 * on success, flashes the border and image with a coroutine that fades them over 0.4 time units. A
 * nested camera component shows a copy of the user's headset only while the local camera renders.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using Object = UnityEngine.Object;


namespace VRSketch4
{
	public partial class PhotoImageFrame : MonoBehaviour
	{
		// Public fields set manually:
		public Camera localCamera;
		public GameObject visualFrame;
		public Renderer[] visualFrameRenderers;
		public Shader unlitTextureShader;
		public GameObject textPhoto;
		public GameObject textVideo;
		public GameObject textRemote;
		public GameObject textPhotoLocation;
		public GameObject textVideoLocation;
		public GameObject textRecording;
		public GameObject textVideoError;
		public GameObject textPhotoError;
		public GameObject textHeadset;
		public Text textResolution;
		public Renderer[] borderRenderers;
		public Material blackBorderMaterial;
		public Material redBorderMaterial;
		public O_HeadSetAndController selfHeadsetPrefab;
		internal Controller controller;

		/// <summary>
		/// Request sent together with the JPEG bytes; rawlength carries the byte count of the
		/// encoded image passed alongside it.
		/// </summary>
		[Serializable] public class KSavePhoto { public string cmd = "save_photo";
			public int rawlength; }

		/// <summary>
		/// Added to the local camera so the user's own headset model appears in that camera's
		/// picture: the model is activated in OnPreCull and deactivated again in OnPostRender, so
		/// it is inactive outside this camera's render.
		/// </summary>
		class SelfViewer : MonoBehaviour
		{
			O_HeadSetAndController selfHeadset;
			Color latest_color;
			internal T_Photo.Mode mode;

			internal void Setup(O_HeadSetAndController selfHeadsetPrefab)
			{
				selfHeadset = Instantiate(selfHeadsetPrefab, transform);
				selfHeadset.gameObject.SetActive(false);
				selfHeadset.hide_vline = true;
				latest_color = Color.clear;
			}

			void OnPreCull()
			{
				selfHeadset.gameObject.SetActive(true);
				Transform t = Baroque.GetHeadTransform();
				Vector3 pos = t.position;

				// In video mode the headset is offset by the teleport position delay, unless both
				// the Fixed and WorldSpace bits are set.
				T_Photo.Mode skippable = T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace;
				if ((mode & T_Photo.Mode.Video) != 0 && (mode & skippable) != skippable)
					pos += T_Teleport.GetPositionDelay();

				selfHeadset.transform.SetPositionAndRotation(pos, t.rotation);
				selfHeadset.UpdateBodyPosition(t.rotation, 1.0f);
				var customize_controller = SceneLoader.Get<CustomizeController>();
				var c = customize_controller.GetControllersColor();
				// Recolouring is recursive, so it runs only when the controller colour differs
				// from the last one applied; latest_color starts clear, so the first non-clear
				// colour triggers it.
				if (c != latest_color)
				{
					selfHeadset.RecursivelyColorize(c);
					latest_color = c;
				}
				selfHeadset.SetUserName(customize_controller.MyUserName ?? "");

				// Remembers the last self-viewer that rendered so that SkipNextFrame can disable
				// its camera.
				_skippable = this;
			}

			void OnPostRender()
			{
				selfHeadset.gameObject.SetActive(false);
			}
		}

		static StatEvent video_stat_event;


		enum TextureSource { None, Local, GlobalVideo }

		internal static Camera video_recording { get; private set; }

		RenderTexture render_tex;
		Material capture_mat, flashing_border_mat;
		static Coroutine border_coro;
		SelfViewer self_viewer;

		TextureSource texture_source;
		T_Photo.ImageResolutionSettings resolution_settings;

		/// <summary>
		/// A resolution change forces a rebuild by resetting texture_source; otherwise an unchanged
		/// source returns early and keeps the existing texture and materials.
		/// </summary>
		void Setup(TextureSource requested_source, bool video)
		{
			var newquality = T_Photo.GetImageResolutionSettings(video);
			if (newquality.width != resolution_settings.width || newquality.height != resolution_settings.height)
				texture_source = TextureSource.None;
			resolution_settings = newquality;

			if (texture_source == requested_source)
				return;


			// Destroys the old render texture and both materials before new ones are made, which
			// is why the frame renderers are reassigned below.
			Teardown();

			capture_mat = new Material(unlitTextureShader);
			capture_mat.renderQueue = 2996;  // 2996 is right before TransparentQueue

			switch (requested_source)
			{
				case TextureSource.Local:
					render_tex = MakeRenderTexture(localCamera, newquality);
					localCamera.enabled = true;
					capture_mat.mainTexture = render_tex;
					break;
				case TextureSource.GlobalVideo:
					// The recording camera's texture is not created here, so render_tex stays null
					// after Teardown and the local camera is switched off.
					capture_mat.mainTexture = video_recording.targetTexture;
					localCamera.enabled = false;
					break;
			}

			texture_source = requested_source;

			foreach (var renderer in visualFrameRenderers)
				renderer.sharedMaterial = capture_mat;

			Material material = texture_source == TextureSource.GlobalVideo ? redBorderMaterial : blackBorderMaterial;
			// FlashingBorderMat recreates the border material after Teardown, and its properties
			// are copied from the red material while recording and from the black one otherwise.
			FlashingBorderMat().CopyPropertiesFromMaterial(material);

			// The viewer is added only once per camera, and later Setup calls reuse it.
			if (localCamera.GetComponent<SelfViewer>() == null)
			{
				self_viewer = localCamera.gameObject.AddComponent<SelfViewer>();
				self_viewer.Setup(selfHeadsetPrefab);
			}

			// For example, this shows "1920x1080" for a photo or "1080p 30fps" for a video.
			textResolution.text = !video ?
				string.Format("{0}x{1}", newquality.width, newquality.height)
				: string.Format("{0}p {1}fps", newquality.height, newquality.framerate);
		}

		void SetupSelfViewer(T_Photo.Mode mode, bool active)
		{
			if (self_viewer != null)
			{
				self_viewer.mode = mode;
				self_viewer.enabled = active;
			}
		}

		static RenderTexture MakeRenderTexture(Camera camera, T_Photo.ImageResolutionSettings qual)
		{
			var depthBuffer = 24;  // NOTE: Unity 2018 no longer allows 16bit depth
			var render_tex = new RenderTexture(new RenderTextureDescriptor(qual.width, qual.height, 0, depthBuffer)
			{
				sRGB = true,
			});
			camera.targetTexture = render_tex;
			camera.fieldOfView = 67;  // the headset field of view is 45x45.  can adjust if needed
			return render_tex;
		}

		void Teardown()
		{
			if (render_tex)
				Destroy(render_tex);
			render_tex = null;
			if (capture_mat)
				Destroy(capture_mat);
			capture_mat = null;
			if (flashing_border_mat)
				Destroy(flashing_border_mat);
			flashing_border_mat = null;
		}

		void OnDestroy()
		{
			Teardown();
		}

		public void ClearLocalPositionOfCamera()
		{
			var tr = localCamera.transform;
			tr.localPosition = Vector3.zero;
			tr.localRotation = Quaternion.identity;
		}

		public void SetGlobalPositionOfCamera(Vector3 pos, Quaternion rot)
		{
			localCamera.transform.SetPositionAndRotation(pos, rot);
		}

		/// <summary>
		/// Video with an existing recording camera always shows the Recording label unless the
		/// override is RecError. The self-viewer is disabled only when the head bits are WorldSpace
		/// without Fixed.
		/// </summary>
		public void SetActiveText(Controller controller, T_Photo.Mode mode, T_Photo.TextOverride text_override)
		{
			bool video = ((mode & T_Photo.Mode.Video) != 0);
			if (video && video_recording != null)
			{
				Setup(TextureSource.GlobalVideo, video);
				if (text_override != T_Photo.TextOverride.RecError)
					text_override = T_Photo.TextOverride.Recording;
			}
			else
			{
				Setup(TextureSource.Local, video);
			}

			var head_mode = (mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace));
			SetupSelfViewer(mode, head_mode != T_Photo.Mode.WorldSpace);

			visualFrame.SetActive(true);
			// Labels tied to no override can show together, for example Video and Remote when both
			// the Video and Fixed bits are set; each of the remaining labels matches one override
			// value.
			textPhoto.SetActive(text_override == T_Photo.TextOverride.None && (mode & T_Photo.Mode.Video) == 0);
			textVideo.SetActive(text_override == T_Photo.TextOverride.None && (mode & T_Photo.Mode.Video) != 0);
			textRemote.SetActive(text_override == T_Photo.TextOverride.None && (mode & T_Photo.Mode.Fixed) != 0);
			textHeadset.SetActive(text_override == T_Photo.TextOverride.None && head_mode == T_Photo.Mode.WorldSpace);
			textResolution.gameObject.SetActive(text_override == T_Photo.TextOverride.None);
			textPhotoLocation.SetActive(text_override == T_Photo.TextOverride.PictureFolder);
			textVideoLocation.SetActive(text_override == T_Photo.TextOverride.VideoFolder);
			textRecording.SetActive(text_override == T_Photo.TextOverride.Recording);
			textVideoError.SetActive(text_override == T_Photo.TextOverride.RecError);
			textPhotoError.SetActive(text_override == T_Photo.TextOverride.PhotoError);
		}

		internal static bool hack_dont_show_up_next_frame = false;
		static int hack_dont_show_up_framecount;

		/// <summary>
		/// Consumes the static flag by storing the current frame number, so every frame that calls
		/// this during that same frame hides its visual, while later frames do not.
		/// </summary>
		public void HackHideFrame()
		{
			if (hack_dont_show_up_next_frame)
			{
				hack_dont_show_up_framecount = Time.frameCount;
				hack_dont_show_up_next_frame = false;
			}
			if (hack_dont_show_up_framecount == Time.frameCount)
				visualFrame.SetActive(false);
		}

		Material FlashingBorderMat()
		{
			if (flashing_border_mat == null)
			{
				// Cloned from the first border renderer's material and shared by all border
				// renderers, so one colour change affects the whole border; borderRenderers must
				// not be empty.
				flashing_border_mat = new Material(borderRenderers[0].sharedMaterial);
				foreach (var renderer in borderRenderers)
					renderer.sharedMaterial = flashing_border_mat;
			}
			return flashing_border_mat;
		}

		void FlashBorder(bool onheadset)
		{
			FlashingBorderMat().color = Color.white;
			capture_mat.color = Color.white;
			// The coroutine handle is static, so a new flash from any frame stops the previous
			// one.
			if (border_coro != null)
				SceneLoader.StopCustomCoroutine(border_coro);
			border_coro = SceneLoader.StartCustomCoroutine(_BecomeDarker(onheadset));
		}

		IEnumerator _BecomeDarker(bool onheadset)
		{
			if (onheadset)
				Baroque.FadeToColor(new Color(1, 1, 1, 0.5f), 0.02f);
			yield return null;

			Timed.Time start_time = Timed.time;
			bool restore_fadetocolor = true;
			while (true)
			{
				// t runs from 0 to 1 over 0.4 time units, and at t 0.1 (0.04 units in) the view
				// tint starts fading back. The border goes from white to black and the image alpha
				// follows (1-t)^1.7; for example, t 0.5 gives about 0.31.
				float t = (Timed.time - start_time) / 0.4f;

				if (restore_fadetocolor && t >= 0.1f)
				{
					Baroque.FadeToColor(Color.clear, 0.2f);
					restore_fadetocolor = false;
				}

				if (t > 1)
					t = 1;
				// These checks matter because Teardown can destroy the materials while the
				// coroutine is still running.
				if (flashing_border_mat)
					flashing_border_mat.color = Color.Lerp(Color.white, Color.black, t);
				if (capture_mat)
					capture_mat.color = new Color(1, 1, 1, Mathf.Pow(1 - t, 1.7f));
				if (t == 1)
					break;
				yield return null;
			}
		}

		public bool TakePhoto(bool onheadset = false)
		{
			try
			{
				// Any exception from readback, encoding or sending is logged and returns false
				// without a flash or stat ping.
				var tex_jpg = CopyTextureFromGPU.CopyTexture(render_tex, TextureFormat.RGB24, true);
				var encoding = tex_jpg.EncodeToJPG(95);
				Destroy(tex_jpg);

				NetworkConn net_conn = SceneLoader.Get<NetworkConn>();
				var req = new KSavePhoto { rawlength = encoding.Length };
				// A failed direct send also returns false, skipping the flash.
				if (!net_conn.ExecuteDirectOperation(req, encoding))
					return false;
			}
			catch (Exception e)
			{
				Debug.LogWarning(e);
				return false;
			}

			FlashBorder(onheadset);
			StatEvent.Ping("T_PhotoPicture");
			return true;
		}

		public static void HideImageFramesTemporarily()
		{
			foreach (var image_frame in Object.FindObjectsOfType<PhotoImageFrame>())
			{
				// Frames are only hidden here; SetActiveText reactivates visualFrame on its next
				// call.
				if (image_frame.visualFrame.activeInHierarchy)
					image_frame.visualFrame.SetActive(false);
			}
		}

		public static IEnumerable<PopupMenuItem> StopVideoMenuCommands()
		{
			return new PopupMenuItem[] {
				new PopupMenuItem("stop video recording", "■", new UnityEngine.Events.UnityAction(StopVideoRecording)),
			};
		}

		static SelfViewer _skippable;
		public static void SkipNextFrame()
		{
			// Skips only while no recording camera exists: it disables the camera of the last
			// self-viewer that rendered and re-enables it from a one-shot event if that camera
			// still exists.
			if (_skippable && video_recording == null)
			{
				Camera cam = _skippable.GetComponent<Camera>();
				cam.enabled = false;

				SceneLoader.OneShotEvent(delegate ()
				{
					if (cam && cam.gameObject)
						cam.enabled = true;
				});
			}
		}
	}
}
