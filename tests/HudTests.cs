/*
 * Tests the chakra HUD that Engine.Step draws into GUI.drawn. It draws only for the local user's
 * body when that body has a chakra pool. It shows values, a reserve segment, a glow while
 * charging, a hover hint, the form status and a key hint. Drawn filters the recorded elements by
 * kind, Local registers a body as the local user's, and Status gives a body a FormController with
 * a status callback.
 */
using System;
using System.Linq;
using RoR2;
using SurvivorFramework.Forms;
using SurvivorFramework.Ninja;
using UnityEngine;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class HudTests : Scene
    {
        static GUI.Element[] Drawn(string kind) => GUI.drawn.Where(e => e.kind == kind).ToArray();
        static string[] Labels => Drawn("Label").Select(e => e.text).ToArray();
        static CharacterBody Local(CharacterBody b) { LocalUserManager.AddUser(new LocalUser { cachedBody = b }); return b; }
        static Action<GameObject> Status(Func<string> s) => g => g.AddComponent<FormController>().abilityStatus = s;

        [Fact]
        public void ChakraBarShowsValuesReserveGlowHintAndStatus()
        {
            bool key = false;
            var b = Local(Ninja(g =>
            {
                Status(() => "Form: Base")(g);
                var c = g.GetComponent<NinjaChakra>();
                c.hintKey = () => KeyCode.C;
                c.chargeKeyHeld = () => key;
            }));
            Engine.Step();
            // Labels come in order: the chakra value, the status and the key hint. The status
            // label sits at y = 964.
            Assert.Equal(new[] { "Chakra 100/100", "Form: Base", "[C] Charge chakra" }, Labels);
            Assert.Equal(964f, Drawn("Label")[1].rect.y);
            var t = Drawn("Texture");
            // The fill bar spans 280 by 18 at (20, 990), drawn in ChakraBlue.
            Assert.Equal(new Rect(20f, 990f, 280f, 18f), t[1].rect);
            Assert.Equal(NinjaChakra.ChakraBlue, t[1].color);
            // A reserve of 25 shows the maximum as 75. The fill shrinks to 280 × 75 / 100 = 210,
            // and a grey 70-wide reserve segment starts right after it at x = 230.
            Pool(b).reserveProvider = () => 25f;
            Engine.Step();
            Assert.Contains("Chakra 75/75", Labels);
            t = Drawn("Texture");
            Assert.Equal(210f, t[1].rect.width, 3);
            Assert.Equal(new Rect(230f, 990f, 70f, 18f), t[2].rect);
            Assert.Equal(new Color(0.45f, 0.45f, 0.45f, 0.9f), t[2].color);
            Assert.Empty(Drawn("Box"));
            // Holding the charge key adds a box glow, with ChakraBlue blended halfway to white.
            key = true;
            Engine.Step();
            Assert.Equal(Color.Lerp(NinjaChakra.ChakraBlue, Color.white, 0.5f), Assert.Single(Drawn("Box")).color);
            Assert.DoesNotContain("Hold C to charge Chakra", Labels);
            // Hovering over the bar shows the hold hint, which must not overlap any other drawn
            // element.
            Event.current.mousePosition = new Vector2(30f, 1000f);
            Engine.Step();
            var hint = Assert.Single(Drawn("Label"), e => e.text == "Hold C to charge Chakra").rect;
            bool Overlaps(Rect a) => a.x < hint.x + hint.width && hint.x < a.x + a.width && a.y < hint.y + hint.height && hint.y < a.y + a.height;
            Assert.DoesNotContain(GUI.drawn, e => e.text != "Hold C to charge Chakra" && Overlaps(e.rect));
        }

        [Fact]
        public void OnlyTheLocalBodyWithAPoolDrawsAndAFailingStatusIsSkipped()
        {
            // The local body has a status but no chakra pool, so nothing is drawn.
            Local(Body(Status(() => "Form")));
            var b = Ninja(Status(() => throw new Exception("no status")));
            Event.current.mousePosition = new Vector2(30f, 1000f);
            Engine.Step();
            Assert.Empty(GUI.drawn);
            // Once the local body is the ninja, its chakra label is drawn. The throwing status
            // callback is skipped and its error is logged.
            LocalUserManager.GetFirstLocalUser().cachedBody = b;
            Engine.Step();
            Assert.Equal(new[] { "Chakra 100/100" }, Labels);
            Assert.Contains(Debug.lines, l => l.StartsWith("Error") && l.Contains("no status"));
        }

        [Fact]
        public void KeyHintNamesTheChargeKeyForTheLocalNinja()
        {
            // Only the local ninja's key, C, appears in the hint, placed at (1660, 1020) in white.
            // Setting hintKey to null removes the hint without causing errors.
            var b = Local(Ninja(g => g.GetComponent<NinjaChakra>().hintKey = () => KeyCode.C));
            Ninja(g => g.GetComponent<NinjaChakra>().hintKey = () => KeyCode.V);
            Engine.Step();
            var hint = Assert.Single(Drawn("Label"), e => e.text.StartsWith("["));
            Assert.Equal("[C] Charge chakra", hint.text);
            Assert.Equal(new Rect(1660f, 1020f, 240f, 20f), hint.rect);
            Assert.Equal(Color.white, hint.color);
            b.GetComponent<NinjaChakra>().hintKey = null;
            Engine.Step();
            Assert.DoesNotContain(Labels, l => l.StartsWith("["));
            Assert.Empty(Engine.errors);
        }
    }
}
