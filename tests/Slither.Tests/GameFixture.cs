using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Slither.Tests
{
    /// <summary>
    /// The one SlitherGame of the run, built as Program.Main builds it, on its own thread: the GL
    /// context belongs to the thread that made it, so every test runs its body there through Run.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;

        public SlitherGame Game;

        public GameFixture()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.Start();
            Run(() =>
            {
                Game = new SlitherGame();
                Game.RunOneFrame();
            });
        }

        public void Run(Action body)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }

        public void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++) Game.RunOneFrame();
        }

        /// <summary>The button was down last frame and is up now: the game acts on the release.</summary>
        public void Release(Buttons button)
        {
            Game.OldGamePadState = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, button);
            Frame();
        }

        /// <summary>Runs frames until the state has lasted longer than seconds of game time, or changed.</summary>
        public void Wait(float seconds)
        {
            SlitherGame.GameState state = Game.State;
            while (Game.State == state && SlitherGame.Time.TotalGameTime.TotalSeconds - Game.StateStartTime <= seconds) Frame();
        }

        /// <summary>Plays the given level from its file, as the title screen and the score screen do.</summary>
        public void Play(int level)
        {
            Game.CurrentLevel = level;
            Game.LoadLevel(Game.Levels[level]);
            Game.EditorTest = false;
            Game.State = SlitherGame.GameState.Playing;
        }

        /// <summary>
        /// Steers the head round a circle of the given radius, turning left (toward -Y) or right,
        /// by aiming a little ahead on it each frame, until the loop closes or the time runs out.
        /// </summary>
        public void Circle(float radius, bool left)
        {
            Snake snake = Game.TheSnake;
            float side = left ? 1 : -1;
            Vector2 center = snake.Position + radius * side * new Vector2(snake.Direction.Y, -snake.Direction.X);
            for (int i = 0; i < 400 && Game.State == SlitherGame.GameState.Playing; i++)
            {
                Vector2 offset = snake.Position - center;
                float angle = (float)Math.Atan2(offset.Y, offset.X) - side * 0.3f;
                Vector2 target = center + radius * new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                snake.Direction = Vector2.Normalize(target - snake.Position);
                Frame();
            }
        }

        public void Dispose()
        {
            Run(() => Game.Dispose());
            work.CompleteAdding();
            thread.Join();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
