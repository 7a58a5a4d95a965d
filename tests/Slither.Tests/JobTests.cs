/*
 * Each test drives the shared game on its own thread through the fixture. It sets a level and a
 * state directly, presses buttons with fixture.Release, moves on by whole frames with Frame or
 * Wait, and then asserts on the game's public fields. All classes in the "Game" collection share
 * one SlitherGame, so each test sets up the level or state it needs instead of relying on what an
 * earlier test left behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using State = Slither.SlitherGame.GameState;

namespace Slither.Tests
{
    /// <summary>One test a job of the game, driven frame by frame through SlitherGame.Update.</summary>
    [Collection("Game")]
    public class JobTests
    {
        /// <summary>
        /// xUnit passes this same instance to every test class in the "Game" collection.
        /// </summary>
        readonly GameFixture fixture;

        public JobTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Read through the fixture each time, because Game is a public field that the fixture's
        /// constructor assigns on the game thread.
        /// </summary>
        SlitherGame Game => fixture.Game;

        [Fact]
        public void TitleStartsTheFirstLevel() => fixture.Run(() =>
        {
            // Level 1 is loaded first, so the asserts below show that the title screen loads level
            // 0 again rather than keeping the level already loaded.
            fixture.Play(1);
            Game.State = State.MainMenu;

            fixture.Release(Buttons.A);

            // Releasing A on the title screen starts play on level 0, freshly loaded: three pucks,
            // the third at (30, 10), with music playing through MediaPlayer.
            Assert.Equal(State.Playing, Game.State);
            Assert.Equal(0, Game.CurrentLevel);
            Assert.Equal(3, Game.Pucks.Count);
            Assert.Equal(new Vector2(30, 10), Game.Pucks[2].Position);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        });

        [Fact]
        public void SnakeMovesTurnsAtTheEdgeAndPushesPucks() => fixture.Run(() =>
        {
            fixture.Play(0);
            Snake snake = Game.TheSnake;
            fixture.Frame();

            Vector2 start = snake.Position;
            // Distance is compared with Speed times the game time that actually passed, so the
            // check holds whatever step each RunOneFrame takes; 3 is the decimal precision.
            double before = SlitherGame.Time.TotalGameTime.TotalSeconds;
            fixture.Frame(3);
            double elapsed = SlitherGame.Time.TotalGameTime.TotalSeconds - before;
            Assert.Equal(snake.Speed * elapsed, Vector2.Distance(start, snake.Position), 3);
            // Nothing steered the head in those frames, so it still points along +X.
            Assert.Equal(Vector2.UnitX, snake.Direction);

            // Past the right edge the wanted direction is -X; the head turns toward it by
            // MaxTurnRate a frame.
            snake.Position = new Vector2(SlitherGame.StageWidth + 0.5f, 20);
            before = SlitherGame.Time.TotalGameTime.TotalSeconds;
            fixture.Frame();
            // Elapsed game time in sixtieths of a second gives the number of turn steps: a frame
            // of 2/60 s gives frames = 2, and the angle from +X must be 2 * MaxTurnRate, whichever
            // way the head turned.
            int frames = (int)Math.Round((SlitherGame.Time.TotalGameTime.TotalSeconds - before) * 60);
            Assert.Equal(frames * snake.MaxTurnRate, Math.Abs(Math.Atan2(snake.Direction.Y, snake.Direction.X)), 4);

            Puck puck = Game.Pucks[0];
            // The puck is put half a unit ahead of the head, overlapping it; after one frame it
            // must be pushed out to at least touching distance, with 0.01 of slack.
            puck.Position = snake.Position + snake.Direction * 0.5f;
            fixture.Frame();
            Assert.True(Vector2.Distance(puck.Position, snake.Position) >= snake.Radius + puck.Radius - 0.01f);
        });

        [Fact]
        public void BitingTheTailEndScoresTheLoop() => fixture.Run(() =>
        {
            fixture.Play(0);
            fixture.Frame();

            // Level 1: the good puck at (20, 20) lies inside this loop, the others outside. A loop
            // turning left marks its inside bad, so the good puck counts against. A puck pushed
            // off the top of the stage is not counted.
            Game.Pucks.Add(new Puck { Alignment = true, Position = new Vector2(20, -3) });
            // Circle keeps steering until the loop closes and State leaves Playing, or until 400
            // frames have run.
            fixture.Circle(7.5f, true);

            Assert.Equal(State.Score, Game.State);
            // Closing the loop moves the game to the score screen, and CheckForClosed still
            // reports the bite afterwards.
            Assert.True(Game.TheSnake.CheckForClosed());
            Assert.Equal(-1, Game.CurrentScore);
        });

        [Fact]
        public void ScoreScreenGoesOnRetriesAndEnds() => fixture.Run(() =>
        {
            fixture.Play(0);
            Game.State = State.Score;
            fixture.Release(Buttons.A);
            // A released at once does nothing: the score screen stays until ScoreScrollTime has
            // passed, as the next wait shows.
            Assert.Equal(State.Score, Game.State);

            fixture.Wait(SlitherGame.ScoreScrollTime);
            fixture.Release(Buttons.A);
            // After the scroll time, A leads through LeavingScore; after a second ScoreScrollTime,
            // play starts on level 1, whose first puck has radius 1.2.
            Assert.Equal(State.LeavingScore, Game.State);
            fixture.Wait(SlitherGame.ScoreScrollTime);
            Assert.Equal(State.Playing, Game.State);
            Assert.Equal(1, Game.CurrentLevel);
            Assert.Equal(1.2f, Game.Pucks[0].Radius);

            // With the pucks cleared, B retries: level 1 is read from its file again, bringing
            // back its three pucks, and CurrentLevel stays 1.
            Game.Pucks.Clear();
            Game.State = State.Score;
            fixture.Release(Buttons.B);
            fixture.Wait(SlitherGame.ScoreScrollTime);
            Assert.Equal(State.Playing, Game.State);
            Assert.Equal(1, Game.CurrentLevel);
            Assert.Equal(3, Game.Pucks.Count);

            Game.State = State.Score;
            fixture.Wait(SlitherGame.ScoreScrollTime);
            // A on level 1's score screen ends at MainMenu rather than loading another level.
            fixture.Release(Buttons.A);
            fixture.Wait(SlitherGame.ScoreScrollTime);
            Assert.Equal(State.MainMenu, Game.State);
        });

        [Fact]
        public void EditorAddsRemovesAndTunes() => fixture.Run(() =>
        {
            fixture.Play(0);
            // Releasing RightStick during play opens the editor.
            fixture.Release(Buttons.RightStick);
            Assert.Equal(State.Editor, Game.State);

            Vector2 head = Game.TheSnake.Position;
            // X adds a good puck and B a bad one, both at the head, after level 0's three pucks
            // (indexes 3 and 4).
            fixture.Release(Buttons.X);
            fixture.Release(Buttons.B);
            Assert.Equal(5, Game.Pucks.Count);
            Assert.True(Game.Pucks[3].Alignment);
            Assert.False(Game.Pucks[4].Alignment);
            Assert.Equal(head, Game.Pucks[4].Position);

            // Both new pucks sit on the head: the first of them is the nearest.
            fixture.Release(Buttons.A);
            // A removes the nearest puck, so the good one at index 3 goes and the bad one moves
            // down into its place.
            Assert.Equal(4, Game.Pucks.Count);
            Assert.False(Game.Pucks[3].Alignment);

            // Two RightShoulder presses and one LeftShoulder press add one radius step to the puck
            // at index 3, leaving it at 1.2.
            fixture.Release(Buttons.RightShoulder);
            fixture.Release(Buttons.RightShoulder);
            fixture.Release(Buttons.LeftShoulder);
            Assert.Equal(1.2f, Game.Pucks[3].Radius, 4);

            float speed = Game.TheSnake.Speed;
            float length = Trail.MaxLength;
            // Two ups and one down make a net step of one, and the same holds for right and left.
            // So each speed step is 1 and each Trail.MaxLength step is 2.5.
            fixture.Release(Buttons.DPadUp);
            fixture.Release(Buttons.DPadUp);
            fixture.Release(Buttons.DPadDown);
            fixture.Release(Buttons.DPadRight);
            fixture.Release(Buttons.DPadRight);
            fixture.Release(Buttons.DPadLeft);
            Assert.Equal(speed + 1, Game.TheSnake.Speed);
            Assert.Equal(length + 2.5f, Trail.MaxLength);

            // Releasing RightStick again leaves the editor and returns to play.
            fixture.Release(Buttons.RightStick);
            Assert.Equal(State.Playing, Game.State);
        });

        [Fact]
        public void SaveWritesTheLevelAndTheDataPath() => fixture.Run(() =>
        {
            string file = "Content/Levels/Level1.xml";
            // The level file is kept in memory and copied to Saved/, so the finally block can
            // restore it and the save can be compared against it.
            string original = File.ReadAllText(file);
            Directory.CreateDirectory("Saved");
            File.WriteAllText("Saved/Level1.xml", original);
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // With DataPath set, LeftStick below must write the content file and the copy
                // under Saved/ so that they come out identical.
                Game.DataPath = "Saved/";
                fixture.Play(0);
                fixture.Release(Buttons.RightStick);
                // Speed, trail length and a new bad puck are changed first, so the save has
                // something to write.
                fixture.Release(Buttons.DPadUp);
                fixture.Release(Buttons.DPadRight);
                fixture.Release(Buttons.B);
                float speed = Game.TheSnake.Speed;
                float length = Trail.MaxLength;
                // Tuples compare by value, so the list check covers each puck's alignment, radius
                // and position, in order.
                var pucks = Game.Pucks.Select(p => (p.Alignment, p.Radius, p.Position)).ToList();

                fixture.Release(Buttons.LeftStick);
                Assert.Equal(File.ReadAllText(file), File.ReadAllText("Saved/Level1.xml"));

                // The new puck sits at the head, off the whole units: a culture whose decimal
                // separator is a comma reads the file as written.
                var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                comma.NumberFormat.NumberDecimalSeparator = ",";
                comma.NumberFormat.NumberGroupSeparator = ".";
                CultureInfo.CurrentCulture = comma;
                Game.LoadLevel("Level1");
                Assert.Equal(speed, Game.TheSnake.Speed);
                Assert.Equal(length, Trail.MaxLength);
                Assert.Equal(pucks, Game.Pucks.Select(p => (p.Alignment, p.Radius, p.Position)).ToList());
            }
            finally
            {
                // Restored whatever the asserts do, because the content file and the one game are
                // shared with the other tests.
                CultureInfo.CurrentCulture = culture;
                Game.DataPath = null;
                File.WriteAllText(file, original);
            }
        });

        [Fact]
        public void TestPlayReloadsTheLevelAndReturnsToTheEditor() => fixture.Run(() =>
        {
            fixture.Play(0);
            fixture.Release(Buttons.RightStick);
            // In the editor, X adds a fourth puck.
            fixture.Release(Buttons.X);
            Assert.Equal(4, Game.Pucks.Count);

            // Y test-plays the level: it is read from its file again, so the added puck is gone.
            fixture.Release(Buttons.Y);
            Assert.Equal(State.Playing, Game.State);
            Assert.Equal(3, Game.Pucks.Count);

            Game.State = State.Score;
            fixture.Wait(SlitherGame.ScoreScrollTime);
            fixture.Release(Buttons.A);
            // After a test play, A on the score screen returns to the editor instead of going to
            // the next level.
            Assert.Equal(State.Editor, Game.State);
        });
    }
}
