/*
 * Builds a second bar under the HUD health bar to show Sett's Grit, by cloning the health bar,
 * stripping its health logic and overlays, and adding two filled images. Create must run first and
 * returns the gauge inactive with no source; the caller assigns source and activates it, and
 * Update does nothing while source is unset. Each frame Update reads current and max Grit, drives
 * the fill and a lagging trail, and writes the numbers, while LateUpdate keeps the bar just below
 * the health bar and sized like its container.
 */
using System.Reflection;
using RoR2;
using RoR2.UI;
using SettMod.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SettMod.UI
{
    public class GritGauge : MonoBehaviour
    {
        /// <summary>
        /// Seconds the trail holds its old value after Grit drops, before it starts sliding down.
        /// </summary>
        public const float trailDelay = 0.4f;
        /// <summary>
        /// Trail slide rate in fill fraction per second; 0.8 means a full-to-empty gap closes in
        /// 1.25 s.
        /// </summary>
        public const float trailSpeed = 0.8f;
        /// <summary>
        /// Vertical gap, in UI units, between the health bar and this gauge; see LateUpdate.
        /// </summary>
        public const float spacing = 4f;
        public const float horizontalOffset = -2f;

        public static readonly Color gritColor = new Color(0.96f, 0.74f, 0.22f, 1f);
        public static readonly Color trailColor = new Color(1f, 0.93f, 0.75f, 0.85f);

        private Image fill;
        private Image trail;
        private TextMeshProUGUI currentText;
        private TextMeshProUGUI maxText;
        private RectTransform rect;
        private RectTransform templateContainer;
        private RectTransform container;
        private SpriteAsNumberManager numbers;

        /// <summary>
        /// -1 differs from any non-negative value, so the first update always writes the numbers.
        /// </summary>
        private int lastCurrent = -1;
        private int lastMax = -1;
        private float trailValue;
        private float trailTimer;

        public GritComponent source { get; set; }

        public static GritGauge Create(HUD hud)
        {
            // Returns null when the HUD or its health bar is missing, so callers must check the
            // result.
            if (!hud || !hud.healthBar) return null;
            HealthBar template = hud.healthBar;
            Sprite trailingSprite = template.style ? template.style.trailingOverHealthBarStyle.sprite : null;

            GameObject holder = new GameObject("SettGritGaugeHolder");
            // The clone is made under an inactive holder so its copied components do not run Awake
            // or OnEnable before they are stripped.
            holder.SetActive(false);
            GameObject root = Object.Instantiate(template.gameObject, holder.transform, false);
            root.name = "SettGritBar";

            HealthBar copied = root.GetComponent<HealthBar>();
            // Falls back to the root's own RectTransform when there is no bar container;
            // LateUpdate then skips copying the container layout.
            RectTransform container = copied && copied.barContainer ? copied.barContainer : root.GetComponent<RectTransform>();
            TextMeshProUGUI currentText = copied ? copied.currentHealthText : null;
            TextMeshProUGUI maxText = copied ? copied.fullHealthText : null;
            SpriteAsNumberManager numbers = root.GetComponentInChildren<SpriteAsNumberManager>(true);

            // Strip every health bar state overlay copied from the template.
            if (copied)
            {
                string[] stateImageFields = {
                    "criticallyHurtImage", "deadImage", "eliteBackdropRectTransform"
                };
                foreach (string fieldName in stateImageFields)
                {
                    // Fields are looked up by name, public or not; a name that is absent or holds
                    // no Component is skipped.
                    FieldInfo field = typeof(HealthBar).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    var component = field != null ? field.GetValue(copied) as Component : null;
                    if (component) component.gameObject.SetActive(false);
                }
                // DestroyImmediate removes the copied HealthBar at once rather than at frame end,
                // so it never updates this copy.
                Object.DestroyImmediate(copied);
            }

            // Also hide shared suffering overlays.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                // The root itself is excluded; only descendants named SharedSufferingRoot are
                // hidden.
                if (child != root.transform && child.name == "SharedSufferingRoot")
                {
                    child.gameObject.SetActive(false);
                }
            }

            if (container)
            {
                // Hides the template's own bar graphics; the Grit images are added to this
                // container afterwards and stay active.
                foreach (Transform child in container)
                {
                    child.gameObject.SetActive(false);
                }
            }

            // Use the template's number rollers and hide the text labels and the slash.
            if (numbers)
            {
                numbers.gameObject.SetActive(true);
                foreach (TextMeshProUGUI text in new[] { currentText, maxText })
                {
                    if (text) text.gameObject.SetActive(false);
                }
                foreach (TextMeshProUGUI text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (text.name == "Slash") text.gameObject.SetActive(false);
                }
            }
            else
            {
                // Without number rollers, show the text labels instead.
                foreach (TextMeshProUGUI text in new[] { currentText, maxText })
                {
                    if (!text) continue;
                    text.gameObject.SetActive(true);
                    text.enabled = true;
                    text.alpha = 1f;
                }
            }

            RectTransform rect = root.GetComponent<RectTransform>();
            // Parented to the template so it moves with the health bar; false keeps the local
            // values set on the clone.
            root.transform.SetParent(template.transform, false);

            LayoutElement layout = root.GetComponent<LayoutElement>();
            if (!layout) layout = root.AddComponent<LayoutElement>();
            // Keeps any layout group on the template from placing it; LateUpdate positions it
            // instead.
            layout.ignoreLayout = true;

            if (rect)
            {
                // Stretches to the template's full rect with zero offsets, so the gauge matches
                // the health bar's size and LateUpdate only needs to shift it.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localRotation = Quaternion.identity;
                rect.localScale = Vector3.one;
            }

            // Only the empty holder is destroyed; the root was already moved off it.
            Object.Destroy(holder);

            GritGauge gauge = root.AddComponent<GritGauge>();
            // The trail is created before the fill, so the fill is drawn on top and the trail
            // shows only where it exceeds the fill.
            gauge.trail = CreateBar(container, "GritTrail", trailingSprite, trailColor);
            gauge.fill = CreateBar(container, "GritFill", trailingSprite, gritColor);
            gauge.currentText = currentText;
            gauge.maxText = maxText;
            gauge.rect = rect;
            gauge.templateContainer = template.barContainer;
            gauge.container = container;
            gauge.numbers = numbers;
            // Returned inactive; nothing shows until the caller activates it.
            root.SetActive(false);
            return gauge;
        }

        private static Image CreateBar(RectTransform container, string name, Sprite sprite, Color color)
        {
            GameObject image = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = image.GetComponent<RectTransform>();
            rect.SetParent(container, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 0.5f);

            Image graph = image.GetComponent<Image>();
            graph.sprite = sprite;
            graph.type = Image.Type.Filled;
            // Fills horizontally from the left edge and starts empty; raycastTarget is off so the
            // bar does not catch pointer input.
            graph.fillMethod = Image.FillMethod.Horizontal;
            graph.fillOrigin = (int)Image.OriginHorizontal.Left;
            graph.fillAmount = 0f;
            graph.color = color;
            graph.raycastTarget = false;
            return graph;
        }

        private static void SetFill(Image bar, float fraction)
        {
            if (!bar) return;
            fraction = Mathf.Clamp01(fraction);
            bar.fillAmount = fraction;
            // Hides the image when the fraction is effectively zero, e.g. 0.0005, instead of
            // drawing a near-zero-width fill.
            bar.enabled = fraction > 0.001f;
        }

        private void LateUpdate()
        {
            if (!rect) return;
            float height = templateContainer ? templateContainer.rect.height : 0f;
            // 24 is used when the template container is missing or not yet laid out.
            if (height <= 0f) height = 24f;
            // With height 24 the gauge sits at (-2, -28): 24 for the bar plus 4 of spacing below
            // it, and 2 to the left.
            rect.anchoredPosition = new Vector2(horizontalOffset, -(height + spacing));

            // Copies the health bar container's anchors, pivot, position and size onto this copy's
            // container every frame so both bars line up; skipped when the container is the root
            // itself.
            if (templateContainer && container && container != rect)
            {
                container.anchorMin = templateContainer.anchorMin;
                container.anchorMax = templateContainer.anchorMax;
                container.pivot = templateContainer.pivot;
                container.anchoredPosition = templateContainer.anchoredPosition;
                container.sizeDelta = templateContainer.sizeDelta;
            }
        }

        private void Update()
        {
            if (!source) return;
            float current = source.GetCurrentGrit();
            float max = source.GetMaxGrit();
            // Fraction filled; a max of zero or less gives 0 instead of dividing by zero.
            float target = max > 0f ? Mathf.Clamp01(current / max) : 0f;

            // A rise, or no change, snaps the trail up and restarts the hold timer. After a drop
            // the trail waits 0.4 s, then slides. Example: from 1 to 0.5 the trail stays at 1 for
            // 0.4 s and reaches 0.5 about 0.625 s later.
            if (target >= trailValue)
            {
                trailValue = target;
                trailTimer = trailDelay;
            }
            else if (trailTimer > 0f)
            {
                trailTimer -= Time.deltaTime;
            }
            else
            {
                trailValue = Mathf.MoveTowards(trailValue, target, trailSpeed * Time.deltaTime);
            }

            SetFill(fill, target);
            SetFill(trail, trailValue);

            // Casting truncates toward zero, so 12.9 Grit shows as 12.
            int currentInt = (int)current;
            int maxInt = (int)max;
            if (numbers)
            {
                // The rollers get both values at once, only when either whole number changed; the
                // early return leaves the text labels untouched.
                if (currentInt != lastCurrent || maxInt != lastMax)
                {
                    lastCurrent = currentInt;
                    lastMax = maxInt;
                    numbers.SetHitPointValues(currentInt, maxInt);
                }
                return;
            }

            // Without rollers each label is rewritten on its own, only when its value changed.
            if (currentText && currentInt != lastCurrent)
            {
                lastCurrent = currentInt;
                currentText.text = currentInt.ToString();
            }
            if (maxText && maxInt != lastMax)
            {
                lastMax = maxInt;
                maxText.text = maxInt.ToString();
            }
        }
    }
}
