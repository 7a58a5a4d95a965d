/*
 * Runs a snake game as one state machine over a main menu, play, a level editor and a two-phase
 * score screen. Static fields publish the running instance and the shared graphics, font, sound
 * and timing objects, so code outside this class can reach them without a reference. LoadContent
 * reads the level list from GameData.xml and loads the first level. Each Update stores the frame
 * time, then compares the previous and current gamepad states so a button counts once, on release,
 * and drives the state transitions. Draw picks the screens for the current state, and LoadLevel,
 * SaveLevel and GameSpaceToScreenSpace read, write and place the level data. The State setter
 * reads Time, so State may only be assigned once an Update has stored a GameTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml;
using System.Xml.Linq;

namespace Slither
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class SlitherGame : Microsoft.Xna.Framework.Game
    {
        // Globals that may or may not be required to store permanently
        // would be best wrapped up in a GameInstance object, leaving
        // this class just to manage game state and processes.
        public static GraphicsDeviceManager Graphics = null;
        public static ContentManager ContentMan = null;
        public static GameTime Time = null;
        public static SpriteBatch Sprites = null;
        /// <summary>
        /// Set by the constructor to the running game.
        /// </summary>
        public static SlitherGame Instance = null;
        public static SpriteFont Font = null;
        public static SoundEffect AcceptSound = null;
        public static SoundEffect BiteSound = null;
        /// <summary>
        /// Volume passed to every SoundEffect.Play call in this class; XNA expects a value from 0
        /// to 1.
        /// </summary>
        public static float SoundVolume = 0.75f;

        /// <summary>
        /// Stage size in game units. A level's Width and Height elements replace these values, and
        /// GameSpaceToScreenSpace scales the stage to fit the screen from them.
        /// </summary>
        public static float StageWidth = 40.0f;
        public static float StageHeight = 40.0f;

        /// <summary>
        /// Seconds the score frame takes to slide in or out. It is also the wait before A is
        /// accepted on the score screen and before LeavingScore moves on.
        /// </summary>
        public static float ScoreScrollTime = 1.0f;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        /// <summary>
        /// Filled from the device viewport in LoadContent; the title and background textures are
        /// stretched to this rectangle.
        /// </summary>
        public Rectangle Viewport = new Rectangle();
        public Color ClearColor = Color.Black;

        public Texture2D Background;
        public Texture2D Title;
        public Texture2D ScoreFrame;
        public Color FontColor = new Color(96, 63, 24);

        /// <summary>
        /// Transitions: MainMenu goes to Playing on A; Playing and Editor toggle on the right
        /// stick; Playing goes to Score when the snake closes; Score goes to LeavingScore, or back
        /// to Editor during an editor test; LeavingScore goes to Playing or MainMenu.
        /// </summary>
        public enum GameState
        {
            MainMenu = 0,
            Playing,
            Editor,
            Score,
            LeavingScore,
        }

        public Snake TheSnake = new Snake();
        public List<Puck> Pucks = new List<Puck>();
        public Judge Judger = new Judge();
        /// <summary>
        /// Level names read from GameData.xml in document order. Each name maps to
        /// Content/Levels/&lt;name&gt;.xml, and CurrentLevel indexes this list.
        /// </summary>
        public List<string> Levels = new List<string>();
        public Song Music;
        public int CurrentLevel;
        public int CurrentScore;

        /// <summary>
        /// Total game seconds at the last State assignment. The Score and LeavingScore timers and
        /// the score frame slide all measure from it.
        /// </summary>
        public float StateStartTime;

        /// <summary>
        /// Set when the score screen is left: true replays CurrentLevel, and false advances to the
        /// next level.
        /// </summary>
        public bool Retry;
        /// <summary>
        /// Optional folder from the first command-line argument. It is joined directly to the level
        /// name, so it needs a trailing path separator for the editor's second copy to land inside
        /// that folder.
        /// </summary>
        public string DataPath;

        private GameState state;
        public GameState State
        {
            set
            {
                state = value;
                // Every state change restarts the state timer, including a change to the same
                // state.
                StateStartTime = (float)Time.TotalGameTime.TotalSeconds;
            }
            get { return state; }
        }

        /// <summary>
        /// Previous frame's pad state. Every button check below treats a press as down last frame
        /// and up now, so it fires once, on release.
        /// </summary>
        public GamePadState OldGamePadState = GamePad.GetState(PlayerIndex.One);

        /// <summary>
        /// True while a level is being tested from the editor with Y; on the score screen, A then
        /// returns to the editor instead of advancing.
        /// </summary>
        public bool EditorTest;

        public SlitherGame()
        {
            graphics = new GraphicsDeviceManager(this);
            // Requests an 800x600 back buffer. The actual size is read back from the device
            // viewport in LoadContent.
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 600;
            Graphics = graphics;
            Content.RootDirectory = "Content";
            ContentMan = this.Content;
            Instance = this;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Point filtering on the shared puck sampler, which is also bound when the background
            // is drawn.
            Puck.PuckSampler.Filter = TextureFilter.Point;

            
            Viewport.X = 0;
            Viewport.Y = 0;
            Viewport.Width = Graphics.GraphicsDevice.Viewport.Width;
            Viewport.Height = Graphics.GraphicsDevice.Viewport.Height;

            Font = Content.Load<SpriteFont>("SpriteFont1");
            Title = Content.Load<Texture2D>("Title1");
            ScoreFrame = Content.Load<Texture2D>("ScoreFrame1");

            AcceptSound = Content.Load<SoundEffect>("Audio/Accept");
            BiteSound = Content.Load<SoundEffect>("Audio/BiteTail");

            Music = Content.Load<Song>("Audio/Opus25");
            MediaPlayer.Play(Music);

            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            Sprites = this.spriteBatch;

            Judger.LoadContent();

            // Collects the text of every Level element, at any depth, into Levels.
            XmlReader reader = XmlReader.Create("Content/GameData.xml");
            using (reader)
            {
                reader.MoveToContent();
                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element) &&
                        (reader.Name == "Level"))
                    {
                        Levels.Add(reader.ReadElementContentAsString());
                    }
                }
            }

            // Loads the first listed level at startup. If GameData.xml holds no Level element,
            // Levels is empty and this index throws.
            LoadLevel(Levels[CurrentLevel]);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Stored first so the State setter and the drawing code read this frame's time.
            Time = gameTime;

            // Read once per frame and compared with OldGamePadState for release detection.
            GamePadState newGamePadState = GamePad.GetState(PlayerIndex.One);

            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed ||
                Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape))
            {
                this.Exit();
            }

            if (State == GameState.MainMenu)
            {
                // Starting from the menu always restarts at the first level, whatever CurrentLevel
                // was left at.
                if ((OldGamePadState.IsButtonDown(Buttons.A)) &&
                    (newGamePadState.IsButtonUp(Buttons.A)))
                {
                    SlitherGame.AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
                    State = GameState.Playing;
                    CurrentLevel = 0;
                    LoadLevel(Levels[CurrentLevel]);
                }
            }
            else if (State == GameState.Playing)
            {
                // Entering the editor happens before this frame's play step, so the snake and
                // pucks still update once in play mode on that frame.
                if ((OldGamePadState.IsButtonDown(Buttons.RightStick)) &&
                    (newGamePadState.IsButtonUp(Buttons.RightStick)))
                {
                    State = GameState.Editor;
                }

                TheSnake.Update(false);

                foreach (Puck puck in Pucks)
                {
                    puck.Update();
                }

                // The score is computed once, on the frame the snake closes. CurrentScore then
                // holds until the next closure.
                if (TheSnake.CheckForClosed())
                {
                    SlitherGame.BiteSound.Play(SlitherGame.SoundVolume, 0.0f, 0.0f);

                    State = GameState.Score;
                    CurrentScore = Judger.ScoreLevel();
                }

            }
            else if (State == GameState.Editor)
            {
                TheSnake.Update(true);

                if ((OldGamePadState.IsButtonDown(Buttons.RightStick)) &&
                    (newGamePadState.IsButtonUp(Buttons.RightStick)))
                {
                    // Returns to play without reloading, so editor changes stay in effect.
                    // Clearing EditorTest makes the next score screen advance normally.
                    EditorTest = false;
                    State = GameState.Playing;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.LeftStick)) &&
                    (newGamePadState.IsButtonUp(Buttons.LeftStick)))
                {
                    // Saves into the content folder and, when DataPath was given, a second copy
                    // there. Both files must already exist, because SaveLevel loads before
                    // writing.
                    SaveLevel("Content/Levels/" + Levels[CurrentLevel] + ".xml");
                    if (DataPath != null) SaveLevel(DataPath + Levels[CurrentLevel] + ".xml");
                }

                if ((OldGamePadState.IsButtonDown(Buttons.Y)) &&
                    (newGamePadState.IsButtonUp(Buttons.Y)))
                {
                    // Rebuilds the level from its file before the test run, so puck edits that
                    // were not saved are replaced by the file's pucks.
                    LoadLevel(Levels[CurrentLevel]);

                    EditorTest = true;
                    State = GameState.Playing;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.DPadUp)) &&
                    (newGamePadState.IsButtonUp(Buttons.DPadUp)))
                {
                    // Steps of 1 with no clamp, so repeated DPadDown can bring the speed to zero
                    // or below.
                    TheSnake.Speed += 1.0f;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.DPadDown)) &&
                    (newGamePadState.IsButtonUp(Buttons.DPadDown)))
                {
                    TheSnake.Speed -= 1.0f;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.DPadLeft)) &&
                    (newGamePadState.IsButtonUp(Buttons.DPadLeft)))
                {
                    // Trail.MaxLength is changed on the type itself, in steps of 2.5 with no
                    // bounds, and SaveLevel writes it as MaxLength.
                    Trail.MaxLength -= 2.5f;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.DPadRight)) &&
                    (newGamePadState.IsButtonUp(Buttons.DPadRight)))
                {
                    Trail.MaxLength += 2.5f;
                }

                if ((OldGamePadState.IsButtonDown(Buttons.X)) &&
                    (newGamePadState.IsButtonUp(Buttons.X)))
                {
                    // X places a puck with Alignment true at the snake's current position, and B
                    // places one with Alignment false.
                    Puck newPuck = new Puck();
                    newPuck.Position = TheSnake.Position;
                    newPuck.Alignment = true;

                    Pucks.Add(newPuck);
                }

                if ((OldGamePadState.IsButtonDown(Buttons.B)) &&
                    (newGamePadState.IsButtonUp(Buttons.B)))
                {
                    Puck newPuck = new Puck();
                    newPuck.Position = TheSnake.Position;
                    newPuck.Alignment = false;

                    Pucks.Add(newPuck);
                }

                if ((OldGamePadState.IsButtonDown(Buttons.A)) &&
                    (newGamePadState.IsButtonUp(Buttons.A)))
                {
                    // A removes the puck nearest the snake; -1 means the list is empty.
                    int nearest = FindNearestPuck();
                    if (nearest != -1)
                    {
                        Pucks.RemoveAt(nearest);
                    }
                }

                if ((OldGamePadState.IsButtonDown(Buttons.LeftShoulder)) &&
                    (newGamePadState.IsButtonUp(Buttons.LeftShoulder)))
                {
                    int nearest = FindNearestPuck();
                    if (nearest != -1)
                    {  
                        // The shoulder buttons shrink or grow the nearest puck's radius by 0.2
                        // with no lower limit.
                        Pucks[nearest].Radius -= 0.2f;
                    }
                }

                if ((OldGamePadState.IsButtonDown(Buttons.RightShoulder)) &&
                    (newGamePadState.IsButtonUp(Buttons.RightShoulder)))
                {
                        int nearest = FindNearestPuck();
                    if (nearest != -1)
                    {
                        Pucks[nearest].Radius += 0.2f;
                    }
                }
            }
            else if (State == GameState.Score)
            {
                float totalTime = (float)(gameTime.TotalGameTime.TotalSeconds);
                float stateTime = totalTime - StateStartTime;

                // A is ignored until the frame has finished sliding in. B, below, is accepted at
                // once.
                if (stateTime > ScoreScrollTime)
                {
                    if ((OldGamePadState.IsButtonDown(Buttons.A)) &&
                        (newGamePadState.IsButtonUp(Buttons.A)))
                    {
                        if (EditorTest)
                        {
                            State = GameState.Editor;
                        }
                        else
                        {
                            State = GameState.LeavingScore;
                            AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
                            Retry = false;
                        }
                    }
                }

                // Retry leaves the score screen with Retry set and plays no accept sound.
                if ((OldGamePadState.IsButtonDown(Buttons.B)) &&
                    (newGamePadState.IsButtonUp(Buttons.B)))
                {
                    State = GameState.LeavingScore;
                    Retry = true;
                }
            }
            else if (State == GameState.LeavingScore)
            {
                float totalTime = (float)(gameTime.TotalGameTime.TotalSeconds);
                float stateTime = totalTime - StateStartTime;

                // Waits for the frame to slide out. For example, with 3 levels and CurrentLevel 2
                // and no retry, CurrentLevel becomes 3, 3 >= 3 holds, and the game returns to the
                // menu, where A resets the index to 0.
                if (stateTime > ScoreScrollTime)
                {
                    if (Retry != true)
                    {
                        CurrentLevel += 1;
                    }

                    if (CurrentLevel >= Levels.Count())
                    {
                        State = GameState.MainMenu;
                    }
                    else
                    {
                        State = GameState.Playing;
                        LoadLevel(Levels[CurrentLevel]);
                    }
                }

            }

            // Restarts the song whenever it stops, so the music loops.
            if (MediaPlayer.State == MediaState.Stopped)
            {
                MediaPlayer.Play(Music);
            }

            base.Update(gameTime);
            // Saved last, so every check this frame compared against the previous frame's state.
            OldGamePadState = newGamePadState;
        }

        /// <summary>
        /// Linear scan by squared distance, which avoids square roots and keeps the same order.
        /// Because of the strict less-than, the earliest index wins a tie, and an empty list
        /// returns -1.
        /// </summary>
        public int FindNearestPuck()
        {
            int nearest = -1;
            // The starting value is never compared, because nearest == -1 forces the first puck to
            // be taken.
            float dist2 = 0.0f;

            for (int i = 0; i < Pucks.Count; i++)
            {
                float localDist = Vector2.DistanceSquared(Pucks[i].Position, TheSnake.Position);
                if ((nearest == -1) || (localDist < dist2))
                {
                    nearest = i;
                    dist2 = localDist;
                }
            }

            return nearest;
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(ClearColor);

            if (State == GameState.MainMenu)
            {
                DrawMainMenu();
            }

            // The score states draw the level underneath the sliding frame; Playing and Editor
            // draw it alone.
            if ((State == GameState.Score) || (State == GameState.LeavingScore))
            {
                DrawScoreScreen();
            }

            if ((State == GameState.Playing) || (State == GameState.Editor))
            {
                DrawBackground();
                DrawSimulation();
            }


            base.Draw(gameTime);
        }

        public void DrawMainMenu()
        {
            Sprites.Begin();
            Sprites.Draw(Title, Viewport, Color.White);
            Sprites.End();
        }

        public void DrawBackground()
        {
            // Immediate mode draws each sprite as it is submitted, so the sampler set after Begin
            // applies to this draw.
            Sprites.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            Graphics.GraphicsDevice.SamplerStates[0] = Puck.PuckSampler;
            Sprites.Draw(Background, Viewport, Color.White);
            Sprites.End();
        }

        public void DrawScoreScreen()
        {
            DrawBackground();
            Judger.Draw();

            GamePadState padState = GamePad.GetState(PlayerIndex.One);
            // Holding the right shoulder on the score screen hides the snake and pucks, leaving
            // the background and the judge drawing.
            if (padState.IsButtonUp(Buttons.RightShoulder)) DrawSimulation();

            float totalTime = (float)Time.TotalGameTime.TotalSeconds;
            float stateTime = totalTime - StateStartTime;

            float scrollProgress = stateTime / ScoreScrollTime;
            scrollProgress = Math.Min(1.0f, scrollProgress);

            // Smoothstep easing, 3p^2 - 2p^3. For example, p = 0.25 gives 0.1875 - 0.03125 =
            // 0.15625, p = 0.5 gives 0.5, and p = 1 gives 1, so the slide starts and ends slowly.
            scrollProgress = 3.0f * scrollProgress * scrollProgress
                - 2.0f * scrollProgress * scrollProgress * scrollProgress;

            if (State == GameState.LeavingScore)
            {
                // Reversed on the way out, so the frame slides back up off the screen.
                scrollProgress = 1.0f - scrollProgress;
            }

            Vector2 scrollMove = Vector2.Zero;
            // Progress 0 puts the frame two viewport heights above its centre, which is -1200
            // pixels for a 600-pixel viewport; progress 1 leaves it centred.
            scrollMove.Y = (1.0f - scrollProgress) * (-2.0f * Viewport.Height);

            Sprites.Begin();
            Vector2 screenPos;
            // Centres the frame, and below it the score text, using integer pixel sizes converted
            // by the float division.
            screenPos.X = (Viewport.Width - ScoreFrame.Width) / 2.0f;
            screenPos.Y = (Viewport.Height - ScoreFrame.Height) / 2.0f;
            Sprites.Draw(ScoreFrame, screenPos + scrollMove, Color.White);

            string scoreString = CurrentScore.ToString();
            Vector2 strSize = Font.MeasureString(scoreString);
            screenPos.X = (Viewport.Width - strSize.X) / 2.0f;
            screenPos.Y = (Viewport.Height - strSize.Y) / 2.0f;
            Sprites.DrawString(Font, scoreString, screenPos + scrollMove, FontColor);
            Sprites.End();
        }

        public void DrawSimulation()
        {
            // The snake draws before the puck batch opens, so pucks appear on top of it.
            TheSnake.Draw();

            Sprites.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            Graphics.GraphicsDevice.SamplerStates[0] = Puck.PuckSampler;

            foreach (Puck puck in Pucks)
            {
                puck.Draw();
            }
            Sprites.End();
        }

        public void LoadLevel(string name)
        {
            // Pucks are cleared first because every Puck element in the file is appended. Width,
            // Height and Background keep their previous values if the file omits them.
            Pucks.Clear();
            string filename = "Content/Levels/" + name + ".xml";

            // The snake and the puck type each read the same level file on their own before this
            // method scans it.
            TheSnake.LoadContent(filename);
            Puck.LoadContent(filename);

            XmlReader reader = XmlReader.Create(filename);
            using (reader)
            {
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Width")
                        {
                            StageWidth = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "Height")
                        {
                            StageHeight = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "Background")
                        {
                            // The element's text is a content asset name loaded through the
                            // content manager, not a file path.
                            Background = Content.Load<Texture2D>(reader.ReadElementContentAsString());
                        }
                        else if (reader.Name == "Puck")
                        {
                            Puck puck = new Puck();
                            puck.LoadFromXML(reader);
                            Pucks.Add(puck);
                        }
                    }
                }
            }
        }

        public void SaveLevel(string filename)
        {
            // Edits the existing file in place: its root must be a Level element, or levelElement
            // is null. Other elements and attributes are kept as they are.
            XDocument doc = XDocument.Load(filename);
            XElement levelElement = doc.Element("Level");

            // SetElementValue replaces these child values, creating the elements if they are
            // missing.
            levelElement.SetElementValue("Speed", TheSnake.Speed);
            levelElement.SetElementValue("MaxLength", Trail.MaxLength);

            XElement pElement = levelElement.Element("Puck");
            // Removes the Puck children one at a time, querying again after each removal, before
            // writing the current list.
            while (pElement != null)
            {
                pElement.Remove();
                pElement = levelElement.Element("Puck");
            }

            foreach (Puck p in Pucks)
            {
                // Each puck is written as attributes holding its alignment, radius and position,
                // appended after the root's existing children.
                levelElement.Add(new XElement("Puck",
                    new XAttribute("Alignment", p.Alignment),
                    new XAttribute("Radius", p.Radius),
                    new XAttribute("StartPositionX", p.Position.X),
                    new XAttribute("StartPositionY", p.Position.Y)));
            }

            doc.Save(filename);
        }

        /// <summary>
        /// Letterboxes the stage into the viewport. The axis that fills the screen sets the scale,
        /// and the other axis is centred. For example, an 800x600 viewport has aspect 1.33 and a
        /// 40x40 stage has aspect 1, so scale = 600 / 40 = 15 and xOffset = (800 - 600) / 2 = 100.
        /// The game point (10, 20) maps to (250, 300), and a radius of 2 maps to 30.
        /// </summary>
        public static void GameSpaceToScreenSpace(Vector2 gameSpace, float gameRadius,
            ref Vector2 screenSpace, ref float screenRadius )
        {
            float aspectRatio = Graphics.GraphicsDevice.Viewport.AspectRatio;
            float gameAspect = StageWidth / StageHeight;

            float scale = 1.0f;
            float xOffset = 0.0f;
            float yOffset = 0.0f;

            if (aspectRatio > gameAspect)
            {
                scale = Graphics.GraphicsDevice.Viewport.Height / StageHeight;
                xOffset = (Graphics.GraphicsDevice.Viewport.Width - (StageWidth * scale)) / 2.0f;
            }
            else
            {
                scale = Graphics.GraphicsDevice.Viewport.Width / StageWidth;
                yOffset = (Graphics.GraphicsDevice.Viewport.Height - (StageHeight * scale)) / 2.0f;
            }

            screenSpace.X = xOffset + (gameSpace.X * scale);
            screenSpace.Y = yOffset + (gameSpace.Y * scale);

            // Radii scale uniformly with positions, which keeps circles round on screen.
            screenRadius = gameRadius * scale;
        }
    }
}
