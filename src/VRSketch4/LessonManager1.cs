/*
 * Places a tutorial stand on the floor in front of the user and loops a recorded video on its
 * stage. StartTutorial replaces any earlier stand. StartTutorialVideo makes an empty stand if none
 * is shown, keeps the raw bytes, and opens a VideoReader over them. FixedUpdate steps the reader;
 * when a replay finishes, it waits VIDEO_PAUSE seconds, then closes the reader and reopens it from
 * the same bytes. StopVideo and StopTutorial clear this state, and a stand destroyed elsewhere
 * also ends the video.
 */
using System.IO;
using BaroqueUI;
using UnityEngine;
using VRSketchTutorial;

namespace VRSketch4
{
    /* The tutorial lessons started by SketchUp in a tutorial model: "start_tutorial" shows the stand of
     * lesson 'id' in front of the user, "start_tutorial_video" replays a .vrvideo recording (its raw
     * data) on the stand's stage, again and again.
     */
    public class LessonManager1 : MonoBehaviour
    {
        public TutorialStand tutorialStandPrefab;
        [Multiline] public string[] lessonTexts;
        public float standDistance = 1.2f;

        const float VIDEO_PAUSE = 2f;

        TutorialStand stand;
        VideoReader video;
        byte[] video_data;
        float video_restart_time;

        public void StartTutorial(int lesson)
        {
            StopTutorial();
            Transform head = Baroque.GetHeadTransform();
            Vector3 fwd = head.forward;
            fwd.y = 0;
            // The forward direction is flattened onto the ground. When the user looks almost
            // straight up or down it is nearly zero, so Vector3.forward is used instead of
            // normalizing it.
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            Vector3 pos = head.position + fwd * standDistance;
            pos.y = 0;
            stand = Instantiate(tutorialStandPrefab);
            stand.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(fwd));
            // An index outside lessonTexts, such as the -1 passed by StartTutorialVideo, gives an
            // empty text.
            stand.lessonText.text = lesson >= 0 && lesson < lessonTexts.Length ? lessonTexts[lesson] : "";
        }

        public void StartTutorialVideo(byte[] rawdata)
        {
            StopVideo();
            // A video needs the stand's videoStage, so a stand without a lesson text is made
            // first.
            if (stand == null)
                StartTutorial(-1);
            video_data = rawdata;
            OpenVideo();
        }

        void OpenVideo()
        {
            var new_video = new VideoReader();
            // A fresh MemoryStream is made for every opening, so each replay reads video_data from
            // its start.
            new_video.Open("tutorial video", new MemoryStream(video_data), stand.videoStage);
            video = new_video;      /* kept only once it opened, as NetworkConn.OpenVideo */
        }

        void FixedUpdate()
        {
            if (video == null)
                return;
            // Unity's bool test on the stand is also false once it has been destroyed, for example
            // by StopTutorial.
            if (!stand)
            {
                StopVideo();
                return;
            }
            video.DoFixedUpdate();
            if (video.ReplayFinished())
            {
                // A value of 0 means the pause has not started yet. For example, if the replay
                // ends at Time.time 10, the video is reopened at the first FixedUpdate at or after
                // 12.
                if (video_restart_time == 0)
                    video_restart_time = Time.time + VIDEO_PAUSE;
                else if (Time.time >= video_restart_time)
                {
                    video.Close();
                    video_restart_time = 0;
                    OpenVideo();
                }
            }
        }

        void StopVideo()
        {
            video?.Close();
            video = null;
            video_data = null;
            video_restart_time = 0;
        }

        public void StopTutorial()
        {
            StopVideo();
            if (stand)
                Destroy(stand.gameObject);
            stand = null;
        }
    }
}
