// Stand-in for Unity's textures, sprites and plain scene components (UnityEngine.CoreModule/ImageConversion/Animation/Physics/UI): data only, no rendering.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// This does nothing in this stub; Unity uploads the texture's pixels to the GPU here, and
        /// with makeNoLongerReadable it frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Keeps the PNG's size from its IHDR chunk; pixels are not decoded.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[15] != (byte)'R')
                return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            tex.Apply(false, markNonReadable);
            return true;
        }

        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        /// <summary>
        /// This always returns a zeroed state, with tag hash, normalized time and length all 0,
        /// whatever the layer. Unity reports the layer's actual current state, so code waiting for
        /// an animation to end sees it as just started.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// This uses string.GetHashCode, which on .NET Core changes between runs. The hashes
        /// therefore differ from Unity's, which stay stable, and they must not be stored or
        /// compared across processes.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        /// <summary>
        /// Triggers are ignored here, so no state ever changes, unlike Unity.
        /// </summary>
        public void SetTrigger(string name) { }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 unless internal code changes it; Unity reports
        /// the real window or display size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode mode;
        public Canvas() { if (go != null) FitScreen(); }
        public RenderMode renderMode { get => mode; set { mode = value; FitScreen(); } }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) canvas.FitScreen();
        }

        // A root screen-space canvas covers the screen, as Unity drives its rect.
        void FitScreen()
        {
            if (mode == RenderMode.WorldSpace || !isRootCanvas) return;
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
