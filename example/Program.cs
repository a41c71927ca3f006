// The start: does Unity's part and no more.  It registers the two scenes of the build and loads the first,
// runs the player loop, and plays the user from a script (a file, or "-" for standard input), one action a line:
//   wait N                              N frames of 1/60 s, in real time (the other actions take no time)
//   head|left|right x y z [rx ry rz]    pose of the head or of a controller (the rig's anchors; degrees)
//   press|release left|right BUTTON     trigger, grip, a, b, menu or stick (OVRInput)
//   stick left|right x y                the thumbstick
//   click PATH                          the EventSystem's part: pointer enter, down, up, click, exit on a UI object,
//                                       with the right controller's pointer (see Pointer)
//   point PATH|-                        the pointer enters a UI object and stays there until the next point, click or "point -"
//   set PATH VALUE                      drags a Slider to VALUE, or picks the Dropdown option VALUE (its text or its number from 0)
//   type TEXT                           the headset's system keyboard: TEXT into the InputField that has the focus
//   hands on|off                        the controllers put down (the tracked hands, under the hand anchors) or picked up
//   pinch left|right on|off             a tracked hand pinches (index and thumb) or points with the index
//   gesture left|right                  a tracked hand makes the system gesture, for half a second
//   show                                what the user sees: dialogs, the splash screen, texts on the controllers, the tool,
//                                       the other players, the tutorial stand, the note lines, the sounds playing, the fog,
//                                       what is drawn
//   # ...                               a comment
// A PATH is as written after the action (several spaces in a row included); "name[N]" is the Nth active child of that
// name (from 1), e.g. Content/Scene(Clone)[2]/Knob.
// The program's log prints as it goes.  After the script: --data DIR keeps Application.persistentDataPath (the settings)
// in DIR; without it, the program starts fresh in a temporary folder.  --microphone FILE.wav: what the microphone hears
// (PCM of 16 bits) from the start of each recording, then silence; without it, silence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VRSketch4.Dialog;

namespace VRSketch4.Example
{
    // The two scenes, as the scene files of the Unity project hold them.  Used by the start and by the tests.
    public static class Scenes
    {
        // the folders of Resources that SceneLoader instantiates into "Scene 1"
        public static readonly string[] ResourcePaths = { "Scene" };

