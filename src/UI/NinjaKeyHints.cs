/*
 * Draws the chakra charge key hint at the lower right of the screen, and only for the first local
 * user's body. The body-start hook below adds the component once to each body that carries
 * NinjaChakra. OnGUI reads the key from chakra.hintKey every frame.
 */
using RoR2;
using SurvivorFramework.Ninja;
using UnityEngine;

namespace SurvivorFramework.UI
{
    // Key hint for the local player's ninja body: the chakra charge key and what it does.
    public class NinjaKeyHints : MonoBehaviour
    {
        private CharacterBody body;
        private NinjaChakra chakra;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            chakra = GetComponent<NinjaChakra>();
        }

        private void OnGUI()
        {
            // A chakra whose hintKey delegate is left unset gets no hint at all.
            if (!chakra || chakra.hintKey == null || !ResourceHud.IsLocalBody(body)) return;
            GUI.color = Color.white;
            GUI.Label(new Rect(Screen.width - 260f, Screen.height - 60f, 240f, 20f), $"[{chakra.hintKey()}] Charge chakra");
        }

        internal static void InstallHooks()
        {
            CharacterBody.onBodyStartGlobal += b =>
            {
                if (b && b.GetComponent<NinjaChakra>() && !b.GetComponent<NinjaKeyHints>()) b.gameObject.AddComponent<NinjaKeyHints>();
            };
        }
    }
}
