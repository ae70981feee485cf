/*
 * These tests check the angel's day through scripted rounds. The angel descends in a beam far from
 * the origin and patrols, dropping threads that expire and fade. Touching a thread or passing
 * under the angel marks a player with a bell and a halo. The angel hunts a marked player, waits
 * beside a covered one, and returns to patrol when the mark ends. Whether and when it comes is
 * decided per landing. Several tests reach private members through Field and Call to check thread
 * budgets, drop placement and target choice directly, without waiting for play to reach them.
 */
using System.Collections.Generic;
using System.Linq;
using AngelColgante.Example;
using UnityEngine;
using Xunit;
using static AngelColgante.Tests.TestRound;

namespace AngelColgante.Tests
{
    /// <summary>The day's angel, Patrol and threads, Marks, Hunt, and their rules.</summary>
    public class DayTests
    {
        /// <summary>
        /// Drops the height so positions compare on the ground plane; for example, (3, 40, 4)
        /// becomes (3, 0, 4).
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void AngelComesDownABeamFarFromTheShipAndPatrols()
        {
            // At 20.1 s after landing there is exactly one beam and the bell is ringing. The angel
            // is more than 45 units from the origin horizontally and stands straight above the
            // beam.
            Game game = Start("land", "wait 20.1");
            GameObject beam = Assert.Single(Named("AngelHazDeLuz"));
            Assert.True(Named("AngelCampana").Single().GetComponent<AudioSource>().isPlaying);
            Assert.True(Flat(Angel.transform.position).magnitude > 45f);
            Assert.Equal(Flat(beam.transform.position), Flat(Angel.transform.position));

            // Just before 13.6 s more, the beam light is between 14000 and 16000. When Patrol
            // begins the angel hangs at 34 plus RingDrop (±0.3), and 3 s later the beam is gone.
            game.Wait(13.6f - 0.1f);
            Assert.InRange(beam.GetComponentInChildren<Light>().intensity, 14000f, 16000f);
            Until(() => Angel.state == AngelEnemy.AngelState.Patrol);
            Assert.InRange(Angel.transform.position.y, 34f + AngelEnemy.RingDrop - 0.3f, 34f + AngelEnemy.RingDrop + 0.3f);
            game.Wait(3f);
            Assert.Empty(Named("AngelHazDeLuz"));
        }

        [Fact]
        public void PatrolDropsThreadsUnderTheAngelThatExpireAndFade()
        {
            Game game = Start();
            Plugin.ThreadLife.Value = 20f;
            game.Play("land");
            Until(() => Game.Threads().Any());
            LineRenderer first = Game.Threads().Single();
            // The first thread stands within 4 units of the angel horizontally and runs from y 0.3
            // up to y 75.
            Assert.True(Vector3.Distance(Flat(first.GetPosition(0)), Flat(Angel.transform.position)) < 4f);
            Assert.Equal(0.3f, first.GetPosition(0).y, 3);
            Assert.Equal(75f, first.GetPosition(1).y, 3);
            float width = first.widthMultiplier;

            // With ThreadLife at 20 s, the width is untouched at 19.5 s, has thinned by 21.5 s,
            // and the thread is destroyed by 24.5 s.
            game.Wait(19.5f);
            Assert.Equal(width, first.widthMultiplier);
            game.Wait(2f);
            Assert.DoesNotContain(first, Game.Threads().Where(t => AngelDirector.ThreadCount > 0 && t.widthMultiplier == width));
            Assert.True(first.widthMultiplier < width);
            game.Wait(3f);
            Assert.True(first == null);

            // Going into orbit clears every thread and removes the angel.
            game.Play("orbit", "wait 0.1");
            Assert.Equal(0, AngelDirector.ThreadCount);
            Assert.Empty(Game.Threads());
            Assert.Null(Angel);
        }

        [Fact]
        public void TouchOrPassingUnderMarksWithABellAndAHaloThatFadesAndEnds()
        {
            Game game = Start("players 2", "land");
            Plugin.MarkSeconds.Value = 20f;
            Until(() => AngelDirector.ThreadCount > 0);
            game.Play("goto 0 thread", "roof 0 on");
            GameObject halo = Assert.Single(Named("AngelHaloJugador"));
            Assert.NotEmpty(Named("AngelCampana"));
            // The halo floats 1.8 + 1.15 = 2.95 units above the player's position (±0.05) and
            // starts at intensity 6.
            Assert.InRange(halo.transform.position.y - game.Local.transform.position.y, 1.8f + 1.15f - 0.05f, 1.8f + 1.15f + 0.05f);
            Light light = halo.GetComponentInChildren<Light>();
            Assert.Equal(6f, light.intensity, 2);

            // About 12.5 s in, the light has faded to near 3. By 20.5 s, past the 20 s
            // MarkSeconds, the halo is gone.
            game.Wait(12.5f - 2 * Game.Step);
            Assert.InRange(light.intensity, 2.8f, 3.2f);
            game.Wait(8f);
            Assert.Empty(Named("AngelHaloJugador"));

            // Passing under the angel marks as well, and that mark ends when the marked player
            // dies.
            game.Play("goto 1 under");
            Assert.Single(Named("AngelHaloJugador"));
            game.Players[1].KillPlayer(Vector3.zero);
            game.Wait(0.1f);
            Assert.Empty(Named("AngelHaloJugador"));
        }

