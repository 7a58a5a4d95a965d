/*
 * Scores the game by drawing the snake's recent trail into a quarter-size render target, grouping
 * the resulting pixels into regions, and counting the pucks that sit in them. ScoreLevel draws
 * each in-range trail segment through DrawLineSegment as two additive colour sweeps, closes the
 * loop from the head back to the oldest in-range point, reads the pixels back and passes them to
 * EvaluateColorTable. That method joins touching pixels of equal blue-minus-red bias with a parent
 * map, and uses PushDownNeutralAlignment to make regions next to a stronger bias neutral. It then
 * recolours the pixels and tallies the pucks. LoadContent must run first.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Collections.Generic;

namespace Slither
{
    public class Judge
    {
        /// <summary>
        /// Sized at TargetScaleFactor of the back buffer; ScoreLevel draws into it, reads it back
        /// and then overwrites its pixels with region colours for Draw.
        /// </summary>
        private RenderTarget2D RenderTarget;
        private Texture2D TargetTexture;
        /// <summary>
        /// CPU copy of the target's pixels in row-major order; EvaluateColorTable rewrites it in
        /// place.
        /// </summary>
        private Color[] TargetColors;

        /// <summary>
        /// The target's size and the mapping of puck screen positions onto its pixels both use this
        /// factor, so the two stay in step.
        /// </summary>
        private float TargetScaleFactor = 0.25f;

        /// <summary>
        /// Region ID for each target pixel, in the same row-major layout as TargetColors; cleared
        /// at the start of every evaluation.
        /// </summary>
        private int[] IDTable;

        /// <summary>
        /// DrawLineSegment adds one of these two colours per sweep, and a pixel's bias is its blue
        /// minus its red, so each Left quad counts -50 and each Right quad +50.
        /// </summary>
        public Color LeftColor = new Color(50, 0, 0);
        public Color RightColor = new Color(0, 0, 50);

        /// <summary>
        /// Output colours for pixels whose region ends up with a positive or a negative alignment.
        /// </summary>
        public static Color GoodColor = new Color(128, 128, 64);
        public static Color BadColor = new Color(64, 128, 192);

        /// <summary>
        /// Four corners of the quad that DrawLineSegment reuses for every sweep: 0 and 1 are the
        /// segment ends, and 2 and 3 are their projections onto the stage edge.
        /// </summary>
        public VertexPositionColor[] VertexData = null;
        public int[] IndexData = null;
        public VertexDeclaration JudgeDec = null;
        public BasicEffect JudgeEffect = null;

        /// <summary>
        /// A group of touching pixels that share one bias. AlignBias is the blue-minus-red value of
        /// its first pixel and Align is its sign, which can later be forced to zero. ID is its key
        /// in both region dictionaries.
        /// </summary>
        private class ScoreRegion
        {
            public int ID;
            public int Align;
            public int AlignBias;
            public Color Col = Color.Black;
        }

        /// <summary>
        /// Sizes everything from the back buffer. For example, 1280 by 720 at 0.25 gives a 320 by
        /// 180 target and pixel and ID arrays of 57600 entries.
        /// </summary>
        public void LoadContent()
        {
            GraphicsDevice Device = SlitherGame.Graphics.GraphicsDevice;
            int Width = (int)(Device.PresentationParameters.BackBufferWidth * TargetScaleFactor);
            int Height = (int)(Device.PresentationParameters.BackBufferHeight * TargetScaleFactor);
            RenderTarget = new RenderTarget2D(Device, Width, Height, false, SurfaceFormat.Color, DepthFormat.None);
            TargetColors = new Color[Width * Height];

            IDTable = new int[Width * Height];

            JudgeDec = VertexPositionColor.VertexDeclaration;
            JudgeEffect = new BasicEffect(SlitherGame.Graphics.GraphicsDevice);
            JudgeEffect.FogEnabled = false;
            JudgeEffect.LightingEnabled = false;
            JudgeEffect.TextureEnabled = false;
            // Only vertex colours are used, so lighting, fog and texturing are turned off.
            JudgeEffect.VertexColorEnabled = true;
            VertexData = new VertexPositionColor[4];
            for (int i = 0; i < 4; i++)
            {
                VertexData[i].Position.Z = 0;
                VertexData[i].Color.G = 0;
                VertexData[i].Color.A = 0;
            }
            // Two triangles, 0-1-2 and 1-3-2, cover the quad spanned by a segment and its
            // projection.
            IndexData = new int[6];
            IndexData[0] = 0;
            IndexData[1] = 1;
            IndexData[2] = 2;
            IndexData[3] = 1;
            IndexData[4] = 3;
            IndexData[5] = 2;
        }

        /// <summary>
        /// Evaluate level of good of the game
        /// Good>0
        /// Evil<0
        /// </summary>
        /// <returns></returns>
        public int ScoreLevel()
        {
            // The camera matrices come from the snake, so the trail is drawn with the same view
            // and projection as the scene.
            JudgeEffect.World = Matrix.Identity;
            JudgeEffect.View = SlitherGame.Instance.TheSnake.View;
            JudgeEffect.Projection = SlitherGame.Instance.TheSnake.Projection;

            //Set the render target
            GraphicsDevice Device = SlitherGame.Graphics.GraphicsDevice;
            Device.SetRenderTarget(RenderTarget);
            // Clearing to black gives every pixel a zero bias before the sweeps are added.
            Device.Clear(Color.Black);
            JudgeEffect.CurrentTechnique.Passes[0].Apply();

            // Additive blending lets overlapping sweeps sum, so a pixel's red and blue count how
            // many Left and Right quads cover it.
            Device.BlendState = BlendState.Additive;

            Trail snakeTrail = SlitherGame.Instance.TheSnake.Tail;

            //Get the snake trail
            //move back MaxLength points from the first current point
            float currentU = snakeTrail.Chunks[snakeTrail.CurrentChunk].VertexData[(snakeTrail.CurrentSegment + 1) * 2].TextureCoordinate.X;
            // currentU is the distance stamp of the head point. A segment is drawn only when both
            // of its ends lie less than MaxLength behind it. chunk and segment record where the
            // in-range trail begins, and stay at the first segment of chunk 0 when no boundary is
            // found.
            int chunk = 0;
            int segment = 0;
            for (int i = 0; i < snakeTrail.Chunks.Length; i++)
            {
                for (int j = 0; j < Trail.SegmentsPerChunk; j++)
                {
                    float u = snakeTrail.Chunks[i].VertexData[j * 2].TextureCoordinate.X;
                    float nextU = snakeTrail.Chunks[i].VertexData[(j + 1) * 2].TextureCoordinate.X;
                    var passed = (currentU - u < Trail.MaxLength);
                    // A point not laid yet holds U 0, so a segment whose next U is below its own
                    // runs past the head and is not part of the trail.
                    var nextPassed = (currentU - nextU < Trail.MaxLength) && (nextU >= u);
                    // The segment that crosses the MaxLength boundary marks the oldest in-range
                    // point, which is point j + 1 of chunk i.
                    if (nextPassed && !passed)
                    {
                        chunk = i;
                        segment = j;
                    }
                    if (passed)
                    {
                        if (nextPassed)
                        {
                            Vector3 pos = snakeTrail.Chunks[i].Points[j];
                            Vector3 next = snakeTrail.Chunks[i].Points[j + 1];
                            DrawLineSegment(pos, next);
                        }
                    }
                }
            }
            //Insert partial segment
            Vector3 currentPos = snakeTrail.Chunks[snakeTrail.CurrentChunk].Points[snakeTrail.CurrentSegment + 1];
            // Joining the head to the oldest in-range point closes the trail into a loop, which
            // the sweeps need so that pixels outside it cancel out.
            Vector3 nextChunkPos = snakeTrail.Chunks[chunk].Points[segment + 1];
            DrawLineSegment(currentPos, nextChunkPos);

            // Drawing goes back to the back buffer so that the target can be read as a texture.
            Device.SetRenderTarget(null);

            // RenderTarget2D derives from Texture2D, so the target is used directly as the
            // texture.
            TargetTexture = RenderTarget;
            TargetTexture.GetData<Color>(TargetColors);

            // After this call, TargetColors holds Good, Bad or transparent colours instead of the
            // rendered sweeps.
            int Score = EvaluateColorTable(ref TargetColors);

            // Sampler slot 0 is cleared before SetData, because XNA will not change the data of a
            // texture that is still set on the device.
            SlitherGame.Graphics.GraphicsDevice.Textures[0] = null;
            TargetTexture.SetData<Color>(TargetColors);

            return Score;
        }

        /// <summary>
        /// Draw the judgement texture
        /// </summary>
        public void Draw()
        {
            // There is nothing to show until ScoreLevel has run once.
            if (TargetTexture != null)
            {
                SlitherGame.Sprites.Begin(SpriteSortMode.Immediate, BlendState.Additive);
                {
                    SlitherGame.Graphics.GraphicsDevice.SamplerStates[0] = Puck.PuckSampler;
                    // The quarter-size texture is stretched over the whole viewport, and additive
                    // blending lets the region colours tint the scene.
                    SlitherGame.Sprites.Draw(TargetTexture, SlitherGame.Instance.Viewport, Color.White);
                }
                SlitherGame.Sprites.End();
            }
        }

        /// <summary>
        /// Draw a line segment through the points passed
        /// </summary>
        public void DrawLineSegment(Vector3 start, Vector3 end)
        {
            //Y line
            bool isLeft = (start.X < end.X);

            // Vertical sweep: the quad runs from the segment to StageHeight. It is Right (blue)
            // when the segment heads towards increasing X and Left (red) otherwise. Summed over a
            // closed loop, in the manner of a winding number, pixels outside get matched pairs and
            // a zero bias, while enclosed pixels keep a nonzero bias whose sign follows the loop's
            // direction.
            Vector3 left = start;
            Vector3 right = end;
            Color col = RightColor;
            if (!isLeft)
            {
                left = end;
                right = start;
                col = LeftColor;
            }

            VertexData[0].Position.X = left.X;
            VertexData[1].Position.X = right.X;
            VertexData[2].Position.X = left.X;
            VertexData[3].Position.X = right.X;

            VertexData[0].Position.Y = left.Y;
            VertexData[1].Position.Y = right.Y;
            VertexData[2].Position.Y = SlitherGame.StageHeight;
            VertexData[3].Position.Y = SlitherGame.StageHeight;

            for (int i = 0; i < 4; i++)
            {
                VertexData[i].Color = col;
            }

            // Draws two triangles from the four shared vertices, using the 0-1-2 and 1-3-2 index
            // list.
            SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionColor>(PrimitiveType.TriangleList, VertexData, 0, 4, IndexData, 0, 2);

            //X line
            isLeft = (start.Y < end.Y);

            // Horizontal sweep: the quad runs from the segment to StageWidth. Here a segment
            // heading towards increasing Y gets Left (red) and any other gets Right (blue).
            left = start;
            right = end;
            col = RightColor;
            if (isLeft)
            {
                left = end;
                right = start;
                col = LeftColor;
            }

            VertexData[0].Position.X = left.X;
            VertexData[1].Position.X = right.X;
            VertexData[2].Position.X = SlitherGame.StageWidth;
            VertexData[3].Position.X = SlitherGame.StageWidth;

            VertexData[0].Position.Y = left.Y;
            VertexData[1].Position.Y = right.Y;
            VertexData[2].Position.Y = left.Y;
            VertexData[3].Position.Y = right.Y;

            for (int i = 0; i < 4; i++)
            {
                VertexData[i].Color = col;
            }

            SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionColor>(PrimitiveType.TriangleList, VertexData, 0, 4, IndexData, 0, 2);
        }

        /// <summary>
        /// Find judgement regions and score
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public int EvaluateColorTable(ref Color[] table)
        {
            // regions maps every ID ever issued to its ScoreRegion. trueRegion maps each ID to the
            // ID it was merged into, or to itself for a root, so following it to a fixed point
            // finds the region that now owns a pixel. Merges always point a higher ID at a lower
            // one, so ID 0 stays a root.
            Dictionary<int, ScoreRegion> regions = new Dictionary<int, ScoreRegion>();
            Dictionary<int, int> trueRegion = new Dictionary<int, int>();

            // Zeroed IDs make every pixel of the one-pixel border, which the scan skips, belong to
            // region 0.
            Array.Clear(IDTable, 0, IDTable.Length);

            //Run through and find regions and set alignments to them
            ScoreRegion Current = new ScoreRegion();
            // Region 0 takes its bias from the top-left pixel and stands for the whole border.
            Current.ID = 0;
            regions[0] = Current;
            trueRegion[0] = 0;
            Current.Col = table[0];
            Current.AlignBias = Current.Col.B - Current.Col.R;
            // Align is the sign of the bias: for example, 100 gives 1, -50 gives -1 and 0 gives 0.
            if (Current.AlignBias > 0)
            {
                Current.Align = 1;
            }
            else if (Current.AlignBias < 0)
            {
                Current.Align = -1;
            }
            else
            {
                Current.Align = 0;
            }

            int nextRegion = 1;

            // Only interior pixels are scanned, so the upper and left neighbours always exist.
            for (int j = 1; j < TargetTexture.Height - 1; j++)
            {
                for (int i = 1; i < TargetTexture.Width - 1; i++)
                {
                    int slot = j * TargetTexture.Width + i;

                    Color col = table[slot];
                    int bias = col.B - col.R;

                    // Each neighbour's ID is followed through trueRegion to its current root
                    // before any comparison.
                    int yNeighID = IDTable[(j - 1) * TargetTexture.Width + i];
                    while (trueRegion[yNeighID] != yNeighID)
                    {
                        yNeighID = trueRegion[yNeighID];
                    }
                    ScoreRegion yNeigh = regions[yNeighID];

                    int xNeighID = IDTable[j * TargetTexture.Width + i - 1];
                    while (trueRegion[xNeighID] != xNeighID)
                    {
                        xNeighID = trueRegion[xNeighID];
                    }
                    ScoreRegion xNeigh = regions[xNeighID];

                    // A pixel joins a neighbour whose root has exactly its bias, and the left
                    // neighbour is preferred. Because only exact matches join, a region's bias
                    // equals that of every pixel it holds.
                    if (bias == xNeigh.AlignBias)
                    {
                        Current = xNeigh;

                        // If the upper root matches too, the two roots belong to one region that
                        // the scan order split, so the higher ID is pointed at the lower one.
                        if (Current.AlignBias == yNeigh.AlignBias)
                        {
                            //We have found 3 regions to merge! oh noes
                            if (xNeighID < yNeighID)
                            {
                                trueRegion[yNeighID] = xNeighID;
                                // Differing Align values here mean one side was already made
                                // neutral. Making the absorbed chain neutral up to the new root
                                // makes the joined region neutral as a whole.
                                if (yNeigh.Align != xNeigh.Align)
                                {
                                    PushDownNeutralAlignment(yNeighID, ref trueRegion, ref regions);
                                }
                                // The stale reference is replaced by the surviving root, so the
                                // neighbour checks below see the merged region.
                                yNeigh = xNeigh;
                            }
                            else if (yNeighID < xNeighID)
                            {
                                trueRegion[xNeighID] = yNeighID;
                                if (yNeigh.Align != xNeigh.Align)
                                {
                                    PushDownNeutralAlignment(xNeighID, ref trueRegion, ref regions);
                                }
                                xNeigh = yNeigh;
                            }
                        }
                    }
                    else if (bias == yNeigh.AlignBias)
                    {
                        Current = yNeigh;
                    }
                    else
                    {
                        // No neighbour shares the bias, so a new region starts with the next
                        // unused ID.
                        Current = new ScoreRegion();
                        Current.ID = nextRegion;
                        regions[nextRegion] = Current;
                        trueRegion[nextRegion] = nextRegion;

                        // This write is overwritten after the branches below. The new region's ID is
                        // set either way.
                        IDTable[slot] = nextRegion;

                        nextRegion++;

                        Current.Col = col;
                        Current.AlignBias = bias;
                        if (Current.AlignBias > 0)
                        {
                            Current.Align = 1;
                        }
                        else if (Current.AlignBias < 0)
                        {
                            Current.Align = -1;
                        }
                        else
                        {
                            Current.Align = 0;
                        }
                    }

                    // The stored ID may later stop being a root; the output pass resolves it.
                    IDTable[slot] = Current.ID;

                    //Piss off the neighbours if their alignment
                    //is less green than ours
                    int activeID = Current.ID;
                    // active is the root that now owns this pixel.
                    while (trueRegion[activeID] != activeID)
                    {
                        activeID = trueRegion[activeID];
                    }
                    ScoreRegion active = regions[activeID];

                    // An aligned region that touches a region whose bias lies further in the same
                    // direction is made neutral, and a stronger active region likewise makes an
                    // aligned neighbour neutral. For example, an active bias of 50 next to a
                    // neighbour bias of 100 makes the active region neutral. A neighbour of
                    // opposite sign or of zero bias changes nothing. Neutral active regions skip
                    // these checks.
                    if (active.Align != 0)
                    {
                        //If our alignment is positive and their bias is more green
                        if (active.Align > 0 && xNeigh.AlignBias > active.AlignBias)
                        {
                            PushDownNeutralAlignment(active.ID, ref trueRegion, ref regions);
                        }
                        else if (active.Align < 0 && xNeigh.AlignBias < active.AlignBias)
                        {
                            PushDownNeutralAlignment(active.ID, ref trueRegion, ref regions);
                        }
                        if (active.Align > 0 && yNeigh.AlignBias > active.AlignBias)
                        {
                            PushDownNeutralAlignment(active.ID, ref trueRegion, ref regions);
                        }
                        else if (active.Align < 0 && yNeigh.AlignBias < active.AlignBias)
                        {
                            PushDownNeutralAlignment(active.ID, ref trueRegion, ref regions);
                        }
                        if (xNeigh.Align > 0 && active.AlignBias > xNeigh.AlignBias)
                        {
                            PushDownNeutralAlignment(xNeigh.ID, ref trueRegion, ref regions);
                        }
                        else if (xNeigh.Align < 0 && active.AlignBias < xNeigh.AlignBias)
                        {
                            PushDownNeutralAlignment(xNeigh.ID, ref trueRegion, ref regions);
                        }
                        if (yNeigh.Align > 0 && active.AlignBias > yNeigh.AlignBias)
                        {
                            PushDownNeutralAlignment(yNeigh.ID, ref trueRegion, ref regions);
                        }
                        else if (yNeigh.Align < 0 && active.AlignBias < yNeigh.AlignBias)
                        {
                            PushDownNeutralAlignment(yNeigh.ID, ref trueRegion, ref regions);
                        }
                    }
                }
            }

            //Output the region alignments
            for (int j = 1; j < TargetTexture.Height - 1; j++)
            {
                for (int i = 1; i < TargetTexture.Width - 1; i++)
                {
                    int slot = j * TargetTexture.Width + i;

                    int regionID = IDTable[slot];
                    while (trueRegion[regionID] != regionID)
                    {
                        regionID = trueRegion[regionID];
                    }
                    ScoreRegion region = regions[regionID];
                    // Storing the root ID lets the puck lookup below read a root straight from
                    // IDTable.
                    IDTable[slot] = regionID;

                    // Each pixel takes Good for a positive root, Bad for a negative one and
                    // transparent for a neutral one. The border pixels lie outside this loop and
                    // keep their rendered colours.
                    if (region.Align > 0)
                    {
                        table[slot] = GoodColor;
                    }
                    else if (region.Align < 0)
                    {
                        table[slot] = BadColor;
                    }
                    else
                    {
                        table[slot] = Color.Transparent;
                    }
                }
            }

            int good = 0;
            int bad = 0;

            foreach (Puck puck in SlitherGame.Instance.Pucks)
            {
                Vector2 pos = Vector2.Zero;
                float scl = 1f;
                // Converts the puck's game position to screen space, then scales it down to target
                // pixels.
                SlitherGame.GameSpaceToScreenSpace(puck.Position, puck.Radius, ref pos, ref scl);
                pos *= TargetScaleFactor;
                // Row-major index: for example, a screen point (400, 200) becomes (100, 50), which
                // gives index 50 * Width + 100.
                int samplePos = ((int)pos.Y * TargetTexture.Width + (int)pos.X);
                // Pucks whose centre lies off the table are not counted, as are pucks sitting
                // in neutral regions.
                if (pos.X >= 0 && pos.Y >= 0 && pos.X < TargetTexture.Width && pos.Y < TargetTexture.Height)
                {
                    // Border pixels still hold ID 0 and interior pixels hold their root, so
                    // regions gives the owning root directly.
                    int regionID = IDTable[samplePos];
                    ScoreRegion thisregion = regions[regionID];
                    // A puck with Alignment set scores good in a positive region and bad in a
                    // negative one; a puck without it scores the reverse.
                    if (thisregion.Align > 0 && puck.Alignment)
                    {
                        good++;
                    }
                    else if (thisregion.Align < 0 && puck.Alignment)
                    {
                        bad++;
                    }
                    else if (thisregion.Align > 0 && !puck.Alignment)
                    {
                        bad++;
                    }
                    else if (thisregion.Align < 0 && !puck.Alignment)
                    {
                        good++;
                    }
                }
            }

            // For example, three matching pucks and one mismatched puck give 2; pucks in neutral
            // regions add nothing.
            return (good - bad);
        }

        /// <summary>
        /// Push an alignment down from an initial region
        /// </summary>
        private void PushDownNeutralAlignment(int regionID, ref Dictionary<int, int> trueRegion, ref Dictionary<int, ScoreRegion> regions)
        {
            // Every region on the chain from the given ID to its root, the root included, gets
            // Align zero; the root is what the output pass and later checks read.
            while (trueRegion[regionID] != regionID)
            {
                ScoreRegion merged = regions[regionID];
                merged.Align = 0;
                regionID = trueRegion[regionID];
            }
            ScoreRegion neutral = regions[regionID];
            neutral.Align = 0;
        }
    }
}
