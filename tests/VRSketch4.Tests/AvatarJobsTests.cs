/*
 * Steps one round trip of the multiplayer position packet frame by frame. The local hands are made
 * to look hand-tracked at chosen points, and the packet that results is fed back as if relayed
 * from a connected player. The ghost that player gets is then checked for a name tag naming them
 * and for two hands at those points. The setup changes state later tests share (controller
 * connection, hand tracking, anchor positions), so the finally block puts each back and destroys
 * the multiplayer object.
 */
using System;
using System.Linq;
using UnityEngine;
using VRSketchCloud;
using Xunit;

namespace VRSketch4.Tests
{
    // The avatar of another player (MultiPlayer's ghosts, Resources/Prefabs/Ghosts): its name tag and its tracked hands.
    public class AvatarJobsTests
    {
        [Fact]
        public void Another_player_shows_its_name_tag_and_its_tracked_hands_where_the_packet_puts_them()
        {
            SceneFixture.EnsureStarted();
            var mp = UnityEngine.Object.Instantiate(SceneLoader.Get<NetworkConn>().multiPlayerPrefab);
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            var my_hands = rig.GetComponentsInChildren<OVRHand>();
            // Saved before being moved, so the finally block can put the anchors back where the
            // rig had them.
            Vector3 left_at = rig.leftHandAnchor.position, right_at = rig.rightHandAnchor.position;
            try
            {
                PlayerLoop.RunFrame();
                mp.MsgConnected(7, "Alice");
                var alice = Assert.Single(mp.EnumOtherPlayers());

                // the controllers put down: my tracked hands go into my packet, which shows Alice there
                OVRInput.SetConnected(OVRInput.Controller.Touch, false);
                rig.leftHandAnchor.position = new Vector3(-0.3f, 1.1f, 0.2f);
                rig.rightHandAnchor.position = new Vector3(0.35f, 1.0f, 0.25f);
                // Every hand the rig has gets an index finger not pinching at high confidence and
                // a valid pointer pose; the finally block undoes both with low confidence and an
                // invalid pose.
                foreach (var hand in my_hands)
                {
                    hand.SetFinger(OVRHand.HandFinger.Index, false, OVRHand.TrackingConfidence.High);
                    hand.IsPointerPoseValid = true;
                }
                PlayerLoop.RunFrame();
                byte[] packet = null;
                // Drains every update that is due and keeps the last, so the packet carries the
                // positions set above; the 100000 bound ends the loop if updates never run out.
                for (int i = 0; i < 100000 && mp.TryGetPositionUpdate(out var later); i++)
                    packet = later;
                Assert.NotNull(packet);
                // A 4-byte id 7 goes in front, the id connected above, so the packet is taken as
                // that player's.
                mp.CloudPlayerPosition(BitConverter.GetBytes(7).Concat(packet).ToArray());
                PlayerLoop.RunFrames(10);       // the ghosts glide there in 0.1 s; the name tag is drawn at the end of a frame

                var ghosts = alice.model_ghosts.GetParent();
                var head = Assert.Single(ghosts.GetComponentsInChildren<O_HeadSetAndController>(), g => g.headSetUserName != null);
                var tag = head.headSetUserName.GetComponent<Renderer>().sharedMaterial.mainTexture;
                // The matching Dialog is the one rendering into the tag's texture; the tag != null
                // check makes a missing texture fail the Single instead of matching a dialog whose
                // render texture is also null.
                var tag_dialog = Assert.Single(UnityEngine.Object.FindObjectsOfType<BaroqueUI.Dialog>(), d => tag != null && d.renderTexture == tag);
                Assert.Equal(new[] { "Alice" }, tag_dialog.renderedTexts);

                var hands = ghosts.GetComponentsInChildren<O_Hand>();
                Assert.Equal(2, hands.Length);
                Assert.Contains(hands, h => !h.isRightHand && Vector3.Distance(h.transform.position, rig.leftHandAnchor.position) < 1e-3f);
                Assert.Contains(hands, h => h.isRightHand && Vector3.Distance(h.transform.position, rig.rightHandAnchor.position) < 1e-3f);
                // Assert.Equal goes through Color.Equals, which compares each component exactly,
                // unlike Color's == with its tolerance.
                Assert.All(hands, h => Assert.Equal(alice.player_color, h.brighterColorRenderer.sharedMaterial.color));
            }
            finally
            {
                foreach (var hand in my_hands)
                {
                    hand.SetFinger(OVRHand.HandFinger.Index, false, OVRHand.TrackingConfidence.Low);
                    hand.IsPointerPoseValid = false;
                }
                OVRInput.SetConnected(OVRInput.Controller.Touch, true);
                rig.leftHandAnchor.position = left_at;
                rig.rightHandAnchor.position = right_at;
                // Unity carries out Destroy at the end of a frame, so one more frame runs before
                // the next test.
                UnityEngine.Object.Destroy(mp.gameObject);
                PlayerLoop.RunFrame();
            }
        }
    }
}