        [Fact]
        public void HuntClosesInWaitsAsideUnderARoofAndReturnsToPatrolWhenTheMarkEnds()
        {
            Game game = Start("land");
            Plugin.MarkSeconds.Value = 30f;
            Until(() => AngelDirector.ThreadCount > 0);
            game.Play("goto 0 thread");
            Assert.Equal(AngelEnemy.AngelState.Hunt, Angel.state);
            // The hang spot is 2.4 + RingDrop above the player. In one second the angel closes 5.5
            // to 6.1 units of that distance.
            Vector3 hangSpot = game.Local.transform.position + Vector3.up * (2.4f + AngelEnemy.RingDrop);
            float before = Vector3.Distance(Angel.transform.position, hangSpot);
            game.Wait(1f);
            Assert.InRange(before - Vector3.Distance(Angel.transform.position, hangSpot), 5.5f, 6.1f);
            Assert.Equal(0, Angel.targetIdx);

            // Under a roof the angel switches to Wait, and after 8 s it hovers 9.5 to 10.5 units
            // from the player horizontally. Removing the roof returns it to Hunt within a second.
            game.Play("roof 0 on", "wait 1");
            Assert.Equal(AngelEnemy.AngelState.Wait, Angel.state);
            game.Wait(8f);
            Assert.InRange(Vector3.Distance(Flat(Angel.transform.position), Flat(game.Local.transform.position)), 9.5f, 10.5f);
            game.Play("roof 0 off", "wait 1");
            Assert.Equal(AngelEnemy.AngelState.Hunt, Angel.state);

            game.Play("roof 0 on");
            List<AngelEnemy.AngelState> seen = new List<AngelEnemy.AngelState>();
            // seen records each state only when it changes from the last one, so the sequence must
            // be exactly Hunt, Wait, Return, Patrol before the 30 s mark runs out.
            Until(() =>
            {
                if (seen.Count == 0 || seen[seen.Count - 1] != Angel.state) seen.Add(Angel.state);
                return Angel.state == AngelEnemy.AngelState.Patrol;
            }, 60f);
            Assert.Equal(new[] { AngelEnemy.AngelState.Hunt, AngelEnemy.AngelState.Wait, AngelEnemy.AngelState.Return, AngelEnemy.AngelState.Patrol }, seen);
        }

        [Theory]
        [InlineData(true, 0f, "Vow", "41 Experimentation", false, true)]
        [InlineData(false, 1f, "", "41 Experimentation", false, true)]
        [InlineData(false, 0f, "", "41 Experimentation", false, false)]
        [InlineData(false, 1f, "vow, ", "41 Experimentation", false, false)]
        [InlineData(false, 1f, " experimentation ,Vow", "41 Experimentation", false, true)]
        [InlineData(true, 1f, "", "71 Gordion", true, null)]
        public void DayIsDecidedOnceALandingByTestModeChanceAndMoons(bool testMode, float chance, string moons, string moon, bool indoor, bool? spawns)
        {
            Game game = Start();
            Plugin.TestMode.Value = testMode;
            Plugin.Chance.Value = chance;
            Plugin.Moons.Value = moons;
            // Spaces in the moon name become underscores for the command, e.g. 41_Experimentation.
            game.Play("moon " + moon.Replace(" ", "_") + (indoor ? " indoor" : ""), "land", "wait 0.1");
            Assert.Equal(spawns != null, (bool)Field(AngelDirector.Instance, "dayDecided"));
            if (spawns != null) Assert.Equal(spawns, (bool)Field(AngelDirector.Instance, "spawnToday"));
        }

        [Fact]
        public void AngelComesAtTheHourInTheWindowAndNotBeforeTenSecondsAfterLanding()
        {
            Game game = Start();
            Plugin.TestMode.Value = false;
            Plugin.Chance.Value = 1f;
            // At hour 12 with Chance 1, the spawn hour is drawn between 14 and 16, so 12 s later
            // the angel still has not come.
            game.Play("land", "hour 12", "wait 0.1");
            float hour = (float)Field(AngelDirector.Instance, "spawnHour");
            Assert.InRange(hour, 14f, 16f);
            game.Wait(12f);
            Assert.Null(Angel);

            // Landing again at hour 17, the angel is still absent at 9.7 s after landing and
            // present by 10.1 s.
            game.Play("orbit", "wait 0.1", "land", "wait 0.1", "hour 17", "wait 9.6");
            Assert.Null(Angel);
            game.Wait(0.4f);
            Assert.NotNull(Angel);
        }

        private static int Budget(AngelEnemy angel)
        {
            // Calls the private ComputeThreadBudget and reads threadTarget back, so option changes
            // show without waiting for the angel to recompute.
            Call(angel, "ComputeThreadBudget");
            return (int)Field(angel, "threadTarget");
        }

