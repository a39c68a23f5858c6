// Stand-in for Jotunn (the Valheim modding library): its plug-in class, the portrait renderer and image loading.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Managers
{
    public class RenderManager
    {
        static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();
        // Stand-in only: how many sprites Render has drawn.
        public static int RenderCount;

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float DistanceMultiplier { get; set; } = 1f;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; } = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        // Draws a figure of opaque pixels on a transparent ground; its colour and shape come from the
        // prefab's name. Refuses a target with nothing to show (no component beside its transforms).
        public Sprite Render(RenderRequest request)
        {
            var target = request.Target;
            if (!target || target.GetComponentsInChildren<Component>(true).All(c => c is Transform) || request.Width <= 0 || request.Height <= 0) return null;
            RenderCount++;
            uint hash = 2166136261;
            foreach (char ch in target.name) hash = (hash ^ ch) * 16777619;
            int w = request.Width, h = request.Height;
            var colour = new Color32((byte)(hash >> 24), (byte)(hash >> 16), (byte)(hash >> 8), 255);
            float rx = w * (0.2f + (hash & 15) / 60f), ry = h * (0.2f + ((hash >> 4) & 15) / 60f);
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + 0.5f - w / 2f) / rx, dy = (y + 0.5f - h / 2f) / ry;
                    if (dx * dx + dy * dy <= 1f) pixels[y * w + x] = colour;
                }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = target.name };
            texture.SetPixels32(pixels); texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        }

        static List<Type> GetTopolocialSort(Transform transform) => transform.GetComponents<Component>().Select(c => c.GetType()).ToList();
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => ImageConversion.LoadImage(texture, data);
    }
}
