/*
 * Keeps the snake's recent path as a ring of fixed-size chunks. Each chunk holds a polyline of
 * points and a matching triangle strip with two vertices per point, offset sideways by the snake's
 * radius. LoadContent reads sizes and assets from XML and allocates the chunks, and SetStartingPos
 * seeds the first chunk. Each frame, Update moves the head point and commits it once it lies more
 * than SegmentLength from the last point. Each vertex's U coordinate stores the distance the snake
 * has travelled, which Pick and the scoring code use to measure how far back a point lies.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Xml;

namespace Slither
{
    public class Trail
    {
        /// <summary>
        /// The trail length, in travelled distance, that counts for Pick and for scoring. The
        /// constructor derives it from the defaults, for example (10 - 1) * 10 * 1 = 90, and the
        /// XML file can replace it.
        /// </summary>
        public static float MaxLength;
        public static int NumberOfChunks = 10;
        public static int SegmentsPerChunk = 10;
        public static float SegmentLength = 1f;
        /// <summary>
        /// This is compared against squared distances, and it is updated when SegmentLength is
        /// loaded from XML.
        /// </summary>
        public static float SegmentLengthSquared = 1f;

        /// <summary>
        /// Points has SegmentsPerChunk + 1 entries, and point 0 repeats the previous chunk's last
        /// point. VertexData holds a right and a left vertex for each point. Min and Max bound the
        /// vertices for Pick. Active marks a chunk that has been written, and Current marks the one
        /// holding the head.
        /// </summary>
        public class Chunk
        {
            public VertexPositionTexture[] VertexData;
            public Vector3[] Points;
            public Vector2 Min;
            public Vector2 Max;
            public bool Active;
            public bool Current;
        }
        public Chunk[] Chunks;

        /// <summary>
        /// Index of the segment being laid; its end, point CurrentSegment + 1 of the current chunk,
        /// is the moving head.
        /// </summary>
        public int CurrentSegment;
        public int CurrentChunk;

        /// <summary>
        /// Shared by all chunks, since every chunk has the same vertex layout.
        /// </summary>
        public static int[] TrailIndices = null;
        public static VertexDeclaration TrailDec = null;
        public static Effect TrailEffect = null;
        public static Texture2D TrailTexture = null;

        public Trail()
        {
            // MaxLength is static, so every Trail shares this value.
            MaxLength = (NumberOfChunks - 1) * SegmentsPerChunk * SegmentLength;
        }

        /// <summary>
        /// Create the trail, load texture and shader
        /// </summary>
        public void LoadContent(string filename)
        {
            TrailDec = VertexPositionTexture.VertexDeclaration;
            // Elements are matched by name anywhere in the file. TrailEffect has to come before
            // TrailTexture, because the texture is handed to the effect as soon as it loads.
            using (XmlReader XmlIn = XmlReader.Create(filename))
            {
                XmlIn.MoveToContent();
                while (XmlIn.Read())
                {
                    if (XmlIn.NodeType == XmlNodeType.Element)
                    {
                        if (XmlIn.Name == "TrailEffect")
                        {
                            TrailEffect = SlitherGame.ContentMan.Load<Effect>(XmlIn.ReadElementContentAsString());
                        }
                        else if (XmlIn.Name == "TrailTexture")
                        {
                            TrailTexture = SlitherGame.ContentMan.Load<Texture2D>(XmlIn.ReadElementContentAsString());
                            TrailEffect.Parameters["TrailTex"].SetValue(TrailTexture);
                        }
                        else if (XmlIn.Name == "MaxLength")
                        {
                            MaxLength = XmlIn.ReadElementContentAsFloat();
                        }
                        else if (XmlIn.Name == "SegmentLength")
                        {
                            SegmentLength = XmlIn.ReadElementContentAsFloat();
                            // Kept in step with SegmentLength so that Update can compare squared
                            // distances without taking a square root.
                            SegmentLengthSquared = SegmentLength * SegmentLength;
                        }
                        else if (XmlIn.Name == "NumberOfChunks")
                        {
                            NumberOfChunks = XmlIn.ReadElementContentAsInt();
                        }
                        else if (XmlIn.Name == "SegmentsPerChunk")
                        {
                            SegmentsPerChunk = XmlIn.ReadElementContentAsInt();
                        }
                    }
                }
            }

            // The chunk arrays are sized after the XML file is read, so chunk counts loaded from
            // the file take effect at once.
            Chunks = new Chunk[NumberOfChunks];
            for (int i = 0; i < NumberOfChunks; i++)
            {
                Chunks[i] = new Chunk();
                //lines+1 because of texture pitch in mesh
                Chunks[i].VertexData = new VertexPositionTexture[(Trail.SegmentsPerChunk + 1) * 2];
                Array.Clear(Chunks[i].VertexData, 0, Chunks[i].VertexData.Length);
                Chunks[i].Points = new Vector3[Trail.SegmentsPerChunk + 1];
                Array.Clear(Chunks[i].Points, 0, Chunks[i].Points.Length);
                // Min starts at 128 on each axis and Max at zero, and UpdateChunk only ever widens
                // them.
                Chunks[i].Min = Vector2.One * 128f;
                Chunks[i].Max = Vector2.Zero;
                Chunks[i].Active = false;
                Chunks[i].Current = false;
            }


            // Two triangles per segment. For segment k, vertices 2k and 2k+1 sit at point k and
            // vertices 2k+2 and 2k+3 at point k+1; for example, k = 1 gives 2, 3, 5 and 2, 5, 4.
            TrailIndices = new int[SegmentsPerChunk * 6];
            //index data builder
            for (int lineSegment = 0; lineSegment < SegmentsPerChunk; lineSegment++)
            {
                TrailIndices[lineSegment * 6] = lineSegment * 2;
                TrailIndices[lineSegment * 6 + 1] = lineSegment * 2 + 1;
                TrailIndices[lineSegment * 6 + 2] = lineSegment * 2 + 3;
                TrailIndices[lineSegment * 6 + 3] = lineSegment * 2;
                TrailIndices[lineSegment * 6 + 4] = lineSegment * 2 + 3;
                TrailIndices[lineSegment * 6 + 5] = lineSegment * 2 + 2;
            }
        }

        /// <summary>
        /// Set the starting position of the trail
        /// </summary>
        public void SetStartingPos(Snake Owner)
        {
            Vector3 dir = new Vector3(Owner.Direction.X, Owner.Direction.Y, 0);
            Vector3 pos = new Vector3(Owner.Position.X, Owner.Position.Y, 0);
            // Offsets perpendicular to the facing by Radius: facing (1, 0) with radius r gives
            // left (x, y - r) and right (x, y + r).
            Vector3 left = new Vector3(pos.X + (dir.Y * Owner.Radius),
                         pos.Y - (dir.X * Owner.Radius), 0);
            Vector3 right = new Vector3(pos.X - (dir.Y * Owner.Radius),
                         pos.Y + (dir.X * Owner.Radius), 0);

            CurrentChunk = 0;
            CurrentSegment = 0;
            Chunks[CurrentChunk].Active = true;
            Chunks[CurrentChunk].Current = true;

            // Segments -1, 0 and 1 write points 0, 1 and 2, all at the start position with U 0, so
            // the first segment has zero length and the head is point 1.
            UpdateChunk(ref Chunks[CurrentChunk], -1, ref pos, ref left, ref right, 0);
            UpdateChunk(ref Chunks[CurrentChunk], 0, ref pos, ref left, ref right, 0);
            UpdateChunk(ref Chunks[CurrentChunk], 1, ref pos, ref left, ref right, 0);
        }

        public void Update(Snake Owner)
        {
            Vector3 dir;
            // A stationary snake keeps its facing, since normalising a zero velocity would divide
            // by zero.
            if (Owner.Velocity.LengthSquared()==0)
            {
                dir = new Vector3();
                dir.X = Owner.Direction.X;
                dir.Y = Owner.Direction.Y;
                dir.Z = 0;
            }
            else
            {
                dir = new Vector3();
                dir.X = Owner.Velocity.X;
                dir.Y = Owner.Velocity.Y;
                dir.Z = 0;
                dir.Normalize();
            }

            Vector3 pos = new Vector3(Owner.Position.X, Owner.Position.Y, 0);
            Vector3 left = new Vector3(pos.X + (dir.Y * Owner.Radius),
                         pos.Y - (dir.X * Owner.Radius), 0);
            Vector3 right = new Vector3(pos.X - (dir.Y * Owner.Radius),
                         pos.Y + (dir.X * Owner.Radius), 0);

            // Squared distance from the last committed point, point CurrentSegment, to where the
            // snake is now.
            float distance = (pos - (Chunks[CurrentChunk].Points[CurrentSegment])).LengthSquared();

            // For example, with SegmentLength 1, moving 1.2 units gives 1.44 > 1, so the head is
            // fixed in place and a new segment begins.
            if (distance > Trail.SegmentLengthSquared)
            {
                UpdateChunk(ref Chunks[CurrentChunk], CurrentSegment, ref pos, ref left, ref right, Owner.Distance);
                CurrentSegment++;
                if (CurrentSegment >= Trail.SegmentsPerChunk)
                {

                    Chunks[CurrentChunk].Current = false;
                    // Wraps around and overwrites the oldest chunk, whose bounds start again. Its
                    // first point is seeded with the current position so the strip stays
                    // continuous across chunks.
                    CurrentChunk = (CurrentChunk + 1) % Trail.NumberOfChunks;
                    Chunks[CurrentChunk].Min = Vector2.One * 128f;
                    Chunks[CurrentChunk].Max = Vector2.Zero;
                    Chunks[CurrentChunk].Active = true;
                    Chunks[CurrentChunk].Points[0] = pos;
                    Chunks[CurrentChunk].VertexData[0].Position = right;
                    Chunks[CurrentChunk].VertexData[1].Position = left;
                    Chunks[CurrentChunk].VertexData[0].TextureCoordinate.X = Owner.Distance;
                    Chunks[CurrentChunk].VertexData[0].TextureCoordinate.Y = 1f;
                    Chunks[CurrentChunk].VertexData[1].TextureCoordinate.X = Owner.Distance;
                    Chunks[CurrentChunk].VertexData[1].TextureCoordinate.Y = 0f;
                    Chunks[CurrentChunk].Current = true;

                    CurrentSegment = 0;
                }
            }

            // Moves the head, point CurrentSegment + 1, to the snake's position; right after a
            // commit it coincides with the point just fixed.
            UpdateChunk(ref Chunks[CurrentChunk], CurrentSegment, ref pos, ref left, ref right, Owner.Distance);
        }

        /// <summary>
        /// Update a chunk
        /// </summary>
        private void UpdateChunk(ref Chunk chunk, int segment, ref Vector3 pos, ref Vector3 left, ref Vector3 right, float u)
        {
            // The caller's segment value s writes point s+1 and vertices 2s+2 and 2s+3. The bounds
            // only ever grow until the chunk is reused.
            chunk.Points[segment + 1] = pos;
            chunk.VertexData[(segment + 1) * 2].Position = right;
            chunk.VertexData[(segment + 1) * 2 + 1].Position = left;
            chunk.VertexData[(segment + 1) * 2].TextureCoordinate.X = u;
            chunk.VertexData[(segment + 1) * 2].TextureCoordinate.Y = 1f;
            chunk.VertexData[(segment + 1) * 2 + 1].TextureCoordinate.X = u;
            chunk.VertexData[(segment + 1) * 2 + 1].TextureCoordinate.Y = 0f;
            // The bounds cover both edge vertices, not just the centre point.
            chunk.Min.X = Math.Min(chunk.Min.X, Math.Min(right.X, left.X));
            chunk.Min.Y = Math.Min(chunk.Min.Y, Math.Min(right.Y, left.Y));
            chunk.Max.X = Math.Max(chunk.Max.X, Math.Max(right.X, left.X));
            chunk.Max.Y = Math.Max(chunk.Max.Y, Math.Max(right.Y, left.Y));
        }

        /// <summary>
        /// Perform a collision detection and retrun true if a collision occurs
        /// </summary>
        public bool Pick(ref Vector2 origin, float radius)
        {
            // A window of 0 to 1 covers every segment from the head back to MaxLength.
            return Pick(ref origin, radius, 0f, 1f);
        }

        /// <summary>
        /// Perform a restricted distance collision test
        /// </summary>
        public bool Pick(ref Vector2 origin, float radius, float minLength, float maxLength)
        {
            for (int chunkNum = 0; chunkNum < Chunks.Length; chunkNum++)
            {
                Trail.Chunk chunk = Chunks[chunkNum];
                if (!chunk.Active)
                    continue;

                // An axis-aligned bounds check, grown by radius, skips chunks the origin cannot
                // touch.
                if (origin.X < chunk.Min.X - radius || origin.Y < chunk.Min.Y - radius ||
                    origin.X > chunk.Max.X + radius || origin.Y > chunk.Max.Y + radius)
                {
                    continue;
                }

                Vector2 start = new Vector2();
                Vector2 end = new Vector2();

                // The chunk being written ends at the head; its points past the head are old.
                for (int i = 0; i < (chunk.Current ? CurrentSegment + 1 : chunk.Points.Length-1); i++)
                {
                    start.X = chunk.Points[i].X;
                    start.Y = chunk.Points[i].Y;
                    end.X = chunk.Points[i + 1].X;
                    end.Y = chunk.Points[i + 1].Y;

                    Vector2 v = origin - start;
                    Vector2 u = end - start;

                    // Projection of the origin onto the segment, scaled by the segment's length.
                    float d = Vector2.Dot(v, u);
                    float lengthSquared = u.LengthSquared();

                    float distSqrd = float.MaxValue;
                    // Finds the closest point on the segment: the end when the projection lies
                    // beyond it, the start when it lies before it, and otherwise the projection
                    // itself. A zero-length segment has d equal to zero and takes the start
                    // branch, so nothing is divided by zero. For example, start (0, 0), end (2, 0)
                    // and origin (1, 1) give d = 2, a squared length of 4, closest point (1, 0)
                    // and a squared distance of 1.
                    if (d > lengthSquared)
                    {
                        //Use Dist of End
                        Vector2 testV = origin - end;
                        distSqrd = testV.LengthSquared();
                    }
                    else if (d <= 0)
                    {
                        //Use Dist of Start
                        Vector2 testV = origin - start;
                        distSqrd = testV.LengthSquared();
                    }
                    else
                    {
                        //Calc using d over the squared length as the fraction along
                        distSqrd = (origin - (start + ((u * d) / lengthSquared))).LengthSquared();
                    }

                    // The comparison uses squared distances, so the radius is squared too, and a
                    // circle touching exactly at the radius still counts.
                    if (distSqrd > radius * radius)
                        continue;

                    //Test distance
                    float distanceFromHead = GetDistanceFromHead(i, chunkNum, 0);
                    distanceFromHead /= Trail.MaxLength;
                    if (distanceFromHead >= minLength && distanceFromHead <= maxLength)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public float GetDistanceFromHead(int segment, int chunk, float localAlpha)
        {
            // Returns the head vertex's U minus the given point's U; both hold the snake's
            // travelled distance at the time they were written.
            float currentU = Chunks[CurrentChunk].VertexData[(CurrentSegment + 1) * 2].TextureCoordinate.X;
            float u = Chunks[chunk].VertexData[segment * 2].TextureCoordinate.X;
            return (currentU - u);
        }

        internal void Reset()
        {
            // Reallocates zeroed arrays and deactivates every chunk, but leaves CurrentChunk and
            // CurrentSegment untouched; SetStartingPos resets those and activates chunk 0.
            for (int i = 0; i < NumberOfChunks; i++)
            {
                Chunks[i].VertexData = new VertexPositionTexture[(Trail.SegmentsPerChunk + 1) * 2];
                Array.Clear(Chunks[i].VertexData, 0, Chunks[i].VertexData.Length);
                Chunks[i].Points = new Vector3[Trail.SegmentsPerChunk + 1];
                Array.Clear(Chunks[i].Points, 0, Chunks[i].Points.Length);
                Chunks[i].Min = Vector2.One * 128f;
                Chunks[i].Max = Vector2.Zero;
                Chunks[i].Active = false;
                Chunks[i].Current = false;
            }
        }
    }
}
