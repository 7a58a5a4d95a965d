using System.Collections.Generic;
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
            Assert.True(snake.Tail.Pick(ref head, snake.TailBiteSize));
            Assert.False(snake.CheckForClosed());
            Assert.Equal(SlitherGame.GameState.Playing, Game.State);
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
            Assert.Equal(-1, Score((true, inside)));
            Assert.Equal(1, Score((false, inside)));
            Assert.Equal(0, Score((true, outside), (false, outside)));

            fixture.Play(0);
            Game.TheSnake.Direction = -Vector2.UnitX;
            fixture.Circle(7.5f, false);
            Assert.Equal(SlitherGame.GameState.Score, Game.State);
            Assert.Equal(2, Score((true, inside), (false, outside), (true, new Vector2(18, 26))));
            Assert.Equal(-1, Score((false, inside)));
        });

        [Fact]
        public void NoPuckHasNoNearest() => fixture.Run(() =>
        {
            Game.Pucks.Clear();
            Assert.Equal(-1, Game.FindNearestPuck());
        });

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
