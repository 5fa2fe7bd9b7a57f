/*
 * Drives a TestGame through script commands (keys, frames, clicks, pause, presses) and checks what
 * opening the mod's window does to the running game. The checks cover Time.timeScale, the player
 * camera's handler call counters, the cloned pause-menu button, the graphic raycasters and event
 * system, and which GUI events reach a probe behaviour. Each test builds its own TestGame in a
 * using declaration, so it is disposed when the test ends. Static state such as Time.timeScale and
 * PlayerCamera.main is read after the commands have run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>Jobs 11-13: the gameplay freeze, the pause-menu button and the input guards.</summary>
    public class FreezeAndPauseMenuTests
    {
        /// <summary>
        /// Tests take snapshots of this counter before and after running frames, to tell whether
        /// the game's input handling ran in between.
        /// </summary>
        private static int InputCalls => PlayerCamera.main.handleInputCalls;

        [Fact]
        public void OpenWindowFreezesTimeAndGameInputUntilClosedOrUnpaused()
        {
            using var game = new TestGame();
            // A scale other than 1 lets the test tell a restored earlier value (0.5) apart from a
            // plain reset.
            Time.timeScale = 0.5f;
            game.Run("key F4", "frame", "frame");
            // The snapshot is taken once the window has had two frames; three more frames must
            // leave both the input and the dragging counters at this value.
            int frozen = InputCalls;
            game.Run("frame 3");
            Assert.Equal(frozen, InputCalls);
            Assert.Equal(frozen, PlayerCamera.main.handleDraggingCalls);
            Assert.Contains("timeScale=0.0001", game.Run("state"));

            game.Click("experimentHead.png");
            // The "| |" button, reached after clicking a file, lifts the freeze: the scale returns
            // to 0.5 and input runs again, until "▶" sets 0.0001 once more.
            game.Click("| |");
            game.Run("frame 2");
            Assert.Equal(0.5f, Time.timeScale);
            Assert.True(InputCalls > frozen);
            game.Click("▶");
            Assert.Equal(0.0001f, Time.timeScale);

            // After Escape and F4 with frames between them, the scale is back to 0.5, and attacks
            // have been handled more often than the earlier input snapshot plus two.
            game.Run("key Escape", "frame", "key F4", "frame", "frame 2");
            Assert.Equal(0.5f, Time.timeScale);
            Assert.True(PlayerCamera.main.handleAttacksCalls > frozen + 2);
        }

        [Fact]
        public void ClosingOverThePauseMenuLeavesItsTimeScale()
        {
            using var game = new TestGame();
            // Pausing first puts the pause menu's scale of 0.0001 in place; opening and then
            // closing the window over it must leave 0.0001 rather than bring back an earlier
            // value.
            game.Run("pause", "frame", "key F4", "frame", "frame");
            Assert.Equal(0.0001f, Time.timeScale);
            game.Run("key F4", "frame", "frame");
            Assert.Equal(0.0001f, Time.timeScale);
        }

        [Fact]
        public void PauseMenuGetsAnIconButtonOfItsOwnThatOpensTheWindow()
        {
            using var game = new TestGame();
            game.Run("pause", "frame");
            // Single fails if no button, or more than one, is named SpriteCustomizer, so this also
            // checks that the clone is added exactly once.
            GameObject clone = Object.FindObjectsOfType<Button>().Single(b => b.name == "SpriteCustomizer").gameObject;
            Assert.Equal(16, clone.GetComponentsInChildren<Image>().Single(i => i.name == "Icon").sprite.texture.width);
            var tip = clone.GetComponent<UITooltip>();
            Assert.Equal(("Edit Sprite", "Player Customizer", true), (tip.tipName, tip.tipDesc, tip.skipLocale));
            Assert.Equal(Vector3.one.x, clone.transform.localScale.x);
            // The clone is counted in the pause handler's button list, which then holds four
            // buttons.
            Assert.Equal(4, PauseHandler.main.buttons.Count);

            // Pressing the clone opens the window one frame later without logging the Settings
            // action; pressing Settings once the window is closed still logs it.
            Assert.Equal("pressed SpriteCustomizer\n", game.Run("press SpriteCustomizer"));
            game.Run("frame");
            Assert.True(game.Shows("Edit Sprite", "Label"));
            Assert.DoesNotContain("Settings opened", game.Log);

            game.Run("key F4", "frame", "frame", "press Settings");
            Assert.Contains("[Game] Settings opened", game.Log);
        }

        [Fact]
        public void WithoutAnIconTheOnScreenButtonOpensTheWindowWhilePaused()
        {
            // With Icon.png deleted there is no clone to answer a press. Instead, a button
            // labelled sprite, absent before the pause and present after it, opens the window.
            using var game = new TestGame(g => File.Delete(Path.Combine(g.CustomSprites, "Icon.png")));
            game.Run("frame");
            Assert.False(game.Shows("sprite"));
            game.Run("pause", "frame");
            Assert.DoesNotContain("pressed", game.Run("press SpriteCustomizer"));
            game.Click("sprite");
            game.Run("frame");
            Assert.True(game.Shows("Edit Sprite", "Label"));
        }

        [Fact]
        public void WindowOverThePauseMenuTurnsItsRaycastersOffAndBackAsTheyWere()
        {
            using var game = new TestGame();
            // A raycaster that was already off before the window opened must still be off after it
            // closes, so each raycaster gets back its own earlier state rather than all being
            // enabled.
            var spare = new GameObject("Spare").AddComponent<GraphicRaycaster>();
            spare.enabled = false;
            game.Run("pause", "frame", "press SpriteCustomizer", "frame", "frame");
            Assert.Contains("GraphicRaycaster Canvas: disabled", game.Run("state"));
            Assert.Contains("did not reach", game.Run("press Settings"));

            game.Run("key F4", "frame", "frame");
            Assert.Contains("GraphicRaycaster Canvas: enabled", game.Run("state"));
            Assert.False(spare.enabled);
            Assert.Equal("pressed Settings\n", game.Run("press Settings"));
        }

        [Fact]
        public void EventSystemIsBroughtBackAndTheRaycastHelperNeverFails()
        {
            using var game = new TestGame();
            EventSystem system = EventSystem.current;
            // The event system is switched off here and must be on again after one frame.
            system.enabled = false;
            game.Run("frame");
            Assert.Contains("EventSystem EventSystem: enabled", game.Run("state"));

            // Destroy takes effect at the end of the frame, so a frame runs before the raycast
            // helper is called with no event system. It must return an empty list, and the next
            // frame must call the mouse-over handler exactly once more.
            Object.Destroy(system.gameObject);
            game.Run("frame");
            int calls = PlayerCamera.main.handleMouseOverCalls;
            Assert.Empty(UIUtil.GetEventSystemRaycastResults());
            game.Run("frame");
            Assert.Equal(calls + 1, PlayerCamera.main.handleMouseOverCalls);
        }

        /// <summary>
        /// Records the type of each non-repaint GUI event it receives, so a test can see whether a
        /// click arrived as MouseDown and MouseUp or as Used.
        /// </summary>
        [DefaultExecutionOrder(32001)]
        private sealed class ClickProbe : MonoBehaviour
        {
            internal readonly List<EventType> Seen = new List<EventType>();

            private void OnGUI()
            {
                if (Event.current.type != EventType.Repaint)
                    Seen.Add(Event.current.type);
            }
        }

        [Fact]
        public void ClicksOutsideTheModWindowsAreUsedUpWhileOneIsOpen()
        {
            using var game = new TestGame();
            var probe = new GameObject("Probe").AddComponent<ClickProbe>();
            game.Run("click 1500 900", "frame");
            Assert.Equal(new[] { EventType.MouseDown, EventType.MouseUp }, probe.Seen);

            game.Run("key F4", "frame", "frame");
            probe.Seen.Clear();
            // With the window open, a click at 1055,300 still arrives intact. The click at
            // 1500,900, which arrived intact before the window opened, now reaches the probe as
            // two Used events.
            game.Run("click 1055 300", "frame");
            Assert.Equal(new[] { EventType.MouseDown, EventType.MouseUp }, probe.Seen);
            probe.Seen.Clear();
            game.Run("click 1500 900", "frame");
            Assert.Equal(new[] { EventType.Used, EventType.Used }, probe.Seen);
        }
    }
}
