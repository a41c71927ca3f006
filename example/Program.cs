// The start: does Unity's part and no more.  It registers the two scenes of the build and loads the first,
// runs the player loop, and plays the user from a script (a file, or "-" for standard input), one action a line:
//   wait N                              N frames of 1/60 s, in real time (the other actions take no time)
//   head|left|right x y z [rx ry rz]    pose of the head or of a controller (the rig's anchors; degrees)
//   press|release left|right BUTTON     trigger, grip, a, b, menu or stick (OVRInput)
//   stick left|right x y                the thumbstick
//   click PATH                          the EventSystem's part: pointer enter, down, up, click, exit on a UI object
//   show                                what the user sees: dialogs, texts on the controllers, the tool, what is drawn
//   # ...                               a comment
// The program's log prints as it goes.  After the script: --data DIR keeps Application.persistentDataPath (the settings)
// in DIR; without it, the program starts fresh in a temporary folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

        static void Rig() => new GameObject("OVRCameraRig").AddComponent<OVRCameraRig>();

        static void Loader(string[] resource_paths)
        {
            var go = new GameObject("SceneLoader");
            go.SetActive(false);        // Unity sets the fields before Awake
            go.AddComponent<SceneLoader>().resourcePaths = resource_paths;
            go.SetActive(true);
        }
    }

    static class Program
    {
        // the tracked poses, set again on each frame's rig (a scene load makes a new rig)
        static readonly Dictionary<string, (Vector3 pos, Quaternion rot)> poses = new Dictionary<string, (Vector3, Quaternion)>
        {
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

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example SCRIPT|- [--data DIR]");
                return 2;
            }
            int data = Array.IndexOf(args, "--data");
            TextReader script = args[0] == "-" ? Console.In : new StreamReader(args[0]);
            string data_path = data > 0 ? args[data + 1] : Path.Combine(Path.GetTempPath(), "vrsketch-example");
            if (data < 0 && Directory.Exists(data_path))
                Directory.Delete(data_path, true);      // a fresh start, unless the folder is given
            Scenes.Start(data_path);
            for (string line; (line = script.ReadLine()) != null;)
            {
                var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line.Trim());
                try { Do(w); }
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

        static void Do(string[] w)
        {
            switch (w[0])
            {
                case "wait":
                    for (int i = int.Parse(w[1]); i > 0; i--)
                        Frame();
                    break;
                case "head": case "left": case "right":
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
                    Click(string.Join(" ", w.Skip(1)));
                    break;
                case "show":
                    Show();
                    break;
                default:
                    throw new FormatException("unknown action " + w[0]);
            }
        }

        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        // a frame in real time (the network and the program's threads go at their pace); the device's
        // tracking moves the anchors before the frame's scripts run
        static void Frame()
        {
            int ahead = (int)(Time.frameCount * 1000L / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0)
                System.Threading.Thread.Sleep(ahead);
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            if (rig != null && rig.centerEyeAnchor != null)
            {
                rig.centerEyeAnchor.SetPositionAndRotation(poses["head"].pos, poses["head"].rot);
                rig.leftHandAnchor.SetPositionAndRotation(poses["left"].pos, poses["left"].rot);
                rig.rightHandAnchor.SetPositionAndRotation(poses["right"].pos, poses["right"].rot);
            }
            PlayerLoop.RunFrame();
        }

        // Unity's EventSystem, for a pointer on the object: each event goes to the first object up the
        // hierarchy that handles it
        static void Click(string path)
        {
            var go = GameObject.Find(path);
            if (go == null)
            {
                Console.WriteLine("  ? no active object " + path);
                return;
            }
            var data = new PointerEventData { position = Vector2.zero };
            Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            Send<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            Send<IPointerUpHandler>(go, h => h.OnPointerUp(data));
            Send<IPointerClickHandler>(go, h => h.OnPointerClick(data));
            Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
        }

        static void Send<T>(GameObject go, Action<T> call)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<T>().Where(h => !(h is Behaviour b) || b.enabled).ToArray();
                if (handlers.Length == 0)
                    continue;
                foreach (var h in handlers)
                {
                    try { call(h); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                return;
            }
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        static void Show()
        {
            foreach (var dlg in UnityEngine.Object.FindObjectsOfType<PopupDialog>())
                ShowPanel(dlg.GetComponent<PopupMenu>() != null ? "menu" : "dialog", dlg.transform);
            foreach (var ctrl in Baroque.GetControllers())
            {
                var hints = ctrl.hints.Select((h, i) => h == null ? null : new[] { "trigger", "grip", "stick", "a", "b" }[i] + ": " + h);
                var texts = ctrl.GetComponentsInChildren<Text>().Select(t => t.text);
                Console.WriteLine($"  controller {(ctrl.index == 0 ? "left" : "right")}: hints [{Join(hints, " | ")}] text [{Join(texts, " | ")}]");
            }
            var tsel = SceneLoader.Get<ToolSelectionUI>();
            var toolbox = tsel.GetComponentsInChildren<GrayTool>().Select(g => g.toolName).ToArray();
            if (toolbox.Length > 0)
                Console.WriteLine("  tool box: " + string.Join(", ", toolbox) +
                    (tsel.textHint.activeSelf ? "; pointing at " + tsel.textHint.GetComponentInChildren<Text>().text : ""));
            else if (!tsel.tools_activated)
                Console.WriteLine("  tools: not active (they start with a model from SketchUp)");
            else
                foreach (var ctrl in Baroque.GetControllers())
                    Console.WriteLine($"  tool {(ctrl.index == 0 ? "left" : "right")}: {tsel.GetGrayTool(ctrl).toolName}");
            // the meshes that the last frame drew with Graphics.DrawMesh*, by material
            var drawn = Graphics.drawnInFrame.GroupBy(d => (d.material?.name, d.instanced)).Select(g =>
                $"{g.Key.name} ({g.Sum(d => d.count)} {(g.Key.instanced ? "instances" : "meshes")})");
            if (drawn.Any())
                Console.WriteLine("  drawn: " + string.Join(", ", drawn));
        }

        static string Join(IEnumerable<string> items, string sep) => string.Join(sep, items.Where(t => !string.IsNullOrEmpty(t)));

        // the texts, toggles, sliders, fields and (by their parent's path) the buttons of a dialog
        static void ShowPanel(string kind, Transform root)
        {
            Console.WriteLine($"  {kind} {PathOf(root)}");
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
            foreach (var group in root.GetComponentsInChildren<Button>().GroupBy(b => b.transform.parent))
                Console.WriteLine($"    buttons {PathOf(group.Key)}/: " + string.Join(", ", group.Select(b =>
                    b.name + (Label(b) == "\"" + b.name + "\"" ? "" : " " + Label(b)) + (b.interactable ? "" : " (disabled)"))));
        }

        static string Label(Component c) =>
            string.Join(" ", c.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).Select(t => "\"" + t + "\""));
    }
}
