/*
 * Three Unity components that draw tier effects, with colors taken from
 * PotentialDraughtPlugin.GetPotentialGlowColor. PotentialItemIconGlow builds a UI background and
 * three nested four-sided rings over an item icon, and pulses the rings every frame while quality
 * is 5 or more. PotentialRainbowGlowController re-tints particles through the plugin and can push
 * an emission color into child renderer materials, at most every 0.05 s.
 * ArmorElectricArcController keeps 20 line renderers and reshapes them into random three-point
 * sparks at random short intervals.
 */
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PotentialDraught
{
    internal sealed class PotentialItemIconGlow : MonoBehaviour
    {
        private const string GlowFrameName = "PotentialDraught_SlotGlow";
        private GameObject _glowFrame;
        private Image _tierBackground;
        private Image[] _outerRing;
        private Image[] _middleRing;
        private Image[] _innerRing;
        private int _quality;

        internal void Configure(int quality)
        {
            // Skips work when the quality is unchanged and either nothing needs showing (below 5)
            // or the frame already exists. With the default _quality of 0, a first Configure(0)
            // returns here at once.
            if (_quality == quality && (quality < 5 || _glowFrame != null))
                return;

            _quality = quality;
            // Below tier 5 the objects are only deactivated, not destroyed, so a later higher
            // quality reuses them.
            if (quality < 5)
            {
                SetEnabled(false);
                return;
            }

            EnsureGlowFrame();
            SetEnabled(true);
            ApplyColor();
        }

        /// <summary>
        /// The pulse depends on time, so colors must be recomputed every frame while the glow is
        /// shown.
        /// </summary>
        private void Update()
        {
            if (_quality < 5)
                return;

            ApplyColor();
        }

        private void EnsureGlowFrame()
        {
            if (_glowFrame != null)
                return;

            // The frame stretches over the whole parent with zero offsets. As last sibling it
            // draws above the icon's other children.
            _glowFrame = new GameObject(GlowFrameName, typeof(RectTransform));
            _glowFrame.transform.SetParent(transform, false);
            var frameRect = (RectTransform)_glowFrame.transform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frameRect.SetAsLastSibling();

            // The background is parented to the slot itself, not to the frame, so SetEnabled
            // toggles it separately. As first sibling with a 3-unit inset on every edge, it sits
            // behind the icon.
            var background = new GameObject("TierBackground", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(transform, false);
            var backgroundRect = (RectTransform)background.transform;
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = new Vector2(3f, 3f);
            backgroundRect.offsetMax = new Vector2(-3f, -3f);
            backgroundRect.SetAsFirstSibling();
            _tierBackground = background.GetComponent<Image>();
            _tierBackground.raycastTarget = false;

            // Outer ring: inset 1, thickness 7. Middle ring: inset 2, thickness 4. Inner ring:
            // inset 2.5, thickness 1.5. Each ring is four Images, built in the order top, bottom,
            // left, right.
            _outerRing = CreateRing(frameRect, "Outer", 1f, 7f);
            _middleRing = CreateRing(frameRect, "Middle", 2f, 4f);
            _innerRing = CreateRing(frameRect, "Inner", 2.5f, 1.5f);
        }

        private static Image[] CreateRing(RectTransform parent, string name, float inset, float thickness)
        {
            return new[]
            {
                CreateSide(parent, name + "Top", 0, inset, thickness),
                CreateSide(parent, name + "Bottom", 1, inset, thickness),
                CreateSide(parent, name + "Left", 2, inset, thickness),
                CreateSide(parent, name + "Right", 3, inset, thickness)
            };
        }

        /// <summary>
        /// Side codes: 0 top, 1 bottom, 2 left, 3 right. Example: top with inset 2 and thickness 4
        /// is anchored to the top edge with pivot y 1. It is moved down 2, spans the parent width
        /// minus 4, and is 4 tall.
        /// </summary>
        private static Image CreateSide(RectTransform parent, string name, int side, float inset, float thickness)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;

            if (side == 0 || side == 1)
            {
                float y = side == 0 ? 1f : 0f;
                rect.anchorMin = new Vector2(0f, y);
                rect.anchorMax = new Vector2(1f, y);
                rect.pivot = new Vector2(0.5f, y);
                rect.anchoredPosition = new Vector2(0f, side == 0 ? -inset : inset);
                rect.sizeDelta = new Vector2(-inset * 2f, thickness);
            }
            else
            {
                float x = side == 2 ? 0f : 1f;
                rect.anchorMin = new Vector2(x, 0f);
                rect.anchorMax = new Vector2(x, 1f);
                rect.pivot = new Vector2(x, 0.5f);
                rect.anchoredPosition = new Vector2(side == 2 ? inset : -inset, 0f);
                rect.sizeDelta = new Vector2(thickness, -inset * 2f);
            }

            var image = go.GetComponent<Image>();
            // Decorations are not raycast targets, so UI clicks on the slot pass through them.
            image.raycastTarget = false;
            return image;
        }

        private void SetEnabled(bool value)
        {
            if (_glowFrame != null)
                _glowFrame.SetActive(value);
            if (_tierBackground != null)
                _tierBackground.gameObject.SetActive(value);
        }

        private void ApplyColor()
        {
            // Returns until EnsureGlowFrame has built the objects.
            if (_tierBackground == null || _outerRing == null || _middleRing == null || _innerRing == null)
                return;

            var baseColor = PotentialDraughtPlugin.GetPotentialGlowColor(_quality);
            // Maps the sine into 0..1 with a period of about 1.96 s. unscaledTime keeps the pulse
            // running when timeScale is 0. At pulse 0.5 the inner ring alpha is Lerp(0.48, 0.95,
            // 0.5) = 0.715.
            float pulse = (Mathf.Sin(Time.unscaledTime * 3.2f) + 1f) * 0.5f;

            var bgColor = baseColor;
            // The background is forced opaque whatever alpha the tier color carries.
            bgColor.a = 1f;
            _tierBackground.color = bgColor;

            SetRingColor(_outerRing, baseColor, Mathf.Lerp(0.08f, 0.25f, pulse));
            SetRingColor(_middleRing, baseColor, Mathf.Lerp(0.16f, 0.50f, pulse));
            SetRingColor(_innerRing, baseColor, Mathf.Lerp(0.48f, 0.95f, pulse));
        }

        private static void SetRingColor(Image[] ring, Color color, float alpha)
        {
            // Color is a struct passed by value, so setting alpha here does not change the
            // caller's copy.
            color.a = alpha;
            foreach (var image in ring)
            {
                if (image != null)
                    image.color = color;
            }
        }
    }

    internal sealed class PotentialRainbowGlowController : MonoBehaviour
    {
        private const float RefreshInterval = 0.05f;
        private bool _animateSurface;
        private float _nextRefresh;

        internal void Configure(bool animateSurface)
        {
            _animateSurface = animateSurface;
            _nextRefresh = 0f;
            ApplyColor();
        }

        private void Update()
        {
            // Uses scaled Time.time, so refreshes stop while the game is paused.
            if (Time.time < _nextRefresh)
                return;

            ApplyColor();
        }

        private void ApplyColor()
        {
            _nextRefresh = Time.time + RefreshInterval;
            PotentialDraughtPlugin.RefreshRainbowParticleColors(gameObject);

            if (!_animateSurface)
                return;

            // Multiplying a Color by a float also scales alpha, so alpha is reset to 1 afterwards.
            Color emissionColor = PotentialDraughtPlugin.GetPotentialGlowColor(30) * 0.54f;
            emissionColor.a = 1f;
            // The true argument includes inactive children, so their materials are tinted as well.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                bool isSurfaceGlow = renderer.gameObject.name.StartsWith(
                    PotentialDraughtPlugin.SurfaceGlowPrefix);
                // Reading renderer.materials gives this renderer its own material instances, so
                // the edits do not reach shared materials.
                foreach (var material in renderer.materials)
                {
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // The _EMISSION keyword is switched on so shaders that gate emission on it
                        // actually show the color.
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", emissionColor);
                    }
                    else if (material.HasProperty("_EmissiveColor"))
                    {
                        material.SetColor("_EmissiveColor", emissionColor);
                    }

                    // Only objects whose name starts with the surface-glow prefix also get a
                    // translucent tint at alpha 0.28.
                    if (isSurfaceGlow)
                    {
                        var tintColor = emissionColor;
                        tintColor.a = 0.28f;
                        if (material.HasProperty("_TintColor"))
                            material.SetColor("_TintColor", tintColor);
                        if (material.HasProperty("_Color"))
                            material.SetColor("_Color", tintColor);
                    }
                }
            }
        }
    }

    internal sealed class ArmorElectricArcController : MonoBehaviour
    {
        /// <summary>
        /// Arcs start 0.006 local units wide and taper to 35% of that at the end.
        /// </summary>
        private const int ArcCount = 20;
        private const float ArcWidth = 0.006f;
        private readonly LineRenderer[] _arcs = new LineRenderer[ArcCount];
        private float _nextRefresh;
        private Color _color = Color.white;
        private Vector3 _areaScale = Vector3.one * 0.28f;
        /// <summary>
        /// Static, so every controller shares one material, created on first use.
        /// </summary>
        private static Material _lineMaterial;

        internal void Configure(Color color, Vector3 areaScale)
        {
            _color = color;
            _color.a = 1f;
            _areaScale = areaScale;
            EnsureArcs();
            ApplyColor();
            RefreshArcs();
        }

        private void Update()
        {
            if (Time.time < _nextRefresh)
                return;

            RefreshArcs();
        }

        private static Material GetLineMaterial()
        {
            if (_lineMaterial != null)
                return _lineMaterial;

            // If none of the three shaders is found, null is returned and nothing is cached, so a
            // later call tries again.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("UI/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Transparent");
            if (shader == null)
                return null;

            // Queue 3100 comes after the default transparent queue of 3000, so arcs draw after
            // ordinary transparent objects.
            _lineMaterial = new Material(shader)
            {
                name = "PotentialDraught_ElectricArcMaterial",
                renderQueue = 3100
            };

            if (_lineMaterial.HasProperty("_Color"))
                _lineMaterial.SetColor("_Color", Color.white);

            return _lineMaterial;
        }

        /// <summary>
        /// Only empty slots are filled, so repeated Configure calls keep the same 20 arcs without
        /// adding more.
        /// </summary>
        private void EnsureArcs()
        {
            var material = GetLineMaterial();

            for (int i = 0; i < _arcs.Length; i++)
            {
                if (_arcs[i] != null)
                    continue;

                var arcObject = new GameObject("Arc_" + i);
                arcObject.transform.SetParent(transform, false);

                var arc = arcObject.AddComponent<LineRenderer>();
                // Local-space points make the arcs move with this transform.
                arc.useWorldSpace = false;
                arc.positionCount = 3;
                arc.startWidth = ArcWidth;
                arc.endWidth = ArcWidth * 0.35f;
                arc.numCapVertices = 0;
                arc.numCornerVertices = 0;
                arc.textureMode = LineTextureMode.Stretch;
                arc.alignment = LineAlignment.View;
                arc.sharedMaterial = material;
                _arcs[i] = arc;
            }
        }

        private void ApplyColor()
        {
            // Each arc fades from the opaque color at its start to alpha 0.15 at its end.
            Color bright = _color;
            Color fade = _color;
            fade.a = 0.15f;

            foreach (var arc in _arcs)
            {
                if (arc == null)
                    continue;

                arc.startColor = bright;
                arc.endColor = fade;
            }
        }

        private void RefreshArcs()
        {
            // A random delay of 0.07 to 0.13 s before the next reshape makes the flicker
            // irregular.
            _nextRefresh = Time.time + Random.Range(0.07f, 0.13f);

            foreach (var arc in _arcs)
            {
                if (arc == null)
                    continue;

                // Start points lie inside a box of plus or minus _areaScale on each axis, 0.28 by
                // default. The arc then runs 0.035 to 0.085 in a random direction. Its midpoint is
                // pushed up to 0.012 off the straight line to form a kink.
                Vector3 start = new Vector3(Random.Range(-_areaScale.x, _areaScale.x),
                                            Random.Range(-_areaScale.y, _areaScale.y),
                                            Random.Range(-_areaScale.z, _areaScale.z));
                Vector3 dir = Random.onUnitSphere;
                float len = Random.Range(0.035f, 0.085f);
                Vector3 end = start + dir * len;
                Vector3 middle = Vector3.Lerp(start, end, 0.5f) + Random.insideUnitSphere * 0.012f;

                arc.SetPosition(0, start);
                arc.SetPosition(1, middle);
                arc.SetPosition(2, end);
                // About 18% of arcs are hidden on each refresh, so the visible set changes.
                arc.enabled = Random.value > 0.18f;
            }
        }
    }
}
