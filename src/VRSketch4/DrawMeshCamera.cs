using BaroqueUI;
using UnityEngine;

namespace VRSketch4 {

	/* This script is attached to the main camera.  It calls the 'DrawMeshSelf' method
	   of every AbstractGeometry, which they need to implement to call their own
	   DrawMeshNow().

	   I don't know why, but this is the only way I could find to make my meshes
	   render at least sometimes with respect to other more traditional stuff like
	   TextMesh.
	*/

	/* Apparently doesn't work during Blit in OnPostRender(); use OnPreCull() instead */
	public class DrawMeshCamera : MonoBehaviour {

		public delegate void DrawMeshesForCamera(Camera camera);
		static DrawMeshesForCamera draw_meshes_for_camera = null;

		public static void AddDrawMeshes(DrawMeshesForCamera draw) {
			// Only a registration made while the list is empty tries to attach the component. If
			// the head has no Camera then, later calls do not retry.
			if (draw_meshes_for_camera == null) {
				/* For now, only the main camera triggers DrawMeshNow() calls.
				 * If there are other camera, it will probably have problems because
				 * the BVH traversal step is made only once but DrawMeshesForCamera
				 * gets called for each camera.
				 */
				Camera maincam = Baroque.GetHeadTransform().GetComponent<Camera>();
				if (maincam != null)
					maincam.gameObject.AddComponent<DrawMeshCamera>();
			}
			if (draw != null)
				draw_meshes_for_camera += draw;
		}

		static float far_clip_plane;
		static int far_clip_plane_valid_frame = -1;

		static void UpdateFarDistance() {
			// OnPreCull runs for every camera each frame, but the bounds are computed once per
			// frame.
			if (far_clip_plane_valid_frame == Time.frameCount)
				return;    // already done this frame

			/* rough upper bound of the whole bounding box; faster than "SlowExtendModelBounds()" */
			Bounds bounds = SceneLoader.Get<Model>().GetWorldBoundsIncludingY0();
			var min = bounds.min;
			var max = bounds.max;
			// Taking the larger square on each axis gives the farthest corner from the origin. For
			// example, min (-3,0,-4) and max (2,5,1) give 9+25+16=50, so sqrt is about 7.07, times
			// 1.5 is about 10.6, and the result is raised to 1000.
			float square_max_dist =
				Mathf.Max(min.x * min.x, max.x * max.x) +
				Mathf.Max(min.y * min.y, max.y * max.y) +
				Mathf.Max(min.z * min.z, max.z * max.z);
			far_clip_plane = Mathf.Sqrt(square_max_dist) * 1.5f;
			if (far_clip_plane < 1000f)   /* absolute minimum */
				far_clip_plane = 1000f;

			far_clip_plane_valid_frame = Time.frameCount;

			foreach (Camera cam in Baroque.GetAllCameras())
				FixClipPlanes(cam);
		}

		static void FixClipPlanes(Camera cam) {
			cam.nearClipPlane = 0.01f;
			cam.farClipPlane = far_clip_plane;
		}

		void OnPreCull() {
			Camera cam = GetComponent<Camera>();

			/* may redraw the EphemeralGeometry */
			if (draw_meshes_for_camera != null)
				draw_meshes_for_camera(cam);

			UpdateFarDistance();
			// Applied again even when UpdateFarDistance returned early this frame.
			FixClipPlanes(cam);
		}
	}
}
