/*
 * These tests run on the game thread through the shared fixture. They set snake, trail or puck
 * state by hand and call Trail.Pick, Snake.CheckForClosed, the judge and FindNearestPuck directly.
 * Trail sizes are static and can be changed by a level file, so the test that loads one resets
 * them in finally to keep the other tests unaffected.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Slither.Tests
{
    /// <summary>The rules the jobs rest on: the bite window, the judge's regions, the nearest puck.</summary>
    [Collection("Game")]
    public class RuleTests
    {
        readonly GameFixture fixture;

        public RuleTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        SlitherGame Game => fixture.Game;

        [Fact]
        public void TrailNearTheHeadDoesNotCloseTheLoop() => fixture.Run(() =>
        {
            fixture.Play(0);
            fixture.Frame(30);
            Snake snake = Game.TheSnake;

            Vector2 head = snake.Position;
            // After 30 frames, trail lies within TailBiteSize of the head, yet being that close
            // does not close the loop or end play.
            Assert.True(snake.Tail.Pick(ref head, snake.TailBiteSize));
            Assert.False(snake.CheckForClosed());
            Assert.Equal(SlitherGame.GameState.Playing, Game.State);

            // 112 units on the ring of 100 segments: the chunk being written again still holds
            // last lap's points past the head, and the line from the head to them is no trail.
            Trail tail = snake.Tail;
            // The trail restarts from the origin with distance 0, so the steps below are counted
            // from a known start.
            snake.Position = Vector2.Zero;
            snake.Distance = 0;
            tail.SetStartingPos(snake);
            // This drives the trail by hand without running frames: 160 steps of 0.35 along +X,
            // then 160 along +Y.
            for (int i = 0; i < 320; i++)
            {
                snake.Velocity = i < 160 ? Vector2.UnitX : Vector2.UnitY;
                snake.Position += snake.Velocity * 0.35f;
                snake.Distance += 0.35f;
                tail.Update(snake);
            }
            Vector3 old = tail.Chunks[tail.CurrentChunk].Points[tail.CurrentSegment + 2];
            // The spot 2 units from the head toward that old point lies on the line between them;
            // Pick with radius 0.5 must find no trail there.
            Vector2 off = snake.Position + 2 * Vector2.Normalize(new Vector2(old.X, old.Y) - snake.Position);
            Assert.False(tail.Pick(ref off, 0.5f));
        });

        [Fact]
        public void LevelFileSizesTheTrail() => fixture.Run(() =>
        {
            string file = "Content/Levels/Trail.xml";
            // A copy of Level1 with the three trail sizes added just before </Level>.
            File.WriteAllText(file, File.ReadAllText("Content/Levels/Level1.xml").Replace("</Level>",
                "<SegmentLength>2</SegmentLength>\n<NumberOfChunks>12</NumberOfChunks>\n<SegmentsPerChunk>12</SegmentsPerChunk>\n</Level>"));
            try
            {
                Game.LoadLevel("Trail");
                Game.State = SlitherGame.GameState.Playing;
                fixture.Frame(75);

                Trail tail = Game.TheSnake.Tail;
                Assert.Equal(12, tail.Chunks.Length);
                // Twelve chunks, and points more than 2 apart, show that the sizes from the file
                // replaced the defaults.
                Assert.True(Vector3.Distance(tail.Chunks[0].Points[1], tail.Chunks[0].Points[2]) > 2);
            }
            finally
            {
                File.Delete(file);
                // The sizes are static, so they go back to 10, 10 and 1 for the other tests, with
                // SegmentLengthSquared kept equal to SegmentLength squared.
                Trail.NumberOfChunks = Trail.SegmentsPerChunk = 10;
                Trail.SegmentLength = Trail.SegmentLengthSquared = 1;
            }
        });

        [Fact]
        public void JudgeScoresPucksByLoopTurnAndAlignment() => fixture.Run(() =>
        {
            var inside = new Vector2(20, 20);
            var outside = new Vector2(36, 6);

            // Both loops start at (20, 32) and are centred near (20, 24.5): turning left from +X
            // goes round counter-clockwise on screen, turning right from -X clockwise.
            fixture.Play(0);
            fixture.Circle(7.5f, true);
            // After a left loop, a good puck inside scores -1 and a bad puck inside scores +1;
            // pucks outside score 0 whatever their alignment.
            Assert.Equal(-1, Score((true, inside)));
            Assert.Equal(1, Score((false, inside)));
            Assert.Equal(0, Score((true, outside), (false, outside)));

            fixture.Play(0);
            // Heading -X and turning right goes round the other way, so the signs flip.
            Game.TheSnake.Direction = -Vector2.UnitX;
            fixture.Circle(7.5f, false);
            Assert.Equal(SlitherGame.GameState.Score, Game.State);
            // 2: the good pucks inside at (20, 20) and (18, 26) count +1 each, and the bad one
            // outside counts nothing.
            Assert.Equal(2, Score((true, inside), (false, outside), (true, new Vector2(18, 26))));
            Assert.Equal(-1, Score((false, inside)));
        });

        [Fact]
        public void NoPuckHasNoNearest() => fixture.Run(() =>
        {
            Game.Pucks.Clear();
            // With an empty list, FindNearestPuck returns -1.
            Assert.Equal(-1, Game.FindNearestPuck());
        });

        /// <summary>
        /// Replaces the game's pucks with the given ones and scores them against the loop that the
        /// last Circle closed.
        /// </summary>
        int Score(params (bool good, Vector2 at)[] pucks)
        {
            Game.Pucks = new List<Puck>();
            foreach (var (good, at) in pucks)
            {
                Game.Pucks.Add(new Puck { Alignment = good, Position = at });
            }
            return Game.Judger.ScoreLevel();
        }
    }
}
