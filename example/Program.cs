// The example does the Unity player's part: it registers the builders of the app's scenes, starts
// at the Login scene, runs the frame loop, and turns typed lines into input (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UserInterface.Generic;

namespace Example
{
    public static class Program
    {
        const float k_FrameTime = 1 / 30f;
        static readonly HashSet<UserInterface.Dialogs.Dialog> s_Shown = new HashSet<UserInterface.Dialogs.Dialog>();
        static string s_SceneName;

        public static void Main()
        {
            Scenes.Register();
            SceneManager.LoadScene("Login");
            Player.RunUntilIdle();
            PrintNewObjects();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) continue;
                try { Run(line.Trim()); }
                catch (ArgumentException e) { Console.WriteLine("! " + e.Message); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
                Player.RunUntilIdle();
                PrintNewObjects();
            }
            PlayerPrefs.Save();
        }

        public static void Run(string line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => i < words.Length ? words[i] : throw new ArgumentException("missing argument in: " + line);
            float Number(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
            // A path may hold spaces: it is the rest of the line, less the last word where one follows.
            var rest = line.Substring(words[0].Length).Trim();
            string PathBeforeLastWord() => rest.Contains(' ') ? rest.Substring(0, rest.LastIndexOf(' ')) : throw new ArgumentException("missing argument in: " + line);
            string LastWord() => rest.Substring(rest.LastIndexOf(' ') + 1);
            switch (words[0])
            {
                case "type":
                    var field = Find<InputField>(Arg(1));
                    field.text = words.Length > 2 ? words[2] : "";
                    EventSystem.current.SetSelectedGameObject(field.gameObject);
                    break;
                case "key": Input.Press(Key(Arg(1))); break;
                case "hold": Input.Hold(Key(Arg(1))); break;
                case "up": Input.Release(Key(Arg(1))); break;
                case "click": Find<Button>(rest).onClick.Invoke(); break;
                case "toggle": Find<Toggle>(PathBeforeLastWord()).isOn = LastWord() == "on"; break;
                case "select": Find<ListBox>(PathBeforeLastWord()).selectedIndex = int.Parse(LastWord()); break;
                case "mouse": Input.mousePosition = new Vector3(Number(1), Number(2)); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0, Number(1)); break;
                case "pointer":
                    var target = FindObject(rest.Substring(Arg(1).Length).Trim());
                    var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
                    foreach (var handler in target.GetComponents<IPointerDownHandler>()) if (Arg(1) == "down") handler.OnPointerDown(data);
                    foreach (var handler in target.GetComponents<IPointerUpHandler>()) if (Arg(1) == "up") handler.OnPointerUp(data);
                    break;
                case "wait":
                    for (var t = 0f; t < Number(1); t += k_FrameTime) Player.Frame(k_FrameTime);
                    break;
                case "show":
                    var roots = rest.Length > 0 ? new[] { FindObject(rest) } : SceneManager.GetActiveScene().GetRootGameObjects();
                    if (rest.Length > 0) Console.WriteLine("at " + roots[0].transform.position);
                    foreach (var root in roots) Print(root.transform, "");
                    break;
                default: throw new ArgumentException("unknown command: " + words[0]);
            }
        }

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        /// <summary>
        /// An active object by its path of names from a scene root (the newest root of a name
        /// first); "Name[i]" is the i-th active child of that name, counted from 0.
        /// </summary>
        public static GameObject FindObject(string path)
        {
            var parts = path.Trim('/').Split('/');
            var candidates = SceneManager.GetActiveScene().GetRootGameObjects().Select(r => r.transform).Reverse();
            Transform found = null;
            foreach (var part in parts)
            {
                var name = part.Split('[')[0];
                var index = part.Contains('[') ? int.Parse(part.Split('[', ']')[1]) : 0;
                found = candidates.Where(t => t.name.Trim() == name.Trim() && t.gameObject.activeInHierarchy).Skip(index).FirstOrDefault();
                if (found == null) throw new ArgumentException("no active object " + path);
                candidates = found.Cast<Transform>();
            }
            return found.gameObject;
        }

        /// <summary>A control the user can't use (not interactable, or in a blocked group) is refused.</summary>
        static T Find<T>(string path) where T : Component
        {
            var component = FindObject(path).GetComponent<T>() ?? throw new ArgumentException(path + " has no " + typeof(T).Name);
            if (component is Selectable selectable && !selectable.IsInteractable()) throw new ArgumentException(path + " is not interactable");
            return component;
        }

        static void Print(Transform transform, string indent)
        {
            if (!transform.gameObject.activeSelf) return;
            Console.WriteLine(indent + transform.name + Describe(transform.gameObject));
            foreach (Transform child in transform) Print(child, indent + "  ");
        }

        static string Describe(GameObject go)
        {
            var parts = new List<string>();
            foreach (var text in go.GetComponents<Text>()) parts.Add("\"" + text.text.Replace("\n", "\\n") + "\"");
            foreach (var input in go.GetComponents<InputField>()) parts.Add("input \"" + input.text + "\"");
            foreach (var toggle in go.GetComponents<Toggle>()) parts.Add(toggle.isOn ? "on" : "off");
            foreach (var selectable in go.GetComponents<Selectable>()) if (!selectable.IsInteractable()) parts.Add("not interactable");
            foreach (var graphic in go.GetComponents<Graphic>()) if (!graphic.enabled) parts.Add("hidden");
            return parts.Count == 0 ? "" : ": " + string.Join(", ", parts);
        }

        /// <summary>Prints the scene's name when it changed, else each dialog that opened.</summary>
        static void PrintNewObjects()
        {
            var dialogs = SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<UserInterface.Dialogs.Dialog>()).ToList();
            if (SceneManager.GetActiveScene().name != s_SceneName)
            {
                s_SceneName = SceneManager.GetActiveScene().name;
                Console.WriteLine("--- scene " + s_SceneName);
            }
            foreach (var dialog in dialogs.Where(d => !s_Shown.Contains(d))) Print(dialog.transform, "> ");
            s_Shown.Clear();
            s_Shown.UnionWith(dialogs);
        }
    }
}
