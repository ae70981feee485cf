/*
 * These tests drive scripted rounds through the TestRound helpers to check the angel's capture. A
 * grab ties three lines one at a time and lifts the player. The carry ends in a deadly fall that
 * hangs the body. Ties can be untied by holding interact or cut with a shovel or knife. Most tests
 * start from Grabbed, which lands a two-player round and steers one player into the angel's reach;
 * they then poll with Until and advance time with Wait before asserting on AngelDirector's
 * carries, threads and halos. Plugin options are static values, so a test sets the ones it relies
 * on, sometimes through Grabbed's configure hook.
 */
using System;
using System.Linq;
using AngelColgante.Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static AngelColgante.Tests.TestRound;

namespace AngelColgante.Tests
{
    /// <summary>Capture, Escape, Sound, and their rules.</summary>
    public class CaptureTests
    {
        /// <summary>A round of two players where the angel has just grabbed the given one.</summary>
        private static Game Grabbed(int player, Action configure = null)
        {
            // configure runs after Start but before land, so options it sets are already in place
            // when the round lands.
            Game game = Start("players 2", "goto 1 -60 -60");
            configure?.Invoke();
            game.Play("land");
            // Player 0 is sent to a thread, so a thread must exist first; player 1 is sent under
            // the angel, so the angel must already be patrolling.
            if (player == 0) Until(() => AngelDirector.ThreadCount > 0);
            else Until(() => Angel != null && Angel.state == AngelEnemy.AngelState.Patrol);
            game.Play(player == 0 ? "goto 0 thread" : "goto 1 under");
            // Allows up to 60 seconds of play for the carry to begin.
            Until(() => AngelDirector.GetCarry(player) != null, 60f);
            return game;
        }

        /// <summary>
        /// Counts the tie lines drawn so far; the grab test expects this count to rise by one per
        /// tie.
        /// </summary>
        private static int TieLines() => Game.TieLines().Count();

        /// <summary>
        /// Returns the attached limb of the player's body while the body is attached to something,
        /// else null; SingleOrDefault throws if two bodies share the id.
        /// </summary>
        private static Transform Hung(int player)
        {
            DeadBodyInfo body = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>().SingleOrDefault(b => b.playerObjectId == player);
            return body != null && body.attachedTo != null ? body.attachedLimb.transform : null;
        }

        [Fact]
        public void GrabTiesThreeThreadsLiftsTheLocalPlayerAndItsFallIsDeadlyAndHangsTheBody()
        {
            Game game = Grabbed(0);
            PlayerControllerB p = game.Local;
            Vector3 start = AngelDirector.GetCarry(0).Start;
            int[] lines = new int[3], health = new int[3];
            // Tie k lands at 0.25 s plus 0.5 s per earlier tie. At Elapsed 0.25 nothing is tied
            // and health is 100; 0.1 s later one line exists and health is 90. The third tie, near
            // 1.25 s, leaves 70.
            for (int k = 0; k < 3; k++)
            {
                Until(() => AngelDirector.GetCarry(0).Elapsed >= 0.25f + k * 0.5f);
                Assert.Equal(k, TieLines());
                Assert.Equal(100 - 10 * k, p.health);
                game.Wait(0.1f);
                lines[k] = TieLines();
                health[k] = p.health;
            }
            Assert.Equal(new[] { 1, 2, 3 }, lines);
            Assert.Equal(new[] { 90, 80, 70 }, health);

            // Five seconds after the last tie's slot, the player has risen straight up by 4.95
            // units (5 × 0.99, ±0.1). The AngelElevacion sound is playing and the listener volume
            // is down to 0.03.
            game.Wait(0.5f + 5f);
            Assert.Equal(start.x, p.transform.position.x, 3);
            Assert.InRange(p.transform.position.y - start.y, 5f * 0.99f - 0.1f, 5f * 0.99f + 0.1f);
            Assert.True(Named("AngelElevacion").Single().GetComponent<AudioSource>().isPlaying);
            Assert.Equal(0.03f, AudioListener.volume, 3);

            // The carry ends within 30 s and the fall kills within 10 s more. The hung neck then
            // sits at y 2, and the listener volume is back to 1.
            Until(() => AngelDirector.GetCarry(0) == null, 30f);
            Until(() => p.isPlayerDead, 10f);
            game.Wait(0.1f);
            Transform neck = Hung(0);
            Assert.Equal("neck", neck.name);
            Assert.Equal(2f, neck.position.y, 2);
            Assert.Equal(1f, AudioListener.volume);

            // Destroying the director also removes the hanging attachment and every AngelSoga
            // object.
            UnityEngine.Object.Destroy(AngelDirector.Instance);
            game.Wait(0.1f);
            Assert.Null(Hung(0));
            Assert.Empty(Named("AngelSoga"));
        }

