/*
 * Links the VR scene to a desktop modeling host, either through a TCP listener on port 17352 or
 * through a connection handed over by the cloud networking code, and relays traffic both ways.
 * Each FixedUpdate drains every queued QCommand from the local connection and dispatches it by its
 * command string to the model, its background geometry thread, dialogs and UI components. A load
 * runs "clearmodel", then entity and texture commands, then a flush; the background thread's
 * progress callback then reaches ModelIsNowLoaded. Actions requested while model_is_updating is
 * set are parked in done_updating and run from there. Outbound edits, periodic head and controller
 * poses and queued message boxes all go through the same connection fields.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;
using VRSketch4;
using VRSketch4.Standalone;
using VRSketchCloud;
using VRSketchTutorial;

namespace VRSketch4
{
    public class NetworkConn : MonoBehaviour
    {
        /// <summary>
        /// The numeric ID, not the string, is what gets sent to the host in KMyWindow right after a
        /// socket connection is accepted.
        /// </summary>
        public const string VRSKETCH_VERSION = "15.1.0";
        public const int RB_VERSION_ID = 150100;
        public const bool LISTEN_LOCAL = true;
        public const bool LISTEN_CLOUD = true;

        /// <summary>
        /// Rebased once in Start. A "setconfig" command named "cloud_server" can overwrite it, and
        /// LoadRemoteModel uses it when no base URL is passed.
        /// </summary>
        public string cloud_base_url = "https://cloud-server.example";

        Model model;
        /// <summary>
        /// Static counter printed as a prefix by Log. The unexpected-command warning prints _COUNT
        /// - 1 so it matches the index of the last logged line.
        /// </summary>
        private static int _COUNT = 0;
        /// <summary>
        /// Starts true, so no position updates are sent and deferred actions wait until the first
        /// load finishes. CmdClearModel and CmdStartUpdate set it, ModelIsNowLoaded clears it, and
        /// it also holds back queued message boxes.
        /// </summary>
        bool model_is_updating = true;
        /// <summary>
        /// One slot per DU_ constant below. A later request for the same slot replaces the earlier
        /// one, so only the most recent action of each kind runs once updating ends.
        /// </summary>
        private Action[] done_updating = new Action[_DU_TOTAL];
        private const int DU_FEEDBACK = 0;
        private const int DU_SELECTION = 1;
        private const int DU_REUPDATE = 2;
        private const int DU_CHANGELAYERS = 3;
        private const int _DU_TOTAL = 4;
        /// <summary>
        /// A value of -1 means no removal is pending, 0 means remove every blinking object, and any
        /// other value is the highest command id seen so far; see CmdCancelWait.
        /// </summary>
        private int feedback_id = -1;

        public O_HeadSetAndController ghostHeadset;
        public O_HeadSetAndController ghostController;
        public O_Geometry o_geometry;
        public LessonManager1 lessonManager;

        public CloudNetworking cloudNetworkingPrefab;
        public MultiPlayer multiPlayerPrefab;

        /// <summary>
        /// Rearmed on every "clearmodel" and fired when ModelIsNowLoaded finishes a fresh load.
        /// </summary>
        StatEvent initial_model_stat_event;
        TcpListener listener;
        LocalThreadConnection local_conn;    // to the exe
        CloudNetworking cloud_conn;          // warehouse model editor

        VideoReaderWriter video = null;
        string last_video_filename = null;
        Timed.Time last_video_time;

        /// <summary>
        /// Set when a model is cleared. A seconds value of 0 means no timing is pending, and it is
        /// reset after logging so the load time is printed once per load.
        /// </summary>
        Timed.Time model_load_start_time;

        ActivityDetector activity_detector;

        /// <summary>
        /// Both are filled by CmdClearModel from the "clearmodel" command. ruby_version is what
        /// CheckRubyVersion compares against.
        /// </summary>
        public long sketchup_version { get; private set; }
        public long ruby_version { get; private set; }

        // Use this for initialization
        void Start()
        {

            model = SceneLoader.Get<Model>();
            cloud_base_url = CloudServerSetting.Rebase(cloud_base_url);

            // The listener is opened in a deferred one-shot event; until then listener stays null
            // and FixedUpdate does not try to accept connections.
            SceneLoader.OneShotEvent(() =>
            {
                listener = SceneLoader.Get<ExtraUnityAndroid>().StartListeningOnPort(17352);
            });
            // Makes the tool selection UI call SerializePosition on its serialize update, which is
            // the only path that sends pose updates.
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                ToolSelectionUI.UpdateEventNum.SERIALIZE, SerializePosition);


            StartCoroutine(InitialDialogBox());

            SkyboxPicker.LoadFromRegistry();
            CustomWarehouse.LoadFromRegistry();
        }

        IEnumerator InitialDialogBox()
        {
            // Waits one frame before checking anything, so that other components' Start methods
            // have run.
            yield return null;

            // If the previous run ended with a memory error, this shows the warning and blocks the
            // rest of the coroutine until the dialog is closed, plus a short pause.
            if (global::SentrySdk.CheckLastTimeWasMemoryError())
            {
                VRSketch4.Dialog.MessageBoxDialog.OpenMessageBoxDialog(
                    null,
                    "Memory Error",
                    VRSketch4.Dialog.MessageBoxDialog.RED,
                    "VR Sketch was closed because of an \"out of memory\" situation.  The model you sent was likely too large for the hardware to handle.  If it contained many large textures, try to remove them from the Sketchup model first.  If its geometry is too complex, then even if it would load it would likely be too slow to render. Try to simplify the model by removing parts like highly detailed components.");

                yield return null;
                while (VRSketch4.Dialog.PopupDialogsContainer.GetDialog<VRSketch4.Dialog.MessageBoxDialog>() != null)
                    yield return null;

                yield return new WaitForSeconds(0.25f);
            }

            // Polls every half second until geometry exists or a cloud load has begun. The cloud
            // model dialog is offered only while no local connection exists.
            while (model.geometry == null && !CloudModelDlg.loading_model_started)
            {
                if (local_conn == null)     // not while a connection is taken: its model is coming
                    CloudModelDlg.AutoShowCloudModel();
                yield return new WaitForSeconds(0.5f);
            }
        }

        void Log(String msg)
        {
            print("[" + _COUNT + "] " + msg);
            _COUNT++;
        }

        /// <summary>
        /// Cleans up in order: listener, connections and video, temporary warehouse storage, custom
        /// warehouse file. Only then does it kill the process, because nothing after the Kill call
        /// would run.
        /// </summary>
        void OnApplicationQuit()
        {
            if (listener != null)
                listener.Stop();
            ShutdownConn();
            VRSketch4.Dialog.WarehouseData.ClearTemporaryStorage();
            CustomWarehouse.RemoveOldFile();

            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Stops any current video first, so at most one reader or writer is active. An empty name
        /// asks new_video for a file, and cancelling that leaves video null with nothing opened.
        /// </summary>
        void OpenVideo(string filename, VideoReaderWriter new_video)
        {
            StopVideo();

            if (String.IsNullOrEmpty(filename))
            {
                filename = new_video.GetOpenFileName();
                if (String.IsNullOrEmpty(filename)) return;
            }

            new_video.Open(filename);
            video = new_video;
            last_video_filename = filename;
            last_video_time = Timed.time;
        }

        public void StopVideo()
        {
            if (video != null)
            {
                video.Close();
                video = null;
                last_video_time = Timed.time;
            }
        }

        public void UnpauseVideoRecording()
        {
            if (video is VideoWriter)
                ((VideoWriter)video).Paused = false;
        }

        public void ReplayVideo()
        {
            // Reuses the last filename; if no video was ever opened it is null, so OpenVideo asks
            // for a file.
            OpenVideo(last_video_filename, new VideoReader());
        }

        public enum RecordOrPlay { None, Record, RecordPausedBlink1, RecordPausedBlink2, Play, DonePlaying }
        /// <summary>
        /// Paused recording alternates between the two blink states every 0.4 seconds; for example,
        /// 1.3 s gives 1.3 % 0.8 = 0.5, which is not below 0.4, so Blink2.
        /// </summary>
        public RecordOrPlay IsRecordingOrPlayingVideo()
        {
            if (video is VideoWriter)
            {
                if (((VideoWriter)video).Paused)
                    return (Timed.time.seconds % 0.8 < 0.4
                                ? RecordOrPlay.RecordPausedBlink1
                                : RecordOrPlay.RecordPausedBlink2);
                else
                    return RecordOrPlay.Record;
            }
            else if (video is VideoReader)
                return (((VideoReader)video).ReplayFinished() ? RecordOrPlay.DonePlaying : RecordOrPlay.Play);
            else
                return RecordOrPlay.None;
        }

        /// <summary>
        /// Called before every new connection is installed, so at most one local and one cloud
        /// connection exist. The settings page refresh is deferred through a one-shot event.
        /// </summary>
        public void ShutdownConn()
        {
            StopVideo();

            if (local_conn != null)
            {
                local_conn.Shutdown();
                local_conn = null;
                DownloadStats.show_main = false;
            }
            if (cloud_conn != null)
            {
                cloud_conn.Shutdown();
                cloud_conn = null;
            }
            SceneLoader.OneShotEvent(VRSketch4.Dialog.SettingsDialog.RefreshCurrentPage);
        }

        /// <summary>
        /// Installs a connection arriving from the cloud or multiplayer side. Both fields end up
        /// set, so IsConnectedForEdits reports false for it while outbound operations still go
        /// through local_conn.
        /// </summary>
        public void AcceptedCloudConnection(IBinaryConnection local_binary_conn,
                                            CloudNetworking cloud_conn,
                                            bool early_message_mode)
        {
            ShutdownConn();
            local_conn = new LocalThreadConnection(local_binary_conn,
                                                   early_message_mode);
            this.cloud_conn = cloud_conn;
            DownloadStats.show_main = true;
        }

        /// <summary>
        /// Runs only after Pending() reported a waiting client. The old connection is shut down
        /// after AcceptSocket returns, so a failed accept leaves the existing connection in place.
        /// </summary>
        void AcceptNewConnection()
        {
            try
            {
                var socket = listener.AcceptSocket();
                Log("Accepted connection from " + socket.RemoteEndPoint);
                ShutdownConn();
                local_conn = new LocalThreadConnection(socket);
                // The first message on a new socket announces the window handle and the numeric
                // version ID to the host.
                local_conn.SendObj(new KMyWindow
                {
                    hwnd = MessageBox.GetMyWindow(),
                    vrsketch_version = RB_VERSION_ID,
                });
                DownloadStats.show_main = false;
                VRSketch4.Dialog.PopupDialogsContainer.CloseDialog<CloudModelDlg>();
            }
            catch (SocketException e)
            {
                Debug.LogWarning("Newly accepted connection error: " + e);
            }
        }

        /// <summary>
        /// Accepts at most one new connection per tick, then drains all queued commands. local_conn
        /// is re-read on each pass because a "disconnected" command nulls it and ends the loop.
        /// </summary>
        void FixedUpdate()
        {
            if (listener != null && listener.Pending())
                AcceptNewConnection();

            while (local_conn != null)
            {
                QCommand com = local_conn.GetCommand();
                if (com == null)
                    break;
                ProcessIncomingLocalCommand(local_conn, com);
            }
            if (video != null)
                video.DoFixedUpdate();
        }

        /// <summary>
        /// Deferred in the REUPDATE slot. An empty update followed by a flush makes the background
        /// thread rebuild and eventually call back into ModelIsNowLoaded.
        /// </summary>
        public void HideRestOfModelSettingChanged()
        {
            DoWhenNotUpdating(DU_REUPDATE, () =>
            {
                if (local_conn != null && model.geometry != null)
                {
                    model.StartUpdate(new int[] { }, null, null);
                    model.geometry.bkgnd_thread.RFlush(false);
                }
            });
        }

        /// <summary>
        /// Does nothing unless layers were switched to cloud mode by a "layers" command. It pushes
        /// the current layer list to the background thread before flushing.
        /// </summary>
        public void ChangeVisibleLayers()
        {
            DoWhenNotUpdating(DU_CHANGELAYERS, () =>
            {
                if (model.cloud_layers)
                {
                    model.geometry.bkgnd_thread.RSetLayersForCloud(model.all_layers);

                    model.StartUpdate(new int[] { }, null, null);
                    model.geometry.bkgnd_thread.RFlush(true);
                }
            });
        }

        void LogCommand(QCommand command, bool from_cloud)
        {
        }

        // called when all CDefs are loaded and all textures are loaded (not necessarily in this order...)
        void ModelIsNowLoaded(bool orient_anim_only = false)
        {
            model_is_updating = false;
            foreach (var sketch in model.geometry.large_sketches)
                sketch.CallRegularUpdate();

            if (SceneLoader.Get<CreateBase>().IsLoadingModel())
            {
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
                SceneLoader.Get<CreateBase>().DoneLoadingModel();
                SceneLoader.Get<ToolSelectionUI>().StartupActivate();
                SceneLoader.Get<SplashScreen>().CompleteLoadingModel();

                model.frameAroundGroups = VRSketch4.Dialog.SettingsRendering.GetOptionGroupsFrame();
                new Model.TeleportingBackToWarehouse { fadeout_time = 0f }.Start();

                initial_model_stat_event.Fire("model load");
                model.geometry.bkgnd_thread.EmitModelStats();

                // A zero value means no load was being timed, for example when the flush came from
                // a later update.
                if (model_load_start_time.seconds != 0)
                {
                    Debug.Log("Model loaded in " + (Timed.time - model_load_start_time) + " seconds");
                    model_load_start_time.seconds = 0.0;
                }
                SceneLoader.OneShotEvent(() => VRSketch4.Dialog.SettingsDialog.RefreshCurrentPage());

                orient_anim_only = false;
            }
            else
            {
                if (!orient_anim_only)
                    model.WarehouseDisappearsIfHighlyOutOfBounds();
            }

            SceneLoader.Get<Selection>().UpdateComplete(orient_anim_only);

            // Runs parked actions in slot order: feedback, selection, re-update, layers. Each slot
            // is emptied before its action runs, so each stored action runs once.
            for (int i = 0; i < _DU_TOTAL; i++)
            {
                if (done_updating[i] != null)
                {
                    var act = done_updating[i];
                    done_updating[i] = null;
                    act();
                }
            }
            model.ChangeHoleInGround();
            SceneLoader.Get<VSM_VRSketch>().RecomputeFull();
        }

        /// <summary>
        /// Resets the scene for a new model sent over local_conn. Any leftover CloudNetworking
        /// object is destroyed only when no cloud connection owns this load.
        /// </summary>
        void CmdClearModel(LocalThreadConnection local_conn, Vector3d[] min_max,
                           int num_cdef_estimates=1, bool tutorial=false,
                           long sketchup_version=0, long ruby_version=0)
        {
            lessonManager.StopTutorial();

            if (cloud_conn == null)
                RemoveCloudNetworking();

            this.sketchup_version = sketchup_version;
            this.ruby_version = ruby_version;

            model_is_updating = true;
            model.SetupEmptyModel(min_max, tutorial);
            SceneLoader.Get<CustomizeController>().StartCustomizing();

            SceneLoader.Get<SplashScreen>().ShowSplashScreen(num_cdef_estimates, local_conn.mp_session);
            SceneLoader.Get<NoteLines>().ClearNoteLines();

            VRSketch4.Dialog.SettingsOptions.AdjustDisplayQuality();
            // The progress callback goes through a one-shot event. The comparison with
            // this.local_conn drops flushes that belong to a connection replaced since the clear.
            model.geometry.bkgnd_thread.progress = (string msg, bool orient_anim_only) =>
            {
                Debug.Assert(msg == "Flush");
                SceneLoader.OneShotEvent(() =>
                {
                    if (local_conn == this.local_conn)
                        ModelIsNowLoaded(orient_anim_only);
                });
            };
            // Refresh requests go back over the connection captured at clear time. Definitions
            // without an id are not reported.
            model.geometry.bkgnd_thread.refresh_cdef = (cdef) =>
            {
                if (cdef.cdef_id.HasValue)
                    local_conn.SendObj(new KRefreshCDef { id = cdef.cdef_id.Value });
            };

            ExecuteOp.RemoveBlinkingGameObjects(0);
            model_load_start_time = Timed.time;
        }

        void CmdMaterials(string[] material_names, Matrix4x4d edit_transform)
        {
            model.SetEditTransform(edit_transform);
            SceneLoader.Get<Materials>().SetNames(material_names);
        }

        /// <summary>
        /// Null history and path arrays become empty arrays. The materials list is captured now,
        /// and model_is_updating holds deferred actions until the next flush completes.
        /// </summary>
        void CmdStartUpdate(Matrix4x4d axes_transform, int[] id_list, double[] path_group_id = null,
                            string[] undo_history = null, int undone_ops = 0)
        {
            model.SetAxesTransform(axes_transform);
            if (undo_history == null) undo_history = new string[] { };
            model.SetUndoHistory(undo_history, undone_ops);
            if (path_group_id == null) path_group_id = new double[] { };
            SourceMaterial[] source_materials = SceneLoader.Get<Materials>().GetAllModelMaterials(false);
            model.StartUpdate(id_list, path_group_id, source_materials);
            model_is_updating = true;
        }

        void CmdSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate = null, int flags = 0,
                            string name = null,
                            QDynComp[] dyncomps = null)
        {
            // Entity data is handed to the background thread. The splash screen counts one
            // received definition per call, against the estimate given in "clearmodel".
            model.geometry.bkgnd_thread.RSetEntities(cdef_id, rawdata, bounds_estimate, flags, name,
                                                     dyncomps);
            SceneLoader.Get<SplashScreen>().ProgressReceiveCDef();
        }

        void CmdModelComplete(int num_textures = 0)
        {
            // The flush eventually leads to ModelIsNowLoaded. The texture count goes to the splash
            // screen for its progress display.
            model.geometry.bkgnd_thread.RFlush(false);
            SceneLoader.Get<SplashScreen>().CompleteReceivedAllCDefs(num_textures);
        }

        /// <summary>
        /// Initializes the material library readers with the host's directories and marks textures
        /// complete. It also takes the connection out of early message mode.
        /// </summary>
        void CmdTexturesComplete(String[] skm_directories = null)
        {
            VRSketch4.Dialog.LocalFilesSkmReader.Initialize(skm_directories);
            VRSketch4.Dialog.RemoteSkmReader.Initialize();
            VRSketch4.Dialog.MaterialSkmContent.ClearCache();
            model.geometry.textures_complete = true;
            SceneLoader.Get<SplashScreen>().CompleteReceivedAllTextures();

            if (local_conn != null)
                local_conn.StopEarlyMessageMode();
        }

        /// <summary>
        /// Keeps the largest pending id, but a pending 0 is never overwritten; starting from -1,
        /// ids 5, 3, 0 and 7 in turn give 5, 5, 0, 0.
        /// </summary>
        void CmdCancelWait(int command_id)
        {
            // the network thread can already be on the next statement after another TCP command has arrived...
            if (command_id == 0)
                feedback_id = 0;
            else if (feedback_id != 0 && command_id > feedback_id)
                feedback_id = command_id;

            // Reads feedback_id when it runs rather than when queued, so several cancels during
            // one update lead to a single removal with the latest value.
            DoWhenNotUpdating(DU_FEEDBACK, () =>
            {
                ExecuteOp.RemoveBlinkingGameObjects(feedback_id);
                feedback_id = -1;
            });
        }

        /// <summary>
        /// Commands without a name carry raw remote-player position data. Mouse reports are handled
        /// before logging, and every other command goes through the switch.
        /// </summary>
        void ProcessIncomingLocalCommand(LocalThreadConnection local_conn,
                                         QCommand command)
        {
            if (String.IsNullOrEmpty(command.cmd))
            {
                local_conn.ReceiveRemotePlayerPosition(command._rawdata);
                return;
            }

            if (command.cmd == "mouse")
            {
                MouseReporter mr = SceneLoader.Get<MouseReporter>();
                if (command.v == null)
                    mr.MouseInactive();
                else
                    mr.MouseActive(QCommand.Vec3dList(command.v));
                return;
            }

            LogCommand(command, cloud_conn != null);

            switch (command.cmd)
            {
                case "clearmodel":
                    // Argument mapping: transform holds the bounds, v[0] is the definition
                    // estimate (default 1), nonzero v[1] marks a tutorial, v[2] is the host
                    // version, and id is the extension version; v = {120, 0, 2100} gives 120,
                    // false, 2100.
                    CmdClearModel(local_conn, QCommand.Vec3dList(command.transform),
                                  command.v != null && command.v.Length > 0 ? (int)command.v[0] : 1,
                                  command.v != null && command.v.Length > 1 && command.v[1] != 0,
                                  command.v != null && command.v.Length > 2 ? (long)command.v[2] : 0,
                                  command.id);
                    initial_model_stat_event.Rearm();
                    break;

                case "setentities":
                    // Flags come from v[0] and default to 0 when v is missing or empty.
                    CmdSetEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform),
                                   command.v == null || command.v.Length == 0 ? 0 : (int)command.v[0],
                                   command.name, command.dyncomp);
                    break;

                case "addentities":
                    model.geometry.bkgnd_thread.RAddEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform),
                                                             command.name, command.dyncomp);
                    break;

                case "auto_transform_cdefs":
                    // transform carries two 4x4 matrices back to back: the first 16 values and
                    // then everything after them.
                    model.geometry.bkgnd_thread.RAutoTransformCDefs(command.id, QCommand.Matrix(command.transform),
                                                                    QCommand.Matrix(command.transform.Skip(16).ToArray()));
                    break;

                case "auto_transform_cdefs_done":
                    // An empty id list with v as path group ids, then a flush, so the
                    // auto-transformed definitions are rebuilt.
                    model.geometry.bkgnd_thread.RStartUpdate(new int[] { }, command.v, null, null);
                    model.geometry.bkgnd_thread.RFlush(false);
                    break;

                case "remove_cdefs":
                    model.geometry.bkgnd_thread.RRemoveCDefs(command.id_list);
                    break;

                case "modelcomplete":
                    CmdModelComplete(command.v != null && command.v.Length > 0 ? (int)command.v[0] : 0);
                    break;

                case "cancelwait":
                    CmdCancelWait(command.id);
                    break;

                case "texturescomplete":
                    CmdTexturesComplete(command.names);
                    break;

                case "updatecomplete":
                    model.geometry.bkgnd_thread.RFlush(false);
                    break;

                case "teleport":
                    model.TeleportCommand(command.v, null);
                    break;

                case "setconfig":
                    // The cloud server address is stored locally as the first name. Every other
                    // setting goes to the model together with whether a cloud connection exists.
                    if (command.name == "cloud_server")
                        cloud_base_url = command.names[0];
                    else
                    {
                        model.SetConfig(command.name, command.v, null, cloud_conn != null);
                    }
                    break;

                case "start_update":
                    CmdStartUpdate(QCommand.Matrix(command.transform), command.id_list, command.v,
                                   command.history, command.undone_ops);
                    break;

                case "materials":
                    CmdMaterials(command.names, QCommand.Matrix(command.transform));
                    break;

                case "material":
                    SceneLoader.Get<Materials>().ImportMaterial(command);
                    model.geometry.InvalidateBuildMaterialsLargeSketches();
                    break;

                case "texture":
                    SceneLoader.Get<Materials>().ImportTexture(command);
                    model.geometry.InvalidateBuildMaterialsLargeSketches();
                    SceneLoader.Get<SplashScreen>().ProgressReceiveTexture();
                    break;

                case "selection":
                    // Parked in the SELECTION slot while updating, so only the latest selection
                    // received during an update is applied.
                    DoWhenNotUpdating(DU_SELECTION, () =>
                    {
                        SceneLoader.Get<Selection>().SetSelection(command.id_list,
                                                                  QCommand.Vec3dList(command.v));
                    });
                    break;

                case "shadow_info":
                    model.SetShadowAndFogInfoFromNetwork(command.v, command.transform);
                    break;

                case "select_mat":
                    model.materials.TryReplaceMaterialByName(command.name);
                    break;

                case "new_mat":
                    VRSketch4.Dialog.MaterialBaseContent.GotMsgNewMat(command.name);
                    break;

                case "components":
                    VRSketch4.Dialog.SettingsComponents.UpdateComponentList(command);
                    break;

                case "component_thumbnail":
                    VRSketch4.Dialog.SettingsComponents.UpdateComponentThumbnail(command);
                    break;

                case "notes":
                    SceneLoader.Get<NoteLines>().SetNoteLines(command.notes, command._rawdata);
                    break;

                case "notes_delta":
                    SceneLoader.Get<NoteLines>().SetNoteLinesDelta(command, command._rawdata);
                    break;

                case "found_faces":
                    T_Pencil.got_msg_found_faces = true;
                    break;

                case "scenes":
                    // The list is rebuilt from names alone; locations and hidden layers stay empty
                    // until matching "set_scene" commands arrive.
                    model.all_scenes.Clear();
                    foreach (String scene in command.names)
                        model.all_scenes.Add(new Model.Scene { name = scene });
                    VRSketch4.Dialog.SettingsScenes.UpdatedSceneList();
                    break;

                case "set_scene":
                    // Indexes outside the current scene list are ignored.
                    if (command.id >= 0 && command.id < model.all_scenes.Count)
                    {
                        model.all_scenes[command.id].v_location = command.v;
                        model.all_scenes[command.id].hidden_layers = command.id_list;
                    }
                    break;

                case "layers":
                    {
                        // A layer is visible only when its id_list entry exists and is positive;
                        // three names with id_list {1, 0} give visible, hidden, hidden.
                        Model.Layer[] layers = new Model.Layer[command.names.Length];
                        for (int i = 0; i < command.names.Length; i++)
                        {
                            bool v = command.id_list != null && i < command.id_list.Length &&
                                     command.id_list[i] > 0;
                            layers[i] = new Model.Layer { name = command.names[i], visible = v, default_visible = v };
                        }
                        model.all_layers = layers;
                        // A positive v[0] switches the model to cloud layers; this branch never
                        // sets the flag back to false.
                        if (command.v != null && command.v.Length >= 1 && command.v[0] > 0)
                        {
                            model.cloud_layers = true;
                            model.geometry.bkgnd_thread.RSetLayersForCloud(layers);
                        }
                        VRSketch4.Dialog.SettingsLayers.UpdatedLayerList();
                    }
                    break;

                case "debug":
                    Debug.Log("net debug: " + command.name);
                    break;

                case "play_vr_video":
                    OpenVideo(command.name, new VideoReader());
                    break;

                case "record_vr_video":
                    OpenVideo(command.name, new VideoWriter());
                    break;

                case "start_tutorial":
                    lessonManager.StartTutorial(command.id);
                    break;

                case "start_tutorial_video":
                    lessonManager.StartTutorialVideo(command._rawdata);
                    break;

                case "load_remote_model":
                    LoadRemoteModel(command.name);
                    break;

                case "model_filename":
                    model.filename = command.name;
                    break;

                case "model_filename_save":
                    // Codes other than 0, 1, -1 and -2 do nothing.
                    switch (command.id)
                    {
                        case 0: // error
                            ShowMessageBox("Error", true,
                                           string.Format("Failed to save file '{0}'", command.name),
                                           null, null, false, null);
                            break;
                        case 1: // ok
                            model.filename = command.name;
                            SceneLoader.Get<TextOnController>().SetText(
                                TextOnController.Usage.Temporary, "saved", null, 5.0f);
                            break;
                        case -1:    // ask
                            // Only the OK button of this box triggers the save, with the file name
                            // received.
                            ShowMessageBox("Save model...", false,
                                           string.Format("This model will be saved in the file\n{0}",
                                                         command.name), null,
                                           (BaroqueUI.Controller ctrl) =>
                                           {
                                               T_Select.ExecuteSave(command.name);
                                           }, false, null);
                            break;
                        case -2:    // disabled
                            ShowMessageBox("Error", true, string.Format("File saving is disabled in SketchUp",
                                                                        command.name),
                                           null, null, false, null);
                            break;
                    }
                    break;

                case "skm_loaded":
                    VRSketch4.Dialog.RemoteSkmReader.CommandSkmLoaded(command);
                    break;

                case "list_files":
                    VRSketch4.Dialog.FileOpenDialog.CommandListFiles(command);
                    break;

                case "get_file":
                    // Only skybox requests are handled; other file replies are dropped.
                    if (command.name.StartsWith("skybox:"))
                        VRSketch4.Dialog.SettingsRendering.GetSkyboxFile(command);
                    break;

                case "point_cloud":
                    SceneLoader.Get<PointCloudStarter>().CommandPointCloud(command);
                    break;

                case "point_cloud_data":
                    SceneLoader.Get<PointCloudStarter>().CommandPointCloudData(command);
                    break;

                case "recdata":
                    VRSketch4.Dialog.AudioDlgPlayer adp = VRSketch4.Dialog.PopupDialogsContainer.GetDialog<VRSketch4.Dialog.AudioDlgPlayer>();
                    // Recording data is discarded when no audio player dialog is open.
                    if (adp != null)
                        adp.RecDataCommand(command);
                    break;

                case "text_on_controller":
                    // Two or more names give a titled message box; otherwise the single name
                    // becomes temporary controller text.
                    if (command.names != null && command.names.Length >= 2)
                        ShowMessageBox(command.names[0], false, command.names[1]);
                    else
                        SetErrorTextOnController(command.name);
                    break;

                case "private_warehouse_reply":
                    VRSketch4.Dialog.WarehouseData.PrivateSearchResult.CommandReply(command);
                    break;

                case "disconnected":
                    // Nulls local_conn, which also ends the command loop in FixedUpdate.
                    ShutdownConn();
                    Log("Lost connection");
                    break;

                default:
                    Debug.LogWarning("[" + (_COUNT - 1) + "] Unexpected local command: " + command.cmd);
                    break;
            }
        }

        /// <summary>
        /// Removes one CloudNetworking found in the scene, if any. The bool cast is Unity's check
        /// that the object has not already been destroyed.
        /// </summary>
        void RemoveCloudNetworking()
        {
            var obj = FindObjectOfType<CloudNetworking>();
            if (obj != null && (bool)obj)
                Destroy(obj.gameObject);
        }

        /// <summary>
        /// A "multiedit:" prefix marks a collaboration code rather than a URL. Other URLs are
        /// validated first, so a rejected URL leaves the current connections untouched.
        /// </summary>
        public void LoadRemoteModel(string url, string base_url = null)
        {
            if (base_url == null)
                base_url = cloud_base_url;

            var is_mp_session = url.StartsWith("multiedit:");

            if (!is_mp_session && !CloudNetworking.IsValidRemoteModel(base_url, url))
            {
                Debug.LogError("not a valid remote model url: " + url);
                return;
            }

            ShutdownConn();
            RemoveCloudNetworking();

            if (is_mp_session)
            {
                var collabCode = FindObjectOfType<CollabCode>();
                if (collabCode == null)
                {
                    // When no CollabCode exists, showing the collaboration note is expected to
                    // create one, which the assert checks.
                    SceneLoader.Get<SplashScreen>().ShowCollabScreenNote(true);
                    collabCode = FindObjectOfType<CollabCode>();
                    Debug.Assert(collabCode != null);
                }
                // Only the part after the prefix is sent; "multiedit:1234" sends "1234".
                collabCode.SendCodeFromNetworkConn(url.Substring("multiedit:".Length));
            }
            else
            {
                // A fresh CloudNetworking instance performs the download; a connection it
                // completes comes back through AcceptedCloudConnection.
                var cloud = Instantiate<CloudNetworking>(cloudNetworkingPrefab);
                cloud.LoadRemoteModel(base_url, url);
            }
        }

        /// <summary>
        /// Poses are not sent while the model is updating, but an active video still records or
        /// replays positions.
        /// </summary>
        void SerializePosition(Controller[] controllers)
        {
            if (!model_is_updating)
                SendPositionUpdate();
            if (video != null)
                video.DoPositionUpdate();
        }

        /// <summary>
        /// Sends on each connection that exists and is still live, then pings the activity
        /// detector.
        /// </summary>
        void SendPositionUpdate()
        {
            if (local_conn != null && !local_conn.IsDisconnected())
                local_conn.SendPositionUpdate();
            if (cloud_conn != null && !cloud_conn.IsDisconnected())
                cloud_conn.SendPositionUpdate();

            activity_detector.Ping();
        }

        /// <summary>
        /// An empty list returns false silently. A true result only means the operations were
        /// handed to a live local connection, not that the host applied them.
        /// </summary>
        public bool ExecuteOperations(System.Collections.Generic.List<object> descriptions,
                                                bool report_errors = true)
        {
            if (descriptions.Count == 0)
                return false;

            if (local_conn != null && !local_conn.IsDisconnected())
            {
                local_conn.SendObjs(descriptions);
                return true;
            }

            if (!report_errors)
                return false;

            String text;
            // The controller text tells a dropped connection apart from never having had one.
            if (local_conn != null && local_conn.IsDisconnected())
                text = "Lost\nSkUp";
            else
                text = "No\nEdits";
            SceneLoader.Get<TextOnController>().SetText(
                TextOnController.Usage.Temporary, text, null, 5.0f);
            return false;
        }

        public delegate void OperationExecuter(object obj, byte[] rawdata);

        /// <summary>
        /// Captures the connection current at call time, so a later replacement does not redirect
        /// sends. Sends stop once that connection reports it is disconnected.
        /// </summary>
        public OperationExecuter GetThreadedOperationExecuter()
        {
            var my_conn = local_conn;
            return (object obj, byte[] rawdata) =>
            {
                if (my_conn != null && !my_conn.IsDisconnected())
                    my_conn.SendObj(obj, rawdata);
            };
        }

        /// <summary>
        /// Deferred through a one-shot event and shown for 5 seconds as temporary controller text.
        /// </summary>
        public static void SetErrorTextOnController(string text)
        {
            SceneLoader.OneShotEvent(() => SceneLoader.Get<TextOnController>().SetText(
                TextOnController.Usage.Temporary, text, null, 5.0f));
        }

        public static void ReportGenericNetworkError()
        {
            SetErrorTextOnController("Network\nError");
        }

        public bool ExecuteDirectOperation(object op, byte[] rawdata = null)
        {
            if (local_conn != null && !local_conn.IsDisconnected())
            {
                local_conn.SendObj(op, rawdata);
                return true;
            }
            return false;
        }

        public void SendWarning(string html_text)
        {
            var descriptions = new System.Collections.Generic.List<object>
                                    { new KWarning { html_text = html_text } };
            ExecuteOperations(descriptions);
        }

        /// <summary>
        /// A cloud connection also sets local_conn, so edits count as allowed only when cloud_conn
        /// is null.
        /// </summary>
        public bool IsConnectedForEdits()
        {
            return local_conn != null && !local_conn.IsDisconnected() && cloud_conn == null;
        }

        public bool IsConnectedRemotely()
        {
            return cloud_conn != null && !cloud_conn.IsDisconnected();
        }

        public void CloudExecuteOperations(List<object> operations) 
        {
            if (IsConnectedRemotely())
                cloud_conn.CloudExecuteOperations(operations);
        }

        /// <summary>
        /// Collaboration exists only through the local connection's mp_session, which is set when
        /// its binary connection is a MultiPlayerNetworking.
        /// </summary>
        public bool IsConnectedCollaboratively(out MultiPlayerNetworking mp_session)
        {
            mp_session = (local_conn != null && !local_conn.IsDisconnected()
                          ? local_conn.mp_session
                          : null);
            return mp_session != null;
        }

        /// <summary>
        /// A collaborative session takes precedence; otherwise the cloud connection's multiplayer
        /// is used, if the cloud connection is live.
        /// </summary>
        public bool IsConnectedMultiplayer(out MultiPlayer multiplayer)
        {
            MultiPlayerNetworking mp_session;
            if (IsConnectedCollaboratively(out mp_session))
                multiplayer = mp_session.multiplayer;
            else if (IsConnectedRemotely())
                multiplayer = cloud_conn.multiplayer;
            else
                multiplayer = null;

            return multiplayer != null;
        }

        /// <summary>
        /// Runs the action now, or parks it in its slot until ModelIsNowLoaded; parking replaces
        /// whatever the slot held.
        /// </summary>
        void DoWhenNotUpdating(int index, System.Action act)
        {
            if (model_is_updating)
                done_updating[index] = act;
            else
                act();
        }

        public bool RealLocalConnection
        {
            get { return local_conn != null && local_conn.real_local_connection; }
        }

        /// <summary>
        /// Fails with an error box when the extension version from "clearmodel" is lower; a
        /// required 5 against a recorded 3 shows the box and returns false.
        /// </summary>
        public bool CheckRubyVersion(long req_ruby_version)
        {
            if (ruby_version < req_ruby_version)
            {
                ShowMessageBox(
                  "Error", true,
                  "This command cannot be completed because the 'VR Sketch' extension inside SketchUp is too old.",
                  null, null, false, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null while no display coroutine runs; ShowMessageBox creates it and starts the coroutine
        /// together.
        /// </summary>
        Queue<Action> pending_message_boxes;

        /// <summary>
        /// Each frame it shows at most one queued box, and only when no box is visible and the
        /// model is not updating. An empty queue ends the coroutine and nulls the field so the next
        /// request restarts it.
        /// </summary>
        IEnumerator ShowNextPendingMessageBoxes()
        {
            while (true)
            {
                yield return null;
                if (pending_message_boxes.Count == 0)
                {
                    pending_message_boxes = null;
                    break;
                }
                else if (!VRSketch4.Dialog.MessageBoxDialog.IsMessageBoxVisible && !model_is_updating)
                    pending_message_boxes.Dequeue()();
            }
        }

        /// <summary>
        /// Queuing is deferred through a one-shot event, so boxes appear in request order, each
        /// after the previous one closes. is_red picks between the RED and BLACK styles.
        /// </summary>
        public void ShowMessageBox(string title, bool is_red, string text,
                                   Action<BaroqueUI.Controller, bool> click_yes_no = null,
                                   Action<BaroqueUI.Controller> click_ok = null,
                                   bool force_non_modal = false, string force_ok_text_with_cancel = null)
        {
            SceneLoader.OneShotEvent(() =>
            {
                if (pending_message_boxes == null)
                {
                    pending_message_boxes = new Queue<Action>();
                    StartCoroutine(ShowNextPendingMessageBoxes());
                }
                pending_message_boxes.Enqueue(() =>
                {
                    VRSketch4.Dialog.MessageBoxDialog.OpenInToolbar(title, is_red ? VRSketch4.Dialog.MessageBoxDialog.RED : VRSketch4.Dialog.MessageBoxDialog.BLACK,
                                                   text, click_yes_no, click_ok, force_non_modal,
                                                   force_ok_text_with_cancel);
                });
            });
        }

        /// <summary>
        /// Wraps a binary connection in the generic threaded connection. The cloud and multiplayer
        /// constructor turns off version checking and may attach a multiplayer session; the socket
        /// constructor keeps the defaults.
        /// </summary>
        class LocalThreadConnection : GenericThreadConnection
        {
            /// <summary>
            /// Earliest time the next pose message may go out; used only when there is no
            /// multiplayer session.
            /// </summary>
            Timed.Time next_sending_position;

            public bool check_version { get; private set; } = true;

            internal MultiPlayerNetworking mp_session;
            internal bool real_local_connection = false;

            public LocalThreadConnection(IBinaryConnection binary_conn,
                                         bool early_message_mode)
            {
                check_version = false;
                mp_session = binary_conn as MultiPlayerNetworking;
                Start(binary_conn, early_message_mode);
            }

            public LocalThreadConnection(Socket socket)
            {
                // real_local_connection is still false at this point, so socket connections always
                // start in early message mode.
                Start(new SocketBinaryConnection(socket), real_local_connection ? false : true);
            }

            protected override void LogOutboundPacket(string s)
            {
                UnityEngine.Debug.Log(s);
            }

            public void ReceiveRemotePlayerPosition(byte[] rawdata)
            {
                if (mp_session != null)
                    mp_session.ReceiveRemotePlayerPosition(rawdata);
            }

            /// <summary>
            /// A multiplayer session sends its own updates. Otherwise at most one message per 0.1 s
            /// is built as a flat float list of entries, each a tag followed by 16 matrix values: 0
            /// head, 1 flattened head, 3 or 4 controller, 2 teleport destination.
            /// </summary>
            public void SendPositionUpdate()
            {
                if (mp_session != null)
                {
                    mp_session.SendPositionUpdate(this);
                }
                else
                {
                    if (Timed.time < next_sending_position)
                        return;
                    next_sending_position = Timed.time + 0.1f;              // 10 times per second

                    var model = SceneLoader.Get<Model>();
                    var model_transform = model.transform;
                    var msg = new System.Collections.Generic.List<float>();

                    Vector3? v = null;
                    var head_transform = Baroque.GetHeadTransform();
                    // The head pose is expressed in model-local space. If it is not finite, the
                    // head, flattened and controller entries are all skipped.
                    var mtx = (model_transform.worldToLocalMatrix * head_transform.localToWorldMatrix);
                    if (CheckFinite.IsFinite(mtx))
                    {
                        msg.Add(0);        // local position
                        msg.AddRange(KApplyGeometry.Matrix16a(mtx));

                        // offset = on the ground near camera, within a 1meter-radius sphere
                        var local_offset = new Vector3(0, -0.13f, -0.221f);
                        var local_pos = model_transform.InverseTransformPoint(
                            head_transform.TransformPoint(local_offset));
                        // Raises the point by 0.38 scaled to model units; with localScale.y 2 the
                        // lift is 0.19 local units.
                        v = local_pos + new Vector3(0, 0.38f / model_transform.localScale.y, 0);

                        // Added only when the model is upright and its scale is above the
                        // threshold. Looking straight up or down gives a near-zero horizontal
                        // direction, so forward is used instead.
                        if (ScalerRotater.ModelIsStraightUp() &&
                            model_transform.localScale.y > 0.3183f)
                        {
                            var lookat = mtx.MultiplyVector(Vector3.forward);
                            lookat.y = 0;
                            if (lookat.sqrMagnitude < 1e-10) lookat = Vector3.forward;
                            var lookrotation = Quaternion.LookRotation(lookat, Vector3.up);
                            // The inverse scale makes the sent pose keep one world unit of size;
                            // localScale.y 0.5 gives 2.
                            float fake_scale = 1f / model_transform.localScale.y;
                            var flattened_mtx = Matrix4x4.TRS(local_pos, lookrotation,
                                                              fake_scale * Vector3.one);
                            if (CheckFinite.IsFinite(flattened_mtx))
                            {
                                msg.Add(1);    // fake flattened local position
                                msg.AddRange(KApplyGeometry.Matrix16a(flattened_mtx));
                            }
                        }

                        foreach (var ctrl in Baroque.GetControllers())
                        {
                            Transform ctrl_tr = null;
                            var ctrl_model = ctrl.controllerModel;
                            // Tracked controllers use their own transform. Hand tracking with a
                            // valid pointer pose is sent with the HTCVive model, so it gets tag 3.
                            if (ctrl.isReady)
                            {
                                ctrl_tr = ctrl.transform;
                            }
                            else if (ctrl.handMode != null && ctrl.handMode.IsPointerPoseValid)
                            {
                                ctrl_tr = ctrl.handMode.PointerPose;
                                ctrl_model = Controller.Model.HTCVive;
                            }

                            if (ctrl_tr != null)
                            {
                                var ctrl_mtx = (model_transform.worldToLocalMatrix *
                                                ctrl_tr.localToWorldMatrix);
                                if (CheckFinite.IsFinite(ctrl_mtx))
                                {
                                    int txt_id;
                                    // Touch controllers get tag 4, and the one with index 1 is
                                    // mirrored on X.
                                    if (ctrl_model == Controller.Model.OculusTouch)
                                    {
                                        if (ctrl.index == 1)
                                            ctrl_mtx = ctrl_mtx * Matrix4x4.Scale(new Vector3(-1, 1, 1));
                                        txt_id = 4;
                                    }
                                    else
                                        txt_id = 3;

                                    msg.Add(txt_id);
                                    msg.AddRange(KApplyGeometry.Matrix16a(ctrl_mtx));
                                }
                            }
                        }
                    }

                    Vector3 pos;
                    Quaternion rot;
                    int destination_id;
                    // The teleport destination is added only when the teleporter reports one and
                    // its matrix is finite.
                    if (SceneLoader.Get<Teleporter>().GetDestinationPosRot(out pos, out rot, out destination_id))
                    {
                        var ctrl_mtx = Matrix4x4.TRS(pos, rot, Vector3.one);
                        if (CheckFinite.IsFinite(ctrl_mtx))
                        {
                            msg.Add(2);    // destination position
                            msg.AddRange(KApplyGeometry.Matrix16a(ctrl_mtx));
                        }
                    }

                    // The optional v offset is attached only when it was computed and is finite.
                    // The message is sent with force_direct set.
                    var new_obj = new KPositionMsg { m = msg.ToArray() };
                    if (v.HasValue && CheckFinite.IsFinite(v.Value))
                        new_obj.v = KApplyGeometry.Vec3a(v.Value);
                    SendObj(new_obj, force_direct: true);
                }
            }
        }
    }
}