        public static void Register()
        {
            SceneManager.RegisterScene("launcher", () =>
            {
                new GameObject("dodecahedron");
                Rig();
                Loader(null);
            });
            SceneManager.RegisterScene("Scene 1", () =>
            {
                RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));    // the scene's lighting settings
                Rig();
                Loader(ResourcePaths);
            });
        }

        // what Unity does when the player starts: the first scene of the build, loaded in the first frame
        public static void Start(string data_path)
        {
            Application.persistentDataPath = data_path;
            Register();
            SceneManager.LoadScene("launcher");
        }

        static void Rig()
        {
            var rig = new GameObject("OVRCameraRig").AddComponent<OVRCameraRig>();
            Hand(rig.leftHandAnchor, OVRHand.Hand.HandLeft);
            Hand(rig.rightHandAnchor, OVRHand.Hand.HandRight);
        }

        // the hand of Oculus's rig under a hand anchor (OVRHandPrefab): tracked while the controller is put down
        static void Hand(Transform anchor, OVRHand.Hand hand_type)
        {
            var go = new GameObject("OVRHandPrefab");
            go.transform.SetParent(anchor, false);
            go.AddComponent<OVRHand>().HandType = hand_type;
            go.AddComponent<OVRSkeleton>();
            go.AddComponent<SkinnedMeshRenderer>();
        }

        static void Loader(string[] resource_paths)
        {
            var go = new GameObject("SceneLoader");
            go.SetActive(false);        // Unity sets the fields before Awake
            go.AddComponent<SceneLoader>().resourcePaths = resource_paths;
            go.SetActive(true);
        }
    }

    // Unity's EventSystem, with the right controller's pointer.  In a dialog (PopupDialogCanvas), the pointer enters the
    // dialog as the controller's does, at the object: the dialog sends the enter and exit events, shows the hints and
    // knows the controller (most_recent_ctrl); elsewhere the enter and exit events go to the object and its parents.
    // The press goes to the object as the EventSystem sends it (Click).  Used by the start and by the tests.
    public static class Pointer
    {
        static GameObject pointed;              // from "point" to the next point, click or "point -"
        static PopupDialogCanvas canvas;        // the dialog of 'pointed', if any

        static Controller Right => Baroque.GetControllers()[1];

        // where the right controller stays while it points (a menu reads the controller at each frame), else null
        public static Vector3? Held => pointed != null ? Centre(pointed) : (Vector3?)null;

        // an active object by its path, as GameObject.Find does; "name[N]" is the Nth active child of that name (from 1)
        public static GameObject Find(string path)
        {
            List<Transform> found = null;
            foreach (var part in path.Split('/'))
            {
                // Each part is a plain name or "name[N]"; the brackets are only read at the end of
                // the part, and the number is counted from 1.
                var m = Regex.Match(part, @"^(.*)\[(\d+)\]$");
                string name = m.Success ? m.Groups[1].Value : part;
                // The first part is looked for at any depth among all the active objects, the
                // later parts only among the direct children of what the previous part found.
                var named = (found == null ? UnityEngine.Object.FindObjectsOfType<Transform>()
                                           : found.SelectMany(t => Enumerable.Range(0, t.childCount).Select(t.GetChild)))
                            .Where(t => t.name == name && t.gameObject.activeInHierarchy);
                // The Nth is counted over all the matches at this level, not per parent: if two
                // matched parents each have one "Knob", Knob[2] is the second parent's. An N past
                // the count leaves nothing, and the parts after it find nothing either.
                found = (m.Success ? named.Skip(int.Parse(m.Groups[2].Value) - 1).Take(1) : named).ToList();
            }
            // Nothing matched (an empty path included) gives null.
            return found?.FirstOrDefault()?.gameObject;
        }

        static Vector3 Centre(GameObject go)
        {
            // A UI object is pointed at the middle of its rect, not at its pivot: a rect at x -50,
            // width 100, y -10, height 20 is pointed at its local (0, 0).
            if (!(go.transform is RectTransform rtr))
                return go.transform.position;
            var r = rtr.rect;
            return rtr.TransformPoint(new Vector3(r.x + r.width / 2, r.y + r.height / 2, 0f));
        }

        // the pointer onto 'go' (null: away)
        public static void Point(GameObject go)
        {
            // The old object is left before the new one is entered, and 'again' is taken before
            // 'pointed' is replaced.
            var ctrl = Right;
            var go_canvas = go != null ? go.GetComponentInParent<PopupDialogCanvas>() : null;
            // Between two objects of the same dialog there is no Leave; the dialog is entered
            // again and told that the pointer moved.
            if (canvas != null && canvas != go_canvas)
                Safely(() => canvas.Leave(ctrl));
            else if (canvas == null && pointed != null && pointed != go)
                for (var t = pointed.transform; t != null; t = t.parent)
                    Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(new PointerEventData()));
            // Outside a dialog, pointing again at the same object sends no second enter; in a
            // dialog, Enter and MouseMove are sent every time.
            bool again = go != null && go == pointed;
            pointed = go;
            canvas = go_canvas;
            if (go == null)
                return;
            // Frame keeps the right anchor here too, through Held, for as long as the object is
            // pointed.
            ctrl.position = Centre(go);     // until the device moves it again, at the next frame
            if (canvas != null)
                Safely(() => { canvas.Enter(ctrl); canvas.MouseMove(ctrl); });
            else if (!again)
                for (var t = go.transform; t != null; t = t.parent)
                    Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(new PointerEventData()));
        }

        static PointerEventData Data(GameObject go)
        {
            // Outside a dialog the events carry no position.
            if (canvas == null)
                return new PointerEventData { position = Vector2.zero };
            // In a dialog the position is the object's centre in the canvas's own plane.
            Vector3 world = Centre(go), local = canvas.transform.InverseTransformPoint(world);
            return new PopupDialogCanvas.PointerData { ctrl = Right, world_position = world, position = new Vector2(local.x, local.y) };
        }

        // the press: down to the first handler up the hierarchy (else the click's), up to the same, and the click if
        // that one is the first click handler
        public static void Click(GameObject go)
        {
            // Point comes first so that Data sees the object's dialog; Point(null) at the end
            // sends the exit or the Leave.
            Point(go);
            var data = Data(go);
            var pressed = Handler<IPointerDownHandler>(go);
            Execute<IPointerDownHandler>(pressed, h => h.OnPointerDown(data));
            // Without a down handler, the up goes to the click handler.
            pressed ??= Handler<IPointerClickHandler>(go);
            Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            // The click is sent only when the pressed object is also the nearest click handler up
            // the hierarchy.
            if (pressed != null && pressed == Handler<IPointerClickHandler>(go))
                Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
            Point(null);
        }

        // the drag of a slider to 'value', or the choice of a dropdown's option (its text, or its number from 0)
        public static void Set(GameObject go, string value)
        {
            var slider = go.GetComponent<Slider>();
            var dropdown = go.GetComponent<Dropdown>();
            if (slider == null && dropdown == null)
                throw new FormatException("neither a slider nor a dropdown: " + go.name);
            Point(go);
            var data = Data(go);
            var pressed = Handler<IPointerDownHandler>(go);
            Execute<IPointerDownHandler>(pressed, h => h.OnPointerDown(data));
            try
            {
                // A slider that is inactive or not interactable is left as it is, but it still
                // gets the down and the up.
                if (slider != null && slider.IsActive() && slider.IsInteractable())
                {
                    // The parse is inside the try, so a bad number still releases the pointer, and
                    // its FormatException is then reported by Main.
                    float number = float.Parse(value, CultureInfo.InvariantCulture);
                    Safely(() => slider.value = number);        // a listener's exception is logged, as by the EventSystem
                }
                if (dropdown != null && dropdown.IsActive() && dropdown.IsInteractable())
                {
                    // An option's text is matched first, so an option whose text is "2" wins over
                    // the option numbered 2.
                    int option = dropdown.options.FindIndex(o => o.text == value);
                    option = option >= 0 ? option : int.Parse(value);
                    Safely(() => dropdown.value = option);
                }
            }
            finally         // a VALUE that is not a number is reported, and the pointer is released all the same
            {
                Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                Point(null);
            }
        }

        // the system keyboard: the text of the focused input field, then the end of the edit
        public static void Type(string text)
        {
            // The first focused field found takes the text.
            var field = UnityEngine.Object.FindObjectsOfType<InputField>().FirstOrDefault(f => f.isFocused);
            if (field == null)
                throw new FormatException("no input field has the focus (click it first)");
            // The caret goes to the end, then onEndEdit gets the text as the field now holds it.
            field.text = text;
            field.caretPosition = text.Length;
            field.onEndEdit.Invoke(field.text);
        }

        /// <summary>
        /// Handlers that are not Behaviours always count; disabled Behaviours never do.
        /// </summary>
        static T[] Handlers<T>(GameObject go) => go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.enabled).ToArray();

        // the first of 'go' and its parents that handles T
        static GameObject Handler<T>(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Length > 0)
                    return t.gameObject;
            return null;
        }

        static void Execute<T>(GameObject go, Action<T> call)
        {
            // A null object gets nothing, and each handler is called on its own, so one that
            // throws does not stop the others.
            if (go != null)
                foreach (var h in Handlers<T>(go))
                    Safely(() => call(h));
        }

        // as the EventSystem, a handler's exception is logged
        static void Safely(Action call)
        {
            try { call(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    static class Program
    {
        // the tracked poses, set again on each frame's rig (a scene load makes a new rig)
        static readonly Dictionary<string, (Vector3 pos, Quaternion rot)> poses = new Dictionary<string, (Vector3, Quaternion)>
        {
            // The starting poses, in metres: the head at 1.6 m, and the controllers 0.4 m lower,
            // 0.2 m to each side and 0.3 m ahead.
            ["head"] = (new Vector3(0f, 1.6f, 0f), Quaternion.identity),
            ["left"] = (new Vector3(-0.2f, 1.2f, 0.3f), Quaternion.identity),
            ["right"] = (new Vector3(0.2f, 1.2f, 0.3f), Quaternion.identity),
        };

        static readonly Dictionary<string, OVRInput.Button> buttons = new Dictionary<string, OVRInput.Button>
        {
            ["trigger"] = OVRInput.Button.PrimaryIndexTrigger, ["grip"] = OVRInput.Button.PrimaryHandTrigger,
            ["a"] = OVRInput.Button.One, ["b"] = OVRInput.Button.Two, ["menu"] = OVRInput.Button.Start,
            ["stick"] = OVRInput.Button.PrimaryThumbstick,
        };

        // the tracked hands: pinching, and the frame until which the system gesture goes on
        static readonly Dictionary<OVRInput.Controller, bool> pinching = new Dictionary<OVRInput.Controller, bool>
        {
            [OVRInput.Controller.LTouch] = false, [OVRInput.Controller.RTouch] = false,
        };
        static readonly Dictionary<OVRInput.Controller, int> gesture_until = new Dictionary<OVRInput.Controller, int>
        {
            [OVRInput.Controller.LTouch] = 0, [OVRInput.Controller.RTouch] = 0,
        };

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example SCRIPT|- [--data DIR] [--microphone FILE.wav]");
                return 2;
            }
            // Each option is read only after the script's argument (index > 0); -1 means it is
            // absent.
            int data = Array.IndexOf(args, "--data"), microphone = Array.IndexOf(args, "--microphone");
            TextReader script = args[0] == "-" ? Console.In : new StreamReader(args[0]);
            string data_path = data > 0 ? args[data + 1] : Path.Combine(Path.GetTempPath(), "vrsketch-example");
            // Only the temporary folder is deleted, never a folder given with --data.
            if (data < 0 && Directory.Exists(data_path))
                Directory.Delete(data_path, true);      // a fresh start, unless the folder is given
            if (microphone > 0)
                Microphone.SetInputFile(args[microphone + 1]);
            Scenes.Start(data_path);
            // One line is read at a time, so a script on standard input runs as its lines arrive.
            for (string line; (line = script.ReadLine()) != null;)
            {
                var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line.Trim());
                // 'rest' is trimmed at both ends only, so a PATH keeps the spaces inside it.
                try { Do(w, line.Trim().Substring(w[0].Length).Trim()); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
                {
                    Console.WriteLine("  ? " + e.Message);
                }
            }
            PlayerLoop.Quit();
            return 0;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static OVRInput.Controller Hand(string s) =>
            s == "left" ? OVRInput.Controller.LTouch : s == "right" ? OVRInput.Controller.RTouch : throw new FormatException("left or right: " + s);

        static bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException("on or off: " + s);

        // 'rest': the line after the action, as written
        static void Do(string[] w, string rest)
        {
            switch (w[0])
            {
                case "wait":
                    // Each frame takes 1/60 s; N of 0 or less does nothing.
                    for (int i = int.Parse(w[1]); i > 0; i--)
                        Frame();
                    break;
                case "head": case "left": case "right":
                    // Without all three angles the rotation goes back to identity; it does not
                    // keep the previous one.
                    var rot = w.Length >= 7 ? Quaternion.Euler(F(w[4]), F(w[5]), F(w[6])) : Quaternion.identity;
                    poses[w[0]] = (new Vector3(F(w[1]), F(w[2]), F(w[3])), rot);
                    break;
                case "press": case "release":
                    OVRInput.SetButton(buttons[w[2]], Hand(w[1]), w[0] == "press");
                    break;
                case "stick":
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, Hand(w[1]), new Vector2(F(w[2]), F(w[3])));
                    break;
                case "click":
                    Pointer.Click(Find(rest));
                    break;
                case "point":
                    Pointer.Point(rest == "-" ? null : Find(rest));
                    break;
                case "set":
                    // The VALUE is the last word after the last space, so it holds no space; the
                    // PATH is all before it. With no space the PATH is empty, and Find reports it.
                    int cut = rest.LastIndexOf(' ');
                    Pointer.Set(Find(rest.Substring(0, Math.Max(cut, 0)).TrimEnd()), rest.Substring(cut + 1));
                    break;
                case "type":
                    Pointer.Type(rest);
                    break;
                case "hands":
                    // "hands on" disconnects the controllers.
                    OVRInput.SetConnected(OVRInput.Controller.Touch, !On(w[1]));
                    break;
                case "pinch":
                    pinching[Hand(w[1])] = On(w[2]);
                    break;
                case "gesture":
                    // 30 frames of 1/60 s are the half second; Track reads this while
                    // Time.frameCount is below it.
                    gesture_until[Hand(w[1])] = Time.frameCount + 30;
                    break;
                case "show":
                    Show();
                    break;
                default:
                    throw new FormatException("unknown action " + w[0]);
            }
        }

        static GameObject Find(string path) => Pointer.Find(path) ?? throw new FormatException("no active object " + path);

        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        // a frame in real time (the network and the program's threads go at their pace); the device's
        // tracking moves the anchors before the frame's scripts run
        static void Frame()
        {
            // Frame N is due at N*1000/60 ms: frame 120 at 2000 ms, so at 1950 ms on the clock it
            // sleeps 50 ms. A late frame is not skipped. The long keeps N*1000 from overflowing an
            // int after 2,147,484 frames, about ten hours.
            int ahead = (int)(Time.frameCount * 1000L / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0)
                System.Threading.Thread.Sleep(ahead);
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            // There is no rig, or no anchor yet, while a scene is loading.
            if (rig != null && rig.centerEyeAnchor != null)
            {
                rig.centerEyeAnchor.SetPositionAndRotation(poses["head"].pos, poses["head"].rot);
                rig.leftHandAnchor.SetPositionAndRotation(poses["left"].pos, poses["left"].rot);
                // While something is pointed, the right controller stays on its centre; only its
                // rotation comes from the script.
                rig.rightHandAnchor.SetPositionAndRotation(Pointer.Held ?? poses["right"].pos, poses["right"].rot);
                // The hands are posed before the frame runs, so that this frame's scripts see
                // them.
                foreach (var hand in rig.GetComponentsInChildren<OVRHand>())
                    Track(hand, hand.HandType == OVRHand.Hand.HandLeft ? OVRInput.Controller.LTouch : OVRInput.Controller.RTouch);
            }
            PlayerLoop.RunFrame();
        }

        // the bones of a right hand (metres, in the hand's frame: x towards the little finger, y up, z along the fingers):
        // the index points ahead, its tip 12 cm in front of the hand's pose, the other fingers folded; pinching, the
        // index tip meets the thumb's.  The left hand is the mirror image.
        static readonly Vector3[] bones =
        {
            new Vector3(0f, 0f, -0.06f), new Vector3(0f, 0f, -0.12f),                                       // wrist, forearm
            new Vector3(-0.02f, -0.01f, -0.04f), new Vector3(-0.03f, -0.015f, -0.02f),                      // thumb 0-3
            new Vector3(-0.04f, -0.02f, 0f), new Vector3(-0.045f, -0.025f, 0.02f),
            new Vector3(0f, 0f, 0.03f), new Vector3(0f, 0f, 0.065f), new Vector3(0f, 0f, 0.09f),            // index 1-3
            new Vector3(0.02f, 0f, 0.03f), new Vector3(0.02f, -0.02f, 0.045f), new Vector3(0.02f, -0.035f, 0.035f),   // middle 1-3
            new Vector3(0.035f, 0f, 0.025f), new Vector3(0.035f, -0.02f, 0.04f), new Vector3(0.035f, -0.033f, 0.03f), // ring 1-3
            new Vector3(0.04f, 0f, -0.02f), new Vector3(0.05f, 0f, 0.015f),                                 // pinky 0-3
            new Vector3(0.05f, -0.018f, 0.028f), new Vector3(0.05f, -0.03f, 0.02f),
            new Vector3(-0.045f, -0.03f, 0.04f), new Vector3(0f, 0f, 0.12f), new Vector3(0.02f, -0.03f, 0.02f),       // tips
            new Vector3(0.035f, -0.03f, 0.018f), new Vector3(0.05f, -0.03f, 0.01f),
        };
        /// <summary>
        /// While pinching, these replace the index's bones: its tip comes 5 mm from the thumb's tip
        /// in x and in z, level in y, about 7 mm away.
        /// </summary>
        static readonly Dictionary<OVRSkeleton.BoneId, Vector3> pinch_bones = new Dictionary<OVRSkeleton.BoneId, Vector3>
        {
            [OVRSkeleton.BoneId.Hand_Index2] = new Vector3(-0.01f, -0.01f, 0.06f),
            [OVRSkeleton.BoneId.Hand_Index3] = new Vector3(-0.025f, -0.02f, 0.055f),
            [OVRSkeleton.BoneId.Hand_IndexTip] = new Vector3(-0.04f, -0.03f, 0.045f),
        };

        // the device's hand tracking: the fingers of the hand, seen with high confidence
        static void Track(OVRHand hand, OVRInput.Controller side)
        {
            bool pinch = pinching[side];
            // The pinch is reported with high confidence, as the device does when it sees the hand
            // well.
            hand.SetFinger(OVRHand.HandFinger.Index, pinch, OVRHand.TrackingConfidence.High);
            hand.IsPointerPoseValid = true;
            hand.IsSystemGestureInProgress = Time.frameCount < gesture_until[side];
            foreach (var bone in hand.GetComponent<OVRSkeleton>().Bones)
            {
                // 'bones' is indexed by the BoneId's number, so its 24 entries must keep the
                // skeleton's order.
                var p = pinch && pinch_bones.ContainsKey(bone.Id) ? pinch_bones[bone.Id] : bones[(int)bone.Id];
                // The left hand mirrors x.
                bone.Transform.localPosition = side == OVRInput.Controller.LTouch ? new Vector3(-p.x, p.y, p.z) : p;
            }
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        static void Show()
        {
            foreach (var dlg in UnityEngine.Object.FindObjectsOfType<PopupDialog>())
                ShowPanel(dlg.GetComponent<PopupMenu>() != null ? "menu" : "dialog", dlg.transform);
            // the splash screen: the loading panel, the collaboration note, the network speed
            var splash = UnityEngine.Object.FindObjectOfType<SplashScreen>();
            // The splash screen is listed only while one of its texts is not empty.
            if (splash != null && splash.GetComponentsInChildren<Text>().Any(t => !string.IsNullOrEmpty(t.text)))
                Console.WriteLine($"  splash screen: [{Join(splash.GetComponentsInChildren<Text>().Select(t => t.text), " | ")}]");
            foreach (var ctrl in Baroque.GetControllers())
            {
                // The hints go in the order trigger, grip, stick, a, b; Join drops the null ones.
                var hints = ctrl.hints.Select((h, i) => h == null ? null : new[] { "trigger", "grip", "stick", "a", "b" }[i] + ": " + h);
                var texts = ctrl.GetComponentsInChildren<Text>().Select(t => t.text);
                Console.WriteLine($"  controller {(ctrl.index == 0 ? "left" : "right")}: hints [{Join(hints, " | ")}] text [{Join(texts, " | ")}]");
            }
            var tsel = UnityEngine.Object.FindObjectOfType<ToolSelectionUI>();     // none before "Scene 1" is loaded
            var toolbox = tsel != null ? tsel.GetComponentsInChildren<GrayTool>().Select(g => g.toolName).ToArray() : new string[0];
            if (toolbox.Length > 0)
                Console.WriteLine("  tool box: " + string.Join(", ", toolbox) +
                    (tsel.textHint.activeSelf ? "; pointing at " + tsel.textHint.GetComponentInChildren<Text>().text : ""));
            else if (tsel == null || !tsel.tools_activated)
                Console.WriteLine("  tools: not active (they start with a model from SketchUp)");
            else
                foreach (var ctrl in Baroque.GetControllers())
                    Console.WriteLine($"  tool {(ctrl.index == 0 ? "left" : "right")}: {tsel.GetGrayTool(ctrl).toolName}");
            // the other players' headsets (MultiPlayer's ghosts); a name tag shows the texts rendered into its texture
            foreach (var head in UnityEngine.Object.FindObjectsOfType<O_HeadSetAndController>().Where(o => o.bodyAttach != null))
            {
                // A name tag is found by its texture: the dialogs that render into that same
                // texture give the names.
                var tag = head.headSetUserName != null ? head.headSetUserName.GetComponent<Renderer>().sharedMaterial?.mainTexture : null;
                var names = UnityEngine.Object.FindObjectsOfType<BaroqueUI.Dialog>().Where(d => tag != null && d.renderTexture == tag)
                                                                                    .SelectMany(d => d.renderedTexts);
                Console.WriteLine($"  player: head at {V(head.transform.position)}, colour {Hex(head.brighterColorRenderer?.sharedMaterial?.color)}, " +
                                  $"name tag [{Join(names, " | ")}]");
            }
            foreach (var hand in UnityEngine.Object.FindObjectsOfType<O_Hand>())
                Console.WriteLine($"  player's hand: {(hand.isRightHand ? "right" : "left")} at {V(hand.transform.position)}, " +
                                  $"colour {Hex(hand.brighterColorRenderer?.sharedMaterial?.color)}");
            foreach (var stand in UnityEngine.Object.FindObjectsOfType<VRSketchTutorial.TutorialStand>())
                Console.WriteLine($"  tutorial stand at {V(stand.transform.position)}: text [{stand.lessonText?.text}]");
            var notes = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.name.StartsWith("Note Lines ") && f.sharedMesh != null)
                                                                           .Select(f => $"{Polylines(f.sharedMesh)} {Hex(f.GetComponent<Renderer>().sharedMaterial?.color)}");
            if (notes.Any())
                Console.WriteLine("  note lines: " + string.Join(", ", notes));
            foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying))
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  sound: {0} at {1:0.00} s, loudest of the last 0.1 s {2:0.000}",
                                                source.clip.name, source.time, Peak(source)));
            // the fog, and the sky that takes its colour
            if (RenderSettings.fog)
                Console.WriteLine($"  fog: {RenderSettings.fogMode} {Hex(RenderSettings.fogColor)}, sky {Hex(RenderSettings.skybox.GetColor("_Tint"))}");
            // the meshes that the last frame drew with Graphics.DrawMesh*, by material
            var drawn = Graphics.drawnInFrame.GroupBy(d => (d.material?.name, d.instanced)).Select(g =>
                $"{g.Key.name} ({g.Sum(d => d.count)} {(g.Key.instanced ? "instances" : "meshes")})");
            if (drawn.Any())
                Console.WriteLine("  drawn: " + string.Join(", ", drawn));
        }

        static string Hex(Color? c)
        {
            if (c == null)
                return "-";
            // The alpha is dropped: (1, 1, 0, 0.5) prints #FFFF00.
            Color32 c32 = c.Value;
            return $"#{c32.r:X2}{c32.g:X2}{c32.b:X2}";
        }

        static string V(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", p.x, p.y, p.z);

        // the broken lines of a mesh of lines: a line goes on where the previous segment ends
        static int Polylines(Mesh mesh)
        {
            var idx = mesh.subMeshCount > 0 ? mesh.GetIndices(0) : new int[0];
            // A pair of indices is a segment; a new line starts where a segment does not begin at
            // the index that ended the one before. For 0 1, 1 2, 5 6 there are 2 lines. An odd
            // last index is ignored.
            return Enumerable.Range(0, idx.Length / 2).Count(i => i == 0 || idx[2 * i] != idx[2 * i - 1]);
        }

        static float Peak(AudioSource source)
        {
            var clip = source.clip;
            // 0.1 s of sample frames, at most the whole clip, times the channels: 48000 Hz in
            // stereo gives 4800 × 2 = 9600 floats.
            var buffer = new float[Math.Min(clip.frequency / 10, clip.samples) * clip.channels];
            // The window ends at the play position, except within its first 0.1 s, where it starts
            // at 0.
            clip.GetData(buffer, Math.Max(source.timeSamples - buffer.Length / clip.channels, 0));
            // A clip with no samples gives 0.
            return buffer.Select(Math.Abs).DefaultIfEmpty(0f).Max();
        }

        static string Join(IEnumerable<string> items, string sep) => string.Join(sep, items.Where(t => !string.IsNullOrEmpty(t)));

        // the texts, toggles, sliders, fields and (by their parent's path) the buttons of a dialog
        static void ShowPanel(string kind, Transform root)
        {
            var canvas = root.GetComponentInChildren<PopupDialogCanvas>();
            Console.WriteLine($"  {kind} {PathOf(root)}" + (canvas != null ? " at " + V(canvas.transform.position) : ""));
            foreach (var c in root.GetComponentsInChildren<Component>())
            {
                string line = c switch
                {
                    Text t when !string.IsNullOrEmpty(t.text) && t.GetComponentInParent<Selectable>() == null => "text: " + t.text,
                    Toggle t => $"toggle {t.name}: {(t.isOn ? "on" : "off")} {Label(t)}",
                    Slider s => $"slider {s.name}: {s.value}",
                    Dropdown d => $"dropdown {d.name}: {d.captionText?.text}",
                    InputField f => $"input {f.name}: {f.text}",
                    _ => null,
                };
                if (line != null)
                    Console.WriteLine("    " + line);
            }
            // The buttons are grouped by their parent; a label that is only the button's name in
            // quotes is left out.
            foreach (var group in root.GetComponentsInChildren<Button>().GroupBy(b => b.transform.parent))
                Console.WriteLine($"    buttons {PathOf(group.Key)}/: " + string.Join(", ", group.Select(b =>
                    b.name + (Label(b) == "\"" + b.name + "\"" ? "" : " " + Label(b)) + (b.interactable ? "" : " (disabled)"))));
        }

        static string Label(Component c) =>
            string.Join(" ", c.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).Select(t => "\"" + t + "\""));
    }
}
