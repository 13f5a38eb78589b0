// Stand-in for the Unity engine's assets and 2D parts (textures, sprites, sounds, renderers, colliders,
// Resources), with only the members that the plugin and the game stand-in use.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also accepts JPG data and loads the pixels, resizing the texture;
            // this stub reads only the width and height.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = ReadBigEndian(data, 16);
            tex.height = ReadBigEndian(data, 20);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int at)
        {
            return (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            // Keeps only the texture and rect; pivot, pixelsPerUnit, extrude and meshType are
            // ignored here, while Unity uses them to build the sprite.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class AudioClip : Object
    {
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }

    public class BoxCollider2D : Behaviour
    {
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Game side: ships an asset in a Resources folder under the path.</summary>
        public static void Add(string path, Object asset) { Assets[path] = asset; }

        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return Assets.TryGetValue(path, out asset) ? asset as T : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return GameObject.All.Cast<Object>().Concat(Assets.Values).OfType<T>().Distinct().ToArray();
        }
    }
}

namespace UnityEngine.U2D.Animation
{
    /// <summary>Marks a renderer rigged to a skeleton.</summary>
    public class SpriteSkin : Component
    {
    }
}
