/*
 * Stacks bars upward from 90 px above the bottom of the screen, one for each ResourcePool on the
 * body in GetComponents order, and puts the form status line above the last bar. The start hook
 * below attaches the component once to every body that has a pool. Each OnGUI checks that the body
 * belongs to the first local user. It reads the pool values fresh and calls the host-supplied
 * delegates for glow, hint key and status. A status delegate that throws is logged and only drops
 * the status line.
 */
using System;
using RoR2;
using SurvivorFramework.Forms;
using SurvivorFramework.Ninja;
using SurvivorFramework.Resources;
using UnityEngine;

namespace SurvivorFramework.UI
{
    // Resource bars for the local player's body, drawn with Unity's immediate-mode GUI: one bar per
    // ResourcePool with its name, current / usable max, the reserved part, its colour and its glow, the
    // charge hint while the chakra bar is hovered, and the form controller's status line.
    public class ResourceHud : MonoBehaviour
    {
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color ReservedColor = new Color(0.45f, 0.45f, 0.45f, 0.9f);
        private CharacterBody body;

        private void Awake() => body = GetComponent<CharacterBody>();

        internal static bool IsLocalBody(CharacterBody body)
        {
            var user = LocalUserManager.GetFirstLocalUser();
            // Only the first local user counts. A body that is destroyed or unset fails Unity's
            // null check here.
            return body && user != null && user.cachedBody == body;
        }

        private void OnGUI()
        {
            if (!IsLocalBody(body)) return;
            var chakra = GetComponent<NinjaChakra>();
            float y = Screen.height - 90f;
            foreach (var pool in GetComponents<ResourcePool>())
            {
                var bar = new Rect(20f, y, 280f, 18f);
                float max = pool.max;
                GUI.color = Back;
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                if (pool.glowProvider != null && pool.glowProvider())
                {
                    GUI.color = Color.Lerp(pool.barColor, Color.white, 0.5f);
                    GUI.Box(new Rect(bar.x - 3f, bar.y - 3f, bar.width + 6f, bar.height + 6f), "glow");
                }
                if (max > 0f)
                {
                    GUI.color = pool.barColor;
                    // The fill width is the current share of max: 50 of 100 fills 140 of the 280
                    // px. The max > 0 check above keeps a zero max from dividing by zero.
                    GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * pool.current / max, bar.height), Texture2D.whiteTexture);
                    if (pool.reserved > 0f)
                    {
                        GUI.color = ReservedColor;
                        // The grey part starts where the usable max ends. With max 100, usableMax
                        // 80 and reserved 20, it covers 224 to 280 px of the bar.
                        GUI.DrawTexture(new Rect(bar.x + bar.width * pool.usableMax / max, bar.y, bar.width * pool.reserved / max, bar.height), Texture2D.whiteTexture);
                    }
                }
                GUI.color = Color.white;
                GUI.Label(bar, $"{pool.displayName} {pool.current:0}/{pool.usableMax:0}");
                // The hint belongs only to the pool that is the chakra's own pool, and shows only
                // while the mouse is inside that bar's rectangle.
                if (chakra && chakra.chakra == pool && chakra.hintKey != null && bar.Contains(Event.current.mousePosition))
                    GUI.Label(new Rect(bar.x + bar.width + 8f, bar.y, 320f, 20f), $"Hold {chakra.hintKey()} to charge {pool.displayName}");
                // Bars are 18 px tall with an 8 px gap, so the second bar starts at Screen.height
                // − 116.
                y -= 26f;
            }

            var forms = GetComponent<FormController>();
            if (!forms || forms.abilityStatus == null) return;
            string status;
            try { status = forms.abilityStatus(); }
            catch (Exception e) { Debug.LogError("[SurvivorFramework] HUD status: " + e); return; }
            if (!string.IsNullOrEmpty(status)) GUI.Label(new Rect(20f, y, 400f, 20f), status);
        }

        internal static void InstallHooks()
        {
            // Only bodies with a pool get a HUD.
            CharacterBody.onBodyStartGlobal += b =>
            {
                if (b && b.GetComponent<ResourcePool>() && !b.GetComponent<ResourceHud>()) b.gameObject.AddComponent<ResourceHud>();
            };
        }
    }
}
