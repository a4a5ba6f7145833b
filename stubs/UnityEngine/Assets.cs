// Stand-in for the Unity engine (not Unity itself): assets and persistence: Resources, JsonUtility,
// PlayerPrefs, textures and sprites, screen capture, and scene loading.
//
// Resources.Load(path) reads <output>/Resources/<path>.json (a .png for a texture or sprite).
// A prefab (GameObject) is an object
//   {"name": "InfoDialog", "active": true, "rect": [x, y, width, height],
//    "components": {"TypeName": {"member": value, ...}, ...}, "children": [ objects like this ]}
// where "rect" is the centre and size in the parent, TypeName a full or short type name, and a
// member a field or property of the component, public or not. A value is JSON of the member's type,
// except that for a UnityEngine.Object member "@Path" names an object of the prefab by its path of
// names from the prefab's root ("@" alone is the root) and gives that object or its component of
// the member's type, while any other string is a resource path; and for a UnityEvent member a list
// of "@Path:Method" adds a call of that method (with the event's argument if it takes one) on the
// component of that object that has it. A settings asset (ScriptableObject) is
// {"member": value, ...} with the same values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Resources
    {
        const BindingFlags k_Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            var key = type.Name + ":" + path;
            if (s_Cache.TryGetValue(key, out var asset)) return asset;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (File.Exists(file + ".json"))
            {
                var json = JObject.Parse(File.ReadAllText(file + ".json"));
                if (type == typeof(GameObject))
                {
                    asset = new GameObject(Path.GetFileName(path), false) { m_Source = json };
                }
                else if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    asset = ScriptableObject.CreateInstance(type);
                    foreach (var member in json.Properties()) Set(asset, member.Name, member.Value, null);
                }
            }
            else if (File.Exists(file + ".png"))
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(file + ".png"));
                asset = type == typeof(Sprite) ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : (Object)texture;
            }
            if (asset != null) asset.name = Path.GetFileName(path);
            return s_Cache[key] = asset;
        }

        internal static GameObject Build(JObject source, Transform parent) => Player.Build(() =>
        {
            var created = new List<(Component, JObject)>();
            var root = Create(source, parent, created);
            foreach (var (component, members) in created)
            {
                foreach (var member in members.Properties()) Set(component, member.Name, member.Value, root.transform);
            }
            return root;
        });

        static GameObject Create(JObject source, Transform parent, List<(Component, JObject)> created)
        {
            var go = new GameObject((string)source["name"]);
            if (parent != null) go.transform.SetParent(parent);
            if (source["active"]?.Value<bool>() == false) go.SetActive(false);
            if (source["rect"] is JArray rect)
            {
                var rectTransform = (RectTransform)go.transform;
                rectTransform.anchoredPosition = new Vector2((float)rect[0], (float)rect[1]);
                rectTransform.sizeDelta = new Vector2((float)rect[2], (float)rect[3]);
            }
            foreach (var component in (source["components"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var type = FindType(component.Name);
                created.Add((type == typeof(RectTransform) ? go.transform : go.AddComponent(type), (JObject)component.Value));
            }
            foreach (JObject child in (source["children"] as JArray) ?? new JArray()) Create(child, go.transform, created);
            return go;
        }

        internal static Type FindType(string name)
        {
            if (s_Types.TryGetValue(name, out var type)) return type;
            type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.FullName == name || (t.Name == name && typeof(Component).IsAssignableFrom(t)));
            return s_Types[name] = type ?? throw new TypeLoadException("No component type " + name);
        }

        internal static void Set(object target, string member, JToken value, Transform root)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(member, k_Members);
                if (field != null)
                {
                    field.SetValue(target, Convert(value, field.FieldType, root, field.GetValue(target)));
                    return;
                }
                var property = type.GetProperty(member, k_Members);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Convert(value, property.PropertyType, root, property.CanRead ? property.GetValue(target) : null));
                    return;
                }
            }
            throw new MissingMemberException(target.GetType().Name, member);
        }

        static object Convert(JToken value, Type type, Transform root, object current)
        {
            if (current == null && typeof(UnityEventBase).IsAssignableFrom(type)) current = Activator.CreateInstance(type);
            if (current is UnityEventBase unityEvent)
            {
                foreach (var call in value.Values<string>())
                {
                    var parts = call.Split(':');
                    var go = Find(root, parts[0]).gameObject;
                    var (component, method) = go.m_Components.SelectMany(c => c.GetType().GetMethods(k_Members & ~BindingFlags.DeclaredOnly).Select(m => (c, m))).First(cm => cm.m.Name == parts[1]);
                    unityEvent.AddCall(component, method);
                }
                return unityEvent;
            }
            if (value.Type == JTokenType.String && typeof(Object).IsAssignableFrom(type))
            {
                var path = (string)value;
                if (!path.StartsWith("@")) return Load(path, type);
                var found = Find(root, path);
                return type == typeof(GameObject) ? found.gameObject : (object)found.gameObject.GetComponent(type);
            }
            if (type.IsArray && value is JArray array)
            {
                var result = Array.CreateInstance(type.GetElementType(), array.Count);
                for (var i = 0; i < array.Count; i++) result.SetValue(Convert(array[i], type.GetElementType(), root, null), i);
                return result;
            }
            return value.ToObject(type, JsonUtility.s_Serializer);
        }

        static Transform Find(Transform root, string path) =>
            path == "@" ? root : root.Find(path.Substring(1)) ?? throw new ArgumentException("No object " + path + " in " + root.name);
    }

    /// <summary>Unity's rules: public and [SerializeField] fields, no properties, callbacks called.</summary>
    public static class JsonUtility
    {
        internal static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };
        internal static readonly JsonSerializer s_Serializer = JsonSerializer.Create(s_Settings);

        public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, s_Settings);

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !typeof(Object).IsAssignableFrom(f.FieldType)));
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                var constructor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                contract.DefaultCreatorNonPublic = false;
                contract.DefaultCreator = () => constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    contract.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }
        }
    }

    /// <summary>Kept in PlayerPrefs.json under Application.persistentDataPath; Save writes it.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Prefs;
        static string s_Path;

        static Dictionary<string, string> Prefs
        {
            get
            {
                var path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (s_Prefs == null || s_Path != path)
                {
                    s_Path = path;
                    s_Prefs = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
                }
                return s_Prefs;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out var value) ? value : defaultValue;
        public static void SetString(string key, string value) => Prefs[key] = value;
        public static void DeleteKey(string key) => Prefs.Remove(key);

        public static void Save()
        {
            var prefs = Prefs;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(s_Path, JsonConvert.SerializeObject(prefs));
        }
    }

    public enum TextureFormat { ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    /// <summary>Pixels are kept bottom row first, as Unity's are.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;

        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_Pixels = new Color[width * height];
        }

        public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) => m_Pixels[y * width + x] = color;
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (var row = 0; row < blockHeight; row++) Array.Copy(m_Pixels, (y + row) * width + x, result, row * blockWidth, blockWidth);
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            m_Pixels = (Color[])colors.Clone();
        }

        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.Resize(image.Width, image.Height);
            for (var y = 0; y < image.Height; y++)
            {
                for (var x = 0; x < image.Width; x++)
                {
                    var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    texture.SetPixel(x, y, new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]));
                }
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D texture) => Encode(texture, (writer, data, stream) => writer.WritePng(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream));
        public static byte[] EncodeToJPG(this Texture2D texture, int quality = 75) => Encode(texture, (writer, data, stream) => writer.WriteJpg(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality));

        static byte[] Encode(Texture2D texture, Action<ImageWriter, byte[], Stream> write)
        {
            var data = new byte[texture.width * texture.height * 4];
            for (var y = 0; y < texture.height; y++)
            {
                for (var x = 0; x < texture.width; x++)
                {
                    Color32 c = texture.GetPixel(x, y);
                    var i = ((texture.height - 1 - y) * texture.width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            }
            var stream = new MemoryStream();
            write(new ImageWriter(), data, stream);
            return stream.ToArray();
        }
    }

    /// <summary>A plain stand-in of a renderer: each active Image fills its screen rect in its colour.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height);
            foreach (var root in Player.s_Roots.ToList()) Draw(root, texture);
            return texture;
        }

        static void Draw(Transform transform, Texture2D texture)
        {
            if (!transform.gameObject.activeSelf) return;
            var image = transform.gameObject.GetComponent<UI.Image>();
            if (image != null && image.enabled && image.color.a > 0)
            {
                var rect = ((RectTransform)transform).rect;
                var corners = new Vector2[] { rect.min, new Vector2(rect.xMin, rect.yMax), rect.max, new Vector2(rect.xMax, rect.yMin) }
                    .Select(c => (Vector2)transform.TransformPoint(c)).ToArray();
                var min = new Vector2(corners.Min(c => c.x), corners.Min(c => c.y));
                var max = new Vector2(corners.Max(c => c.x), corners.Max(c => c.y));
                for (var y = Math.Max(0, (int)min.y); y < Math.Min(texture.height, (int)Math.Ceiling(max.y)); y++)
                {
                    for (var x = Math.Max(0, (int)min.x); x < Math.Min(texture.width, (int)Math.Ceiling(max.x)); x++)
                    {
                        if (Inside(corners, new Vector2(x + 0.5f, y + 0.5f))) texture.SetPixel(x, y, image.color);
                    }
                }
            }
            foreach (Transform child in transform) Draw(child, texture);
        }

        static bool Inside(Vector2[] quad, Vector2 p)
        {
            bool positive = false, negative = false;
            for (var i = 0; i < quad.Length; i++)
            {
                var a = quad[i];
                var b = quad[(i + 1) % quad.Length];
                var cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                positive |= cross > 0;
                negative |= cross < 0;
            }
            return !(positive && negative);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public GameObject[] GetRootGameObjects() => Player.s_Roots.Select(t => t.gameObject).Where(g => !g.m_Persistent).ToArray();
    }

    /// <summary>A scene is built by the code registered for its name (the stand-in has no scene files).</summary>
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static string s_Active, s_Pending;

        public static void RegisterScene(string sceneName, Action build) => s_Builders[sceneName] = build;

        /// <summary>Loads at the end of the frame: the scene's objects go, then the new scene is built.</summary>
        public static void LoadScene(string sceneName) => s_Pending = sceneName;

        public static Scene GetActiveScene() => new Scene { name = s_Active };

        internal static void LoadPending()
        {
            if (s_Pending == null) return;
            s_Active = s_Pending;
            s_Pending = null;
            foreach (var root in GetActiveScene().GetRootGameObjects()) Player.DestroyNow(root);
            Player.Build(() => { s_Builders[s_Active](); return 0; });
        }
    }
}
