/*
 * Provides a camera tool that takes photos from a camera that is handheld, on the headset, or
 * fixed in the model or in player space. The mode and the status-text override are static, so
 * every instance of the tool and the shared menu commands read and change the same values. Each
 * controller keeps its own saved camera pose in saved_positions, held in model space and in world
 * space. Hovering rebuilds the image-frame overlay each frame, and in the fixed modes it also
 * places a draggable camera icon at the saved pose. Pressing takes the photo. Resolution settings
 * are loaded lazily from registry strings, cached in static fields, and written back when changed
 * from the menu.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Photo : ToolBase
    {
        public O_Pointer cameraIconPrefab;
        public O_Pointer imageFramePrefab;
        static Mode mode;
        static TextOverride text_override;

        /// <summary>
        /// Per-controller camera pose. The model-space and world-space copies are kept in step so
        /// the camera can stay fixed either in the model or in the real world. last_from_world
        /// decides which copy wins when the model transform has changed since the pose was saved.
        /// </summary>
        class SavedPos
        {
            internal bool saved;
            internal bool last_from_world;
            internal Vector3 model_position;
            internal Quaternion model_rotation;
            internal Vector3 world_position;
            internal Quaternion world_rotation;
        }
        static SavedPos[] saved_positions;

        public override bool IsEditTool() { return true; }

        public override void HandleClickToolBoxButton()
        {
            text_override = TextOverride.None;
        }

        public struct ImageResolutionSettings
        {
            public int width, height;
            public int framerate;
            public int compression_level;

            /// <summary>
            /// Builds a 16:9 copy for a new line count and keeps the current framerate and
            /// compression when fps or compr is 0. For example, height 1080 gives 1080*16/9/2 =
            /// 960, so width 1920; height 240 gives 213.33, truncated to 213, so width 426, which
            /// is always even.
            /// </summary>
            public ImageResolutionSettings WithHeight(int height, int fps = 0, int compr = 0)
            {
                return new ImageResolutionSettings
                {
                    width = (int)(height * 16f / 9f / 2) * 2,   // needs to be even
                    height = height,
                    framerate = fps > 0 ? fps : framerate,
                    compression_level = compr > 0 ? compr : compression_level,
                };
            }
        }
        /// <summary>
        /// Cached settings. A width of 0 means they have not been loaded yet, and
        /// GetImageResolutionSettings uses that to decide whether to read the registry.
        /// </summary>
        static ImageResolutionSettings _photo_resolution, _video_resolution;


        /// <summary>
        /// Saves the headset pose converted into model space, so the on-headset camera shares the
        /// same storage as the other modes, and returns the headset transform for the caller's
        /// world-space use.
        /// </summary>
        static Transform SavePositionOnHeadset(Controller controller)
        {
            var headset = Baroque.GetHeadTransform();
            SavePosition(controller, (Vector3d)model.transform.InverseTransformPoint(headset.position),
                                     Quaternion.Inverse(model.transform.rotation) * headset.rotation);
            return headset;
        }

        /// <summary>
        /// Creates the image-frame overlay for the current mode. In the fixed modes it also creates
        /// the camera icon at the saved pose and points the frame's camera from there, not from the
        /// controller.
        /// </summary>
        internal PhotoImageFrame AddImageFrameOverlay(Controller controller, Vector3d position, Quaternion rotation, Material highlight_material = null)
        {
            var ptr = OverlayPointer(position, rotation, imageFramePrefab);
            var image_frame = ptr.GetComponent<PhotoImageFrame>();
            image_frame.SetActiveText(controller, mode, text_override);

            if ((mode & Mode.Fixed) == 0)  /* handheld or on headset */
            {
                // Handheld mode re-saves the pose on every hover. Switching later to a fixed mode
                // therefore leaves the camera where the hand last held it.
                if ((mode & Mode.WorldSpace) == 0)
                {
                    /* handheld: remember the current position of the camera */
                    SavePosition(controller, position, rotation);
                    image_frame.ClearLocalPositionOfCamera();
                }
                else
                {
                    var headset = SavePositionOnHeadset(controller);
                    image_frame.SetGlobalPositionOfCamera(headset.position, headset.rotation);
                }
            }
            else /* fixed mode drag-and-drop space */
            {
                bool update_pos = false;   // never update the saved position when we create the photo frame

                /* get the saved position and create the accompanying drag-and-drop camera icon */
                bool from_world = ((mode & Mode.WorldSpace) != 0);
                // The out parameters overwrite the incoming controller pose. From here on,
                // position and rotation are the saved pose in model space, which is then converted
                // to world space for the frame.
                FetchSavedPosition(controller, out position, out rotation, from_world, null);
                ptr = OverlayPointer(position, rotation, cameraIconPrefab);
                var drag_camera = ptr.GetComponent<PhotoDragCamera>();
                drag_camera.SetInitialControllerAndHighlight(controller, highlight_material);
                ptr.transform.GetChild(0).gameObject.SetActive(!update_pos);
                image_frame.SetGlobalPositionOfCamera(model.transform.TransformPoint((Vector3)position), model.transform.rotation * rotation);
            }
            return image_frame;
        }

        /// <summary>
        /// Video mode is refused before any overlay is created. The hint and the MARK call are all
        /// the user gets, and the method still returns false like the photo path.
        /// </summary>
        protected override bool HandleHover(Controller controller)
        {
            if ((mode & Mode.Video) != 0)
            {
                CustomHint(controller, "unsupported: recording videos on Quest");
                VRSketch4.Standalone.InProgress.MARK(controller, false);
                return false;
            }
            FetchCurrentImageFrameLocation(controller, out var position, out var rotation);
            var image_frame = AddImageFrameOverlay(controller, position, rotation);
            image_frame.HackHideFrame();

            CustomHint(controller,
                (mode & Mode.Video) == 0 ? "take picture" :
                PhotoImageFrame.video_recording == null ? "start video recording" : "stop video recording");

            if (PressDown(controller))
            {
                text_override = TextOverride.None;
                if ((mode & Mode.Video) != 0)
                {
                    if (PhotoImageFrame.video_recording == null)
                        image_frame.StartVideoRecording(controller, mode);
                    else
                        PhotoImageFrame.StopVideoRecording();
                }
                else
                {
                    // True only in the "on headset" mode, where WorldSpace is set without Fixed.
                    // The fixed-in-player-space mode also has WorldSpace but yields false here.
                    bool world_space = (mode & (Mode.Fixed | Mode.WorldSpace)) == Mode.WorldSpace;
                    if (image_frame.TakePhoto(world_space))
                        text_override = TextOverride.PictureFolder;
                    else
                        text_override = TextOverride.PhotoError;
                }
            }
            return false;
        }

        /// <summary>
        /// The frame sits slightly above the controller: its position is shifted 0.09 by
        /// ShiftUpwards, relative to the controller's rotation.
        /// </summary>
        static void FetchCurrentImageFrameLocation(Controller controller, out Vector3d position, out Quaternion rotation)
        {
            rotation = GetRot(controller);
            position = ShiftUpwards(GetPos(controller), rotation, 0.09f);
        }

        /// <summary>
        /// Stores both representations at once, computing the world pose from the model's current
        /// transform, and marks the slot as saved.
        /// </summary>
        internal static void SavePosition(Controller controller, Vector3d position, Quaternion rotation)
        {
            var pos = controller.GetAdditionalData(ref saved_positions);
            var model_position = (Vector3)position;
            pos.model_position = model_position;
            pos.model_rotation = rotation;
            var fr = SceneLoader.Get<Model>().transform;
            pos.world_position = fr.TransformPoint(model_position);
            pos.world_rotation = fr.rotation * rotation;
            pos.saved = true;
        }

        /// <summary>
        /// active_camera, when given, re-syncs non-fixed modes first. On headset, it re-saves the
        /// headset pose; handheld, it clears the slot so the current controller pose is taken
        /// below. An unsaved slot is filled from the controller. from_world, when given, updates
        /// which representation is authoritative.
        /// </summary>
        internal static void FetchSavedPosition(Controller controller, out Vector3d position, out Quaternion rotation,
            bool? from_world = null, Mode? active_camera = null)
        {
            var pos = controller.GetAdditionalData(ref saved_positions);
            if (active_camera != null && (active_camera & Mode.Fixed) == 0)
            {
                if ((active_camera & Mode.WorldSpace) == Mode.WorldSpace)
                    SavePositionOnHeadset(controller);
                else
                    pos.saved = false;
            }

            if (!pos.saved)
            {
                FetchCurrentImageFrameLocation(controller, out var position1, out var rotation1);
                SavePosition(controller, position1, rotation1);
            }
            if (from_world != null)
                pos.last_from_world = from_world.Value;

            var fr = SceneLoader.Get<Model>().transform;
            // World pose wins: the model-space pose is recomputed from the current model
            // transform. After the model has moved, the camera stays at the same real-world place.
            if (pos.last_from_world)
            {
                var world_position = fr.InverseTransformPoint(pos.world_position);
                position = (Vector3d)world_position;
                rotation = Quaternion.Inverse(fr.rotation) * pos.world_rotation;

                pos.model_position = world_position;
                pos.model_rotation = rotation;
            }
            else
            {
                // Model pose wins: the world pose is refreshed instead, so the camera follows the
                // model when it moves.
                var model_position = pos.model_position;
                position = (Vector3d)model_position;
                rotation = pos.model_rotation;

                pos.world_position = fr.TransformPoint(model_position);
                pos.world_rotation = fr.rotation * rotation;
            }
        }

        /// <summary>
        /// Called when a recording finishes, to switch the status text to either the error message
        /// or the video folder.
        /// </summary>
        internal static void VideoRecordingDone(bool got_error)
        {
            text_override = got_error ? TextOverride.RecError : TextOverride.VideoFolder;
        }

        [System.Flags]
        public enum Mode
        {
            Video = 1,
            Fixed = 2,
            WorldSpace = 4,
        }

        /// <summary>
        /// Although marked as flags, these values are assigned whole, one at a time, and never
        /// combined in this code.
        /// </summary>
        [System.Flags]
        public enum TextOverride
        {
            None = 0,
            PictureFolder = 1,
            VideoFolder = 2,
            Recording = 3,
            RecError = 4,
            PhotoError = 5,
        }


        /// <summary>
        /// qual is a copy of the cached struct. The TryParse calls fill that copy, and it is
        /// written back to the cache only at the end.
        /// </summary>
        public static ImageResolutionSettings GetImageResolutionSettings(bool video)
        {
            var qual = video ? _video_resolution : _photo_resolution;
            if (qual.width == 0)
            {
                string s = MessageBox.ReadRegistry(video ? "unity_quality_video" : "unity_quality_photo");
                // Split() with no arguments splits on whitespace. For example, "1280 720 30 2"
                // gives width, height, framerate and compression level in that order. A photo
                // string holds only width and height, so its framerate and compression fall back
                // to the defaults below.
                var split = s.Split();

                if (split.Length > 0)
                    int.TryParse(split[0], out qual.width);

                if (split.Length > 1)
                    int.TryParse(split[1], out qual.height);

                if (split.Length > 2)
                    int.TryParse(split[2], out qual.framerate);

                if (split.Length > 3)
                    int.TryParse(split[3], out qual.compression_level);

                // A missing or non-positive size falls back to 1920x1080 for photos or 1280x720
                // for videos. Framerate defaults to 24 and compression to 1.
                if (qual.width <= 0 || qual.height <= 0)
                {
                    qual.width = video ? 1280 : 1920;
                    qual.height = video ? 720 : 1080;
                }
                if (!(qual.framerate > 0))
                    qual.framerate = 24;
                if (!(qual.compression_level > 0))
                    qual.compression_level = 1;

                if (video)
                    _video_resolution = qual;
                else
                    _photo_resolution = qual;
            }
            return qual;
        }

        /// <summary>
        /// Updates the cache first and then persists it. Photos store only width and height,
        /// matching the fields that GetImageResolutionSettings reads back for them.
        /// </summary>
        public static void StoreImageResolutionSettings(bool video, ImageResolutionSettings qual)
        {
            if (video)
            {
                _video_resolution = qual;
                string s = $"{qual.width} {qual.height} {qual.framerate} {qual.compression_level}";
                MessageBox.WriteRegistry("unity_quality_video", s);
            }
            else
            {
                _photo_resolution = qual;
                string s = $"{qual.width} {qual.height}";
                MessageBox.WriteRegistry("unity_quality_photo", s);
            }
        }

        /// <summary>
        /// Builds one menu with a photo section followed by a video section. qual is declared
        /// inside the loop, so each lambda captures the settings of its own kind, and WithHeight
        /// keeps that kind's framerate and compression.
        /// </summary>
        static void ConfigureResolutionSettings(Controller controller)
        {
            var lst = new List<PopupMenuItem>();

            for (int i = 0; i < 2; i++)
            {
                bool video = (i == 1);
                var qual = GetImageResolutionSettings(video);
                string label = video ? "videos: " : "photos: ";
                int[] nlines = (video ? new[] { 2160, 1440, 1080, 720, 480, 360, 240 }
                                      : new[] { 2880, 2160, 1440, 1080, 720, 480, 360 });

                lst.Add(new PopupMenuItem(video ? "video" : "photo", PopupMenuItem.ECheckbox.Centered, null));
                lst.Add(new PopupMenuItem(nlines.Select(nline => CheckmarkIf(nline == qual.height, $"{nline}p"))
                                                .ToArray(), idx => StoreImageResolutionSettings(video, qual.WithHeight(nlines[idx])),
                                          label + "height (line count)"));
                // Photos have no framerate or compression choices, so their section ends with a
                // separator.
                if (!video)
                {
                    /* photos */
                    lst.Add(PopupMenuItem.separator);
                    continue;
                }

                int[] framerates = new[] { 1, 4, 10, 24, 30, 40 };
                lst.Add(new PopupMenuItem(framerates.Select(nrate => CheckmarkIf(qual.framerate == nrate, nrate + " FPS"))
                                                    .ToArray(), idx => { var v = framerates[idx]; StoreImageResolutionSettings(video, qual.WithHeight(qual.height, v)); },
                                          label + "frames per second"));

                // Menu index 0 maps to level 1 ("best speed") and index 1 to level 2, through idx
                // + 1.
                lst.Add(new PopupMenuItem(new[] { CheckmarkIf(qual.compression_level == 1, "best speed"),
                                                  CheckmarkIf(qual.compression_level == 2, "best compression") },
                                            idx => { var v = idx + 1; StoreImageResolutionSettings(video, qual.WithHeight(qual.height, 0, v)); },
                                          label + "size of the created file.\nShould not affect quality; 'best speed' makes\nlarger files but is needed if you pick a\nhigh resolution and/or high FPS."));
            }
            VRSketch4.Dialog.PopupMenu.ShowPopup(controller, lst, 0);
        }

        internal static string CheckmarkIf(bool sel, string text)
        {
            if (sel)
                text = "✓" + text;
            return text;
        }
        /// <summary>
        /// Selecting an item replaces only the bits in mask. For example, "on headset" on mode
        /// Video|Fixed gives (mode &amp; ~(Fixed|WorldSpace)) | WorldSpace = Video|WorldSpace. The
        /// bullet shows when the masked bits already equal expected_mode.
        /// </summary>
        internal static PopupMenuItem ModeMenuItem(string description, Mode mask, Mode expected_mode, string hint, bool enabled)
        {
            UnityEngine.Events.UnityAction a = null;
            if (enabled)
                a = () =>
                {
                    mode = (mode & ~mask) | expected_mode;
                    text_override = TextOverride.None;
                };
            return new PopupMenuItem(description, PopupMenuItem.BulletIf((mode & mask) == expected_mode), a, hint);
        }

        public static List<PopupMenuItem> CommonMenuCommands(Controller ctrl)
        {
            PhotoImageFrame.HideImageFramesTemporarily();

            var lst = new List<PopupMenuItem>();
            // While a video recording is active, photo/video switching and quality settings are
            // disabled. The four placement items stay enabled.
            bool enabled = PhotoImageFrame.video_recording == null;
            lst.Add(ModeMenuItem("handheld", Mode.Fixed | Mode.WorldSpace, 0,
                "Camera is held in your hand", true));
            lst.Add(ModeMenuItem("on headset", Mode.Fixed | Mode.WorldSpace, Mode.WorldSpace,
                "Camera is fixed on your headset", true));
            lst.Add(ModeMenuItem("fixed in model", Mode.Fixed | Mode.WorldSpace, Mode.Fixed,
                "Camera is fixed in the model\n(if you teleport away, it will remain behind)", true));
            lst.Add(ModeMenuItem("fixed in player space", Mode.Fixed | Mode.WorldSpace, Mode.Fixed | Mode.WorldSpace,
                "Camera is at a fixed real world position", true));
            lst.Add(PopupMenuItem.separator);
            lst.Add(ModeMenuItem("photo", Mode.Video, 0, null, enabled));
            lst.Add(ModeMenuItem("video", Mode.Video, Mode.Video, null, enabled));
            lst.Add(new PopupMenuItem("quality settings    ▶", enabled ? () => { ConfigureResolutionSettings(ctrl); } : (UnityEngine.Events.UnityAction)null));
            return lst;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var lst = CommonMenuCommands(ctrl);
            lst.Add(PopupMenuItem.separator);

            // The pose is captured when the menu is built, not when the item is clicked. The item
            // does something only in the fixed modes.
            var position = GetPos(ctrl);
            var rotation = GetRot(ctrl);
            lst.Add(new PopupMenuItem("bring camera here", PopupMenuItem.ActionIf((mode & Mode.Fixed) != 0,
                () => SavePosition(ctrl, position, rotation))));
            return lst;
        }
    }
}
