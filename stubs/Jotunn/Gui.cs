// Stand-in for Jotunn's GUI and icon rendering (GUIManager, RenderManager): UI objects, blank icons.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager s_instance;
        private static GameObject s_front;
        private Font _averiaSerifBold;

        public static GUIManager Instance => s_instance ??= new GUIManager();

        // Headless is a game without a graphics device (a dedicated server started -nographics).
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        // The overlay canvas mods put their UI on; there is none while headless.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (s_front == null && !IsHeadless())
                {
                    s_front = new GameObject("CustomGUIFront", typeof(RectTransform));
                    var canvas = s_front.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 1;
                }
                return s_front;
            }
        }

        public Font AveriaSerifBold => _averiaSerifBold ??= new Font("AveriaSerifLibre-Bold");

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }
    }

    public class RenderManager
    {
        private static RenderManager s_instance;
        public static RenderManager Instance => s_instance ??= new RenderManager();

        private readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128;
            public int Height = 128;
            public float ParticleSimulationTime = 5f;
            public bool UseCache = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        // Nothing is drawn here: the icon is a blank sprite of the asked size, named after the target.
        public Sprite Render(RenderRequest renderRequest)
        {
            var target = renderRequest.Target;
            if (target == null) return null;
            string key = $"{target.name}:{renderRequest.Rotation.eulerAngles}:{renderRequest.Width}x{renderRequest.Height}";
            if (renderRequest.UseCache && _cache.TryGetValue(key, out var cached) && cached != null) return cached;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            var sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            if (renderRequest.UseCache) _cache[key] = sprite;
            return sprite;
        }
    }
}