        [Fact]
        public void TheLocalPlayerCutsDownTheHungBodyOfARemotePlayer()
        {
            Game game = Grabbed(1);
            Until(() => AngelDirector.GetCarry(1) == null, 40f);
            Assert.False(game.Players[1].isPlayerDead);
            // After the carry ends, this goto kills player 1 within 5 s, so its body hangs as in
            // the local case.
            game.Play("goto 1 20 -40 30");
            Until(() => game.Players[1].isPlayerDead, 5f);
            game.Wait(0.1f);
            Assert.NotNull(Hung(1));

            // Interacting with the body detaches it, and within 0.1 s it has started to drop.
            game.Play("look body 1", "press");
            Assert.Null(Hung(1));
            DeadBodyInfo body = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>().Single();
            float y = body.transform.position.y;
            game.Wait(0.1f);
            Assert.True(body.transform.position.y < y);
        }

        [Theory]
        [InlineData(true, 5f, true)]
        [InlineData(true, 16f, false)]
        [InlineData(false, 5f, false)]
        public void ADroppedPlayerWhoDiesWithinFifteenSecondsHangsWhenHangCorpseIsOn(bool hangCorpse, float delay, bool hung)
        {
            // Each row is (HangCorpse, seconds from drop to death, hung). Dying 5 s after the drop
            // hangs the body only with HangCorpse on; 16 s is past the fifteen-second window.
            Game game = Start("players 2");
            Plugin.HangCorpse.Value = hangCorpse;
            // OnGrab and ServerRelease start and end the carry at once, so the delay is counted
            // from this moment.
            AngelDirector.OnGrab(1, 0, game.Players[1].transform.position, 0f);
            AngelDirector.ServerRelease(1, false);
            game.Play("wait " + delay, "goto 1 20 -40 30", "wait 3");
            Assert.True(game.Players[1].isPlayerDead);
            Assert.Equal(hung, Hung(1) != null);
        }

        /// <summary>
        /// The three ties take health to 70. With SafeFall on, the fall after untying costs
        /// nothing; with it off, the fall costs 40 more, leaving 30.
        /// </summary>
        [Theory]
        [InlineData(true, 70)]
        [InlineData(false, 30)]
        public void UntyingEveryTieReleasesThePlayerUnhurtWithNoFallDamageWhenUntied(bool safeFall, int health)
        {
            Game game = Grabbed(0, () => Plugin.SafeFall.Value = safeFall);
            game.Wait(1.8f + 18f);
            // Each tie is freed by looking at it and holding interact for 1.3 s, just over the 1.2
            // s a tie needs according to the progress test.
            for (int k = 0; k < 3; k++) game.Play($"look tie 0 {k}", "hold 1.3");
            Assert.Null(AngelDirector.GetCarry(0));
            Assert.Equal(AngelEnemy.AngelState.Return, Angel.state);
            Until(() => game.Local.thisController.isGrounded, 10f);
            game.Wait(0.1f);
            Assert.Equal(health, game.Local.health);

            // A mark right after release adds no halo, but the same mark 20 s later does, so a
            // freed player is spared from marks for a while under 20 s.
            AngelDirector.ServerMark(0, Vector3.zero, true, "test");
            Assert.Empty(Named("AngelHaloJugador"));
            game.Wait(20f);
            AngelDirector.ServerMark(0, Vector3.zero, true, "test");
            Assert.Single(Named("AngelHaloJugador"));
        }

        [Fact]
        public void UntieProgressHoldsOnTheTieAMomentAndDrainsWhenLetGo()
        {
            Game game = Grabbed(0);
            game.Play("wait 2", "look tie 0 1");
            // Field reads the private array once, and the test reads it again after waiting, so
            // this relies on the director updating that same array in place.
            float[] progress = (float[])Field(AngelDirector.Instance, "untieProg");
            UnityEngine.InputSystem.InputAction interact = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
            // Holding for 0.6 s gives progress 0.6 of the 1.2 s needed, so the HUD fill is 0.6 /
            // 1.2 = 0.5.
            interact.pressed = true;
            game.Wait(0.6f);
            Assert.Equal(0.6f, progress[1], 2);
            Assert.Equal(0.6f / 1.2f, HUDManager.Instance.holdInteractionFillAmount.fillAmount, 2);
            // On release the HUD fill drops to 0 at once, while the stored progress only drains
            // from 0.6 to 0.35 over 0.5 s.
            interact.pressed = false;
            game.Wait(0.5f);
            Assert.Equal(0f, HUDManager.Instance.holdInteractionFillAmount.fillAmount);
            Assert.Equal(0.35f, progress[1], 2);

            // After looking away, untieTarget still holds tie 1 at 0.3 s and is cleared to -1 by
            // 0.5 s.
            game.Local.gameplayCamera.transform.rotation = Quaternion.Euler(80f, 180f, 0f);
            game.Wait(0.3f);
            Assert.Equal(1, (int)Field(AngelDirector.Instance, "untieTarget"));
            game.Wait(0.2f);
            Assert.Equal(-1, (int)Field(AngelDirector.Instance, "untieTarget"));
        }

