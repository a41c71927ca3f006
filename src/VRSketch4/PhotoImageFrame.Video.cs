/*
 * The recording camera, the coroutine and the event are static, so there is one recording at a
 * time. The coroutine runs until the camera is gone or a send fails, and stopping destroys the
 * texture and the camera.
 */
using UnityEngine;
using System;
using System.Collections;
using BaroqueUI;


namespace VRSketch4
{
	// The video half of PhotoImageFrame: while recording, a camera placed like the frame's own camera
	// renders into its texture, and each frame is sent as a JPEG to SketchUp, which writes the video.
	public partial class PhotoImageFrame
	{
		[Serializable] public class KSaveVideoFrame { public string cmd = "save_video_frame";
			public int rawlength; public int framerate; }

		static Coroutine video_coro;

		public void StartVideoRecording(Controller controller, T_Photo.Mode mode)
		{
			// Tears down any recording in progress first, since the static slots hold only one.
			StopVideoRecording();
			var qual = T_Photo.GetImageResolutionSettings(true);
			var go = new GameObject("video camera");
			go.transform.SetParent(localCamera.transform, false);
			var camera = go.AddComponent<Camera>();
			MakeRenderTexture(camera, qual);
			video_recording = camera;
			video_stat_event.Rearm();
			video_coro = SceneLoader.StartCustomCoroutine(_RecordFrames(qual.framerate));
			SetActiveText(controller, mode, T_Photo.TextOverride.Recording);
		}

		public static void StopVideoRecording()
		{
			if (video_recording == null)
				return;
			if (video_coro != null)
				SceneLoader.StopCustomCoroutine(video_coro);
			video_coro = null;
			Destroy(video_recording.targetTexture);
			Destroy(video_recording.gameObject);
			video_recording = null;
			video_stat_event.Fire("T_PhotoVideo");
		}

		static IEnumerator _RecordFrames(int framerate)
		{
			while (video_recording != null)
			{
				var tex_jpg = CopyTextureFromGPU.CopyTexture(video_recording.targetTexture, TextureFormat.RGB24, true);
				var encoding = tex_jpg.EncodeToJPG(95);
				Destroy(tex_jpg);

				var req = new KSaveVideoFrame { rawlength = encoding.Length, framerate = framerate };
				if (!SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(req, encoding))
				{
					// Cleared first so that StopVideoRecording does not stop the coroutine that is
					// calling it.
					video_coro = null;
					StopVideoRecording();
					yield break;
				}
				// Waits one frame period, e.g. 1/30 s at 30; a framerate of 0 or less is clamped
				// to 1, which avoids dividing by zero.
				yield return new WaitForSeconds(1f / Mathf.Max(framerate, 1));
			}
		}
	}
}