        [Fact]
        public void ThreadBudgetFollowsTheNodesAreaWithinMinAndMax()
        {
            Game game = Start("land");
            Until(() => Angel != null);
            // The default nodes give 43. ThreadMax 20 caps the budget at 20. ThreadMin 50 then
            // lifts it to 50 even though the max is lower, so the minimum wins when the two cross.
            Assert.Equal(43, Budget(Angel));
            Plugin.ThreadMax.Value = 20;
            Assert.Equal(20, Budget(Angel));
            Plugin.ThreadMin.Value = 50;
            Assert.Equal(50, Budget(Angel));
            Plugin.ThreadMin.Value = 15;
            Plugin.ThreadMax.Value = 120;
            // This replaces the round's outside nodes with only the first two, and the budget
            // becomes 40 within 15 to 120.
            game.Manager.outsideAINodes = game.Manager.outsideAINodes.Take(2).ToArray();
            Assert.Equal(40, Budget(Angel));
        }

        [Fact]
        public void NoThreadIsDroppedNearTheShipOrOnSteepGround()
        {
            Game game = Start("land");
            Until(() => Angel != null && Angel.state == AngelEnemy.AngelState.Patrol);
            // A 30 × 1 × 30 box at (200, 10, 200), tilted 60 degrees about z, serves as steep
            // ground under the second drop point.
            GameObject slope = new GameObject("Slope");
            slope.transform.position = new Vector3(200f, 10f, 200f);
            slope.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
            slope.AddComponent<BoxCollider>().size = new Vector3(30f, 1f, 30f);
            // Tries five drops from one point and counts the threads added after a step. A point 3
            // units from the origin and one above the slope add none; (-80, 40, 40) adds all five.
            int Drops(Vector3 at)
            {
                int before = AngelDirector.ThreadCount;
                for (int i = 0; i < 5; i++)
                {
                    Angel.transform.position = at;
                    Call(Angel, "TryDropThread");
                }
                game.Wait(Game.Step);
                return AngelDirector.ThreadCount - before;
            }
            Assert.Equal(0, Drops(new Vector3(3f, 40f, 3f)));
            Assert.Equal(0, Drops(new Vector3(200f, 40f, 200f)));
            Assert.Equal(5, Drops(new Vector3(-80f, 40f, 40f)));
        }

        [Fact]
        public void ThreadsLiveAtLeastTenSeconds()
        {
            Game game = Start("land");
            // With ThreadLife at 1 s, the first thread keeps full width at 9.8 s and has begun to
            // thin by 10.2 s.
            Plugin.ThreadLife.Value = 1f;
            Until(() => AngelDirector.ThreadCount > 0);
            LineRenderer first = Game.Threads().Single();
            game.Wait(9.8f);
            Assert.Equal(Plugin.ThreadWidth.Value, first.widthMultiplier);
            game.Wait(0.4f);
            Assert.True(first.widthMultiplier < Plugin.ThreadWidth.Value);
        }

        [Fact]
        public void OnlyABellRefreshesAMark()
        {
            Game game = Start("land");
            // The test keeps reading this same dictionary after each ServerMark, so it relies on
            // ServerMarks returning the live expiry map.
            Dictionary<int, float> marks = ServerMarks();
            AngelDirector.ServerMark(0, Vector3.zero, false, "test");
            float expiry = marks[0];
            game.Wait(1f);
            // A repeat mark without the bell flag leaves the expiry unchanged; one with the flag
            // moves it 1 s later, matching the second waited.
            AngelDirector.ServerMark(0, Vector3.zero, false, "test");
            Assert.Equal(expiry, marks[0]);
            AngelDirector.ServerMark(0, Vector3.zero, true, "test");
            Assert.Equal(expiry + 1f, marks[0], 1);
        }

        [Fact]
        public void TargetIsTheOpenMarkThatEndsFirstThenACoveredOne()
        {
            // Players are at three corners, with player 1 under a roof. Marks are made a second
            // apart in the order 0, 2, 1, so player 0's mark ends first.
            Game game = Start("players 3", "goto 0 50 50", "goto 1 -50 50", "goto 2 50 -50", "roof 1 on");
            AngelDirector.ServerMark(0, Vector3.zero, true, "test");
            game.Wait(1f);
            AngelDirector.ServerMark(2, Vector3.zero, true, "test");
            game.Wait(1f);
            AngelDirector.ServerMark(1, Vector3.zero, true, "test");
            Assert.Equal(0, AngelDirector.ServerChooseTarget(out bool covered));
            Assert.False(covered);
            // Once all three are covered, the first-ending mark, player 0's, is still chosen, now
            // with covered set to true.
            game.Play("roof 0 on", "goto 2 0 50", "roof 2 on", "wait 0.1");
            Assert.Equal(0, AngelDirector.ServerChooseTarget(out covered));
            Assert.True(covered);
        }
    }
}