        [Fact]
        public void TheServerRefusesToUntieATieNotYetAttachedAndASecondGrabReplacesTheFirst()
        {
            Game game = Start("players 2");
            AngelDirector.OnGrab(1, 0, game.Players[1].transform.position, 0f);
            AngelDirector.Carry first = AngelDirector.GetCarry(1);
            game.Wait(0.5f);
            // Half a second after the grab only tie 0 has landed (ties land at 0.25 s, 0.75 s and
            // 1.25 s). So untying tie 2 is refused and untying tie 0 succeeds.
            AngelDirector.ServerOnUntie(1, 2);
            AngelDirector.ServerOnUntie(1, 0);
            Assert.Equal(new[] { true, false, false }, first.Untied);

            LineRenderer line = first.Lines[0];
            // A second grab of the same player makes a new carry and destroys the old carry's
            // lines; line == null relies on Unity's destroyed-object equality.
            AngelDirector.OnGrab(1, 0, game.Players[1].transform.position, 0f);
            game.Wait(Game.Step);
            Assert.NotSame(first, AngelDirector.GetCarry(1));
            Assert.True(line == null);
        }

        [Fact]
        public void ShovelOrKnifeCutsAnotherPlayersTiesAndAFreeThread()
        {
            // With ThreadMin and ThreadMax at 0 the angel adds no threads, so the thread added
            // later is the only one the knife can cut.
            Game game = Grabbed(1, () => Plugin.ThreadMin.Value = Plugin.ThreadMax.Value = 0);
            // 1.5 s lets all three ties land, the last at 1.25 s, before they are cut.
            game.Wait(1.5f);
            game.Play("look tie 1 0", "swing shovel", "look tie 1 1", "swing knife");
            Assert.Equal(new[] { true, true, false }, AngelDirector.GetCarry(1).Untied);
            game.Play("look tie 1 2", "swing shovel");
            Assert.Null(AngelDirector.GetCarry(1));

            AngelDirector.ServerAddThread(new Vector3(30f, 0.3f, 30f), 75f);
            game.Play("look thread", "swing knife");
            Assert.Equal(0, AngelDirector.ThreadCount);
        }

        [Fact]
        public void TeleportingWhileCarriedFreesThePlayerAtTheShip()
        {
            Game game = Grabbed(0);
            // Ten seconds in, all three ties have landed and health is 70. Teleporting keeps that
            // health, ends the carry at the origin, gives back movement and sends the angel to
            // Return.
            game.Wait(10f);
            game.Play("teleport", "wait 3");
            Assert.Null(AngelDirector.GetCarry(0));
            Assert.Equal(Vector3.zero, game.Local.transform.position);
            Assert.Equal(70, game.Local.health);
            Assert.False(game.Local.disableMoveInput);
            Assert.Equal(AngelEnemy.AngelState.Return, Angel.state);
        }

        [Fact]
        public void LoopsCrossFadeWithTheAngelsMoodAndGameAudioStaysWithSilenceWhileLiftedOff()
        {
            Game game = Start("land");
            Plugin.SilenceWhileLifted.Value = false;
            Until(() => AngelDirector.ThreadCount > 0);
            // The two looping sources start fully neutral and with the aggressive loop silent.
            AudioSource[] loops = Angel.gameObject.GetComponents<AudioSource>().Where(s => s.loop).ToArray();
            Assert.Equal(new[] { "neutral1", "agresivo1" }, loops.Select(s => s.clip.name));
            Assert.Equal(new[] { 1f, 0f }, loops.Select(s => s.volume));
            Assert.True(loops.All(s => s.isPlaying));

            // Half a second after the player reaches a thread the mix is near 0.4 and 0.6; once
            // the carry begins it is fully aggressive. Because SilenceWhileLifted is off, the
            // listener volume stays at 1.
            game.Play("goto 0 thread", "wait 0.5");
            Assert.Equal(0.4f, loops[0].volume, 1);
            Assert.Equal(0.6f, loops[1].volume, 1);
            Until(() => AngelDirector.GetCarry(0) != null, 60f);
            game.Wait(5f);
            Assert.Equal(new[] { 0f, 1f }, loops.Select(s => s.volume));
            Assert.Equal(1f, AudioListener.volume);
        }
    }
}
