/*
 * Runs the play, pause, record and erase controls of a popup dialog for the sound attached to one
 * text note. Start requests that sound from the network, and RecDataCommand then receives a header
 * followed by data pages. A clip reader plays the pages and a clip writer records new ones.
 * SetButtonsActive is the one place that switches the mode and updates the buttons, wave icon and
 * scrollbar. The two coroutines poll the reader or writer each frame, and exit once the mode
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using VRSketch4.Standalone;

namespace VRSketch4.Dialog
{
    public class AudioDlgPlayer : MonoBehaviour
    {
        // from the prefab
        public RawImage waveIconImage;
        public Color waveIconDisabled;
        public Color waveIconReady;
        public Color waveIconPlay;
        public Color waveIconRecord;
        public ScrollbarWithClick scrollbar;
        public Button playButton;
        public Button pauseButton;
        public Button recButton;
        public Button closeButton;
        public Text recordingText;

        /// <summary>
        /// Must be assigned before Start runs. Start destroys the dialog if it is still null, and
        /// TextNotesUpdated fetches it again by text_entity_id.
        /// </summary>
        internal TextNoteDisplay dpy;
        int text_entity_id;
        /// <summary>
        /// The date and num_pages from the last accepted header. A repeated header with the same
        /// values is ignored rather than restarting playback.
        /// </summary>
        double text_date;
        int num_pages;
        RectTransform waveIconRtr;
        /// <summary>
        /// Consumed once: it is set from dpy.has_sound at Start and cleared after the first header
        /// or after a recording, so later headers open paused.
        /// </summary>
        bool auto_start;
        bool current_text_selected;
        bool _auto_close = false;

        /// <summary>
        /// Turning it on moves the selection to the close button, and turning it off clears the
        /// dialog's selection. The recording button is disabled while it is on.
        /// </summary>
        internal bool AutoClose { get => _auto_close; set
                {
                    if (_auto_close != value)
                    {
                        _auto_close = value;
                        if (_auto_close)
                            closeButton.Select();
                        else
                            PopupDialogCanvas.Deselect();
                    }
                }
        }

        enum Mode { Nothing, Empty, ReadyToPlay, Playing, Recording }

        /// <summary>
        /// The running _AudioWavePlaying coroutine, kept so that ClickPlay can stop it before
        /// seeking.
        /// </summary>
        Coroutine sb_pos_changing;
        AudioClipReader clip_reader;
        AudioClipWriter clip_writer;
        Mode current_mode;

        /// <summary>
        /// Detaches from the dialog's lifetime by destroying itself when no display was set. It
        /// subscribes to note updates, which OnDestroy removes, and then asks for the sound.
        /// </summary>
        void Start()
        {
            if (dpy == null)
            {
                Destroy(gameObject);
                return;
            }

            text_entity_id = dpy.entity_id;
            waveIconRtr = waveIconImage.rectTransform;

            SetButtonsActive(Mode.Nothing);

            TextNotes.text_notes_updated += TextNotesUpdated;

            auto_start = dpy.has_sound;
            ReloadDpy();

            scrollbar.onPointerUp += ScrollbarClicked;
        }

        [Serializable] public class KAudioSubcmdPlay
        {
            public string cmd = "audio";
            public string subcmd = "play";
            public int text_id;
        }

        [Serializable] public class KAudioSubcmdPage
        {
            public string cmd = "audio";
            public int p;
        }

        /// <summary>
        /// Sends a play request only while the display still shows the same note and has sound. The
        /// answer arrives later through RecDataCommand. In every other case the player drops to
        /// Empty.
        /// </summary>
        void ReloadDpy()
        {
            if (dpy != null && dpy.entity_id == text_entity_id && dpy.has_sound)
            {
                var ops = new List<object>();
                ops.Add(new KAudioSubcmdPlay { text_id = text_entity_id });
                SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
            }
            else
            {
                MakeEmpty();
            }
        }

        /// <summary>
        /// Clears the page count and discards any reader, leaving only recording possible.
        /// </summary>
        void MakeEmpty()
        {
            num_pages = 0;
            SetButtonsActive(Mode.Empty);
            if (clip_reader != null)
                Destroy(clip_reader.gameObject);
            clip_reader = null;
        }

        /// <summary>
        /// A command with at least two values is a header: [text id, date, version, page count].
        /// Anything else is a data page passed to the reader by its id. A header for another note,
        /// or with a changed date or page count, resets the player. Only version 1 is played, and
        /// an auto_start header starts playback right away.
        /// </summary>
        public void RecDataCommand(QCommand command)
        {
            if (command.v != null && command.v.Length >= 2)  // header
            {
                int text_id = (int)command.v[0];
                if (text_id != text_entity_id)
                    MakeEmpty();
                else
                {
                    double date = command.v[1];
                    if (date == text_date && command.v.Length >= 4 && command.v[2] == 1 && (int)command.v[3] == num_pages)  // identical
                        return;
                    MakeEmpty();
                    if (command.v.Length >= 3)  // present
                    {
                        if (command.v[2] != 1)   // version
                        {
                            NetworkConn.SetErrorTextOnController("bad\nformat");
                            return;
                        }
                        num_pages = (int)command.v[3];
                        if (auto_start)
                            ClickPlay();
                        else
                            ClickPause();
                    }
                    text_date = command.v[1];
                    auto_start = false;
                }
            }
            else   // data page
            {
                if (clip_reader != null)
                    clip_reader.AddPage(command.id, command._rawdata);
            }
        }

        /// <summary>
        /// Destroys any clip writer, so ClickRec must create its writer after this call. Every mode
        /// other than Recording, ReadyToPlay and Playing resets the scrollbar to 0. The wave icon
        /// is reset to full height.
        /// </summary>
        void SetButtonsActive(Mode mode)
        {
            current_mode = mode;
            SetButtonActive(playButton, mode == Mode.ReadyToPlay);
            SetButtonActive(pauseButton, mode == Mode.Playing);
            SetButtonActive(recButton, mode != Mode.Nothing && mode != Mode.Playing && !AutoClose);

            string btn_text, hint;
            bool orange_wave = false;
            switch (mode)
            {
                case Mode.Recording:
                    btn_text = "■";
                    hint = "stop recording";
                    waveIconImage.color = waveIconRecord;
                    break;

                case Mode.ReadyToPlay:
                    btn_text = "<size=40>✖</size>";
                    hint = "erase recording";
                    waveIconImage.color = waveIconReady;
                    orange_wave = true;
                    break;

                case Mode.Playing:
                    btn_text = "<size=40>✖</size>";
                    hint = "";
                    waveIconImage.color = waveIconPlay;
                    orange_wave = true;
                    break;

                default:
                    btn_text = "●";
                    hint = "record";
                    waveIconImage.color = waveIconDisabled;
                    scrollbar.value = 0;
                    break;
            }
            scrollbar.interactable = orange_wave;
            scrollbar.gameObject.SetActive(mode != Mode.Recording);
            recordingText.gameObject.SetActive(mode == Mode.Recording);

            // The recording button's first two children each carry the same label text.
            for (int i = 0; i < 2; ++i)
                recButton.transform.GetChild(i).GetComponent<Text>().text = btn_text;
            recButton.GetComponent<HintInPopupDialog>().hint = hint;

            if (clip_writer != null)
                Destroy(clip_writer.gameObject);
            clip_writer = null;
            SetWaveIconAmplitude(1);
        }

        /// <summary>
        /// Child 1 of each button is the highlight that shows while the button is usable.
        /// </summary>
        void SetButtonActive(Button btn, bool active)
        {
            btn.interactable = active;
            btn.transform.GetChild(1).gameObject.SetActive(active);  // "_selected"
        }

        /// <summary>
        /// Starts from the scrollbar position. For example, value 0.35 with 10 pages starts at page
        /// 3. Value 1.0 gives page 10, which is at or past the end, so playback restarts from page
        /// 0.
        /// </summary>
        public void ClickPlay()
        {
            if (num_pages <= 0)
            {
                MakeEmpty();
                return;
            }

            SetButtonsActive(Mode.Playing);
            SetWaveIconAmplitude(0);

            if (clip_reader == null)
            {
                GameObject go = new GameObject("clip reader");
                go.transform.parent = transform;
                go.transform.localPosition = Vector3.zero;
                clip_reader = go.AddComponent<AudioClipReader>();
            }

            int first_page = (int)(scrollbar.value * num_pages);
            if (first_page >= num_pages)
            {
                scrollbar.value = 0;
                first_page = 0;
            }
            clip_reader.StartPlaying(first_page, num_pages);
            if (sb_pos_changing != null)
                StopCoroutine(sb_pos_changing);
            sb_pos_changing = StartCoroutine(_AudioWavePlaying(first_page));
        }

        /// <summary>
        /// Returns true, after showing a message, when voice sending is active, because both cannot
        /// run together.
        /// </summary>
        bool PreventRecordingIfDSoundRunningToo()
        {
            var dsound_running = VRSketchCloud.DSoundNetwork.dsoundnetwork_active;
            if (dsound_running)
                SceneLoader.Get<NetworkConn>().ShowMessageBox("Cannot record sound", true, "Recording while also sending your voice to connected people: this is not supported yet");
            return dsound_running;
        }

        /// <summary>
        /// Always discards the reader first. In Empty mode it starts recording. In Recording mode
        /// it stops, stores the sound on the note if StopWriting succeeds, then reloads. In
        /// ReadyToPlay mode it erases the note's sound.
        /// </summary>
        public void ClickRec()
        {
            if (clip_reader != null)
                Destroy(clip_reader.gameObject);
            clip_reader = null;

            switch (current_mode)
            {
                case Mode.Empty:
                    if (PreventRecordingIfDSoundRunningToo())
                        break;
                    SetButtonsActive(Mode.Recording);
                    SetWaveIconAmplitude(0);

                    GameObject go = new GameObject("clip recording");
                    go.transform.parent = transform;
                    go.transform.localPosition = Vector3.zero;
                    clip_writer = go.AddComponent<AudioClipWriter>();

                    StartCoroutine(_AudioWaveRecording());
                    break;

                case Mode.Recording:
                    if (clip_writer != null && clip_writer.StopWriting())
                    {
                        ExecuteOp.ExecuteOperations(
                            new List<object>
                            {
                                new T_Text.KMoveText
                                {
                                    id = text_entity_id,
                                    record = 1,
                                    text = "enter text...",
                                },
                                ToolBase.FindTool<T_Text>().apply_record_set,
                            },
                            ExecuteOp.BlinkSelected.Ignore);
                    }

                    SetButtonsActive(Mode.Nothing);
                    auto_start = false;
                    ReloadDpy();
                    break;

                case Mode.ReadyToPlay:
                    ExecuteOp.ExecuteOperations(
                        new List<object>
                        {
                            new T_Text.KMoveText
                            {
                                id = text_entity_id,
                                record = -1,
                                text = "enter text...",
                            },
                            ToolBase.FindTool<T_Text>().apply_record_erase,
                        },
                        ExecuteOp.BlinkSelected.Ignore);

                    // Updates the local display so that a later ReloadDpy does not request the
                    // erased sound.
                    if (dpy != null && dpy.entity_id == text_entity_id)
                        dpy.has_sound = false;

                    MakeEmpty();
                    break;
            }
        }

        /// <summary>
        /// True while any controller is pressing something in this dialog's canvas.
        /// </summary>
        bool AnyCtrlPressed()
        {
            var popupdlgcanvas = GetComponentInChildren<PopupDialogCanvas>();
            bool ctrl_pressing = false;
            foreach (var ctrl in Baroque.GetControllers())
                ctrl_pressing |= popupdlgcanvas.CurrentlyPressing(ctrl) != null;
            return ctrl_pressing;
        }

        /// <summary>
        /// download_page is the next page to request. Once it is within 16 pages of the current
        /// page, at most one page is requested per frame. Lerp eases the scrollbar toward
        /// curpage/num_pages: at 60 fps exp(-9·0.0167)≈0.86, so it closes about 14% of the gap each
        /// frame. While a controller is pressing, progress and the finished check are suspended.
        /// </summary>
        IEnumerator _AudioWavePlaying(int download_page)
        {
            while (current_mode == Mode.Playing && clip_reader != null)
            {
                SetWaveIconAmplitude(clip_reader.Amplitude);

                if (!AnyCtrlPressed())
                {
                    if (clip_reader.Finished)
                    {
                        if (!AutoClose)
                        {
                            scrollbar.value = 1;
                            SetButtonsActive(Mode.ReadyToPlay);
                        }
                        else
                        {
                            Destroy(gameObject);
                        }
                        yield break;
                    }

                    int curpage = clip_reader.CurrentPage;
                    float pos = (float)curpage / num_pages;
                    float old_pos = scrollbar.value;
                    pos = Mathf.Lerp(pos, old_pos, Mathf.Exp(-9f * Time.deltaTime));
                    scrollbar.value = pos;

                    if (download_page - curpage < 16)
                    {
                        if (clip_reader.ShouldAskForPage(download_page))
                        {
                            var ops = new List<object>();
                            ops.Add(new KAudioSubcmdPage { p = download_page });
                            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
                        }
                        download_page++;
                    }
                }
                else
                    AutoClose = false;  // don't auto-close as long as a contoller is pressing

                yield return null;
            }
        }

        /// <summary>
        /// If the writer finishes on its own while still in Recording mode, the player resets as it
        /// does after a manual stop.
        /// </summary>
        IEnumerator _AudioWaveRecording()
        {
            while (current_mode == Mode.Recording
                   && clip_writer != null && !clip_writer.Finished)
            {
                SetWaveIconAmplitude(clip_writer.Amplitude);
                yield return null;
            }
            if (current_mode == Mode.Recording)   // finished but we didn't press the button
            {
                SetButtonsActive(Mode.Nothing);
                auto_start = false;
                ReloadDpy();
            }
        }

        /// <summary>
        /// Steps the scrollbar back half a page. With 10 pages it moves back 0.05, which is where
        /// ClickPlay resumes.
        /// </summary>
        public void ClickPause()
        {
            if (num_pages <= 0)
            {
                MakeEmpty();
                return;
            }
            if (clip_reader != null)
                clip_reader.StopPlaying();
            SetButtonsActive(Mode.ReadyToPlay);
            scrollbar.value -= 0.5f / num_pages;
        }

        void ScrollbarClicked()
        {
            if (current_mode == Mode.Playing && num_pages > 0)
                ClickPlay();
        }

        /// <summary>
        /// Maps amplitude 0..1 to a height of 1..100, so silence still shows a thin line.
        /// </summary>
        void SetWaveIconAmplitude(float amplitude)
        {
            float size = amplitude * 99f + 1f;
            waveIconRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
        }

        void OnDestroy()
        {
            TextNotes.text_notes_updated -= TextNotesUpdated;
        }

        /// <summary>
        /// Closes the dialog when its note no longer exists, and otherwise re-requests the sound,
        /// since the note may have changed.
        /// </summary>
        void TextNotesUpdated()
        {
            dpy = SceneLoader.Get<TextNotes>().GetTextNoteDisplayById(text_entity_id);
            if (dpy == null)
                GetComponent<PopupDialog>().DoCloseDialog();
            else
                ReloadDpy();
        }
    }
}
