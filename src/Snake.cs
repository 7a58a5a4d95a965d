using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace Slither
{
	//class to hold info for the snake
	public class Snake
	{
		public float Radius=1;
		public Vector2 Position;
		public Vector2 Direction;
		public Vector2 Velocity;
		public float Distance;
		public Trail Tail=new Trail();
		public Matrix View=Matrix.Identity;
		public Matrix Projection=Matrix.Identity;
		public float Speed=20;//world units per second
		public float MaxTurnRate=.1f; //turning speed of the head in radians per update
		public float DeadZone=.1f; //for the analog stick dead zone
		public float TailEndZone=5; //length from the end of the tail to the beginning that doesnt collide for closing the tail
		public float TailBiteSize=1; //radius for theend of trail that can close on self

		public Texture2D Head;
		public Effect HeadEffect;

		//buffer between two snakes to end the tail safely
		public float TailEndZoneBuffer=0;


		/// <summary>
		/// load the snake model and other content
		/// </summary>
		public void LoadContent(string filename)
		{
			using (XmlReader reader = XmlReader.Create(filename))
			{
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "Speed")
						{
							
							Speed=reader.ReadElementContentAsFloat();		
						}
						else if (reader.Name == "TurnRate")
						{
							MaxTurnRate=reader.ReadElementContentAsFloat();	
						}
						else if (reader.Name == "Radius")
						{
							Radius=reader.ReadElementContentAsFloat();
						}
						else if (reader.Name == "HeadTexture")
						{
							Head=SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
						}
						else if (reader.Name == "StartPositionX")
						{
							Position.X=reader.ReadElementContentAsFloat();
						}
						else if (reader.Name == "StartPositionY")
						{
							Position.Y=reader.ReadElementContentAsFloat();
						}
						else if (reader.Name == "StartDirectionX")
						{
							Direction.X=reader.ReadElementContentAsFloat();
							// velocity starts as the raw direction; Update overwrites it with
							// Speed each frame.
							Velocity.X=Direction.X;
						}
						else if (reader.Name == "StartDirectionY")
						{
							Direction.Y=reader.ReadElementContentAsFloat();
							Velocity.Y=Direction.Y;
						}
					}
				}
			}
			
			// projection and view need the graphics device, so this must run after it is created.
			UpdateProjection(SlitherGame.StageWidth, SlitherGame.StageHeight);
			UpdateView(SlitherGame.StageWidth,SlitherGame.StageHeight);
			Tail.LoadContent(filename);
			// the trail is seeded from the loaded position and direction, so it runs after the XML
			// is read. Its first points hold U 0, so the travelled distance starts again from 0.
			Distance=0;
			Tail.SetStartingPos(this);
		}

		/// <summary>
		/// update the projection matrix, for the style cube to fit on screen
		/// </summary>
		/// <param name="stageWidth"></param>
		/// <param name="stageHeight"></param>
		public void UpdateProjection(float stageWidth, float stageHeight)
		{
			float screenRatio=SlitherGame.Graphics.GraphicsDevice.Viewport.AspectRatio;
			float stageRatio=stageWidth/stageHeight;
			float projWidth=1;
			float projHeight=1;
			// stage wider-than-screen check; the fitting axis uses the stage size and the other
			// grows by the screen aspect so nothing is stretched.
			if (screenRatio>stageRatio)//inverse of the ratio for 3d space
			{
				projHeight=SlitherGame.StageHeight;
				projWidth=projHeight*screenRatio;
			}
			else
			{
				projWidth=SlitherGame.StageWidth;
				projHeight=projWidth/screenRatio;
			}
			// near .5 and far 2 bracket the camera one unit from the z=0 plane.
			Projection=Matrix.CreateOrthographic(projWidth, projHeight, .5f, 2);
		}




		/// <summary>
		/// this handles a very similar view for the model, it takes the matrix and the screen
		/// </summary>
		/// <param name="stageWidth"></param>
		/// <param name="stageHeight"></param>
		public void UpdateView(float stageWidth, float stageHeight)
		{
			float halfStageWidth=stageWidth/2;
			float halfStageHeight=stageHeight/2;

			// camera sits one unit off the plane, centered on the stage, with up as -Y so stage Y
			// grows downward on screen.
			Vector3 front=-Vector3.UnitZ;
			Vector3 pos=Vector3.Zero;
			Vector3 up=-Vector3.UnitY;

			front.X+=halfStageWidth;
			front.Y+=halfStageHeight;
					
			pos.X+=halfStageWidth;
			pos.Y+=halfStageHeight;
				
			View=Matrix.CreateLookAt(front, pos, up);
		}

		//update ship logic (movement and collision)
		public void Update(bool editorMode)
		{

			float time=(float)SlitherGame.Time.ElapsedGameTime.TotalSeconds;

			float curDir=(float)Math.Atan2(Direction.Y, Direction.X);
			// Atan2 returns -pi..pi, adding 2pi and taking the remainder maps it to 0..2pi, e.g.
			// -pi/2 becomes 3pi/2.
			curDir=(curDir+MathHelper.TwoPi)%MathHelper.TwoPi;
			GamePadState pad = GamePad.GetState(PlayerIndex.One);
						
			Vector2 deltaDir=pad.ThumbSticks.Left;
			// stick Y points up while stage Y grows downward, so it is flipped to match the world.
			deltaDir.Y=-deltaDir.Y;
			if (deltaDir.Length()<=DeadZone)
			{
				// inside the dead zone the snake keeps its heading instead of steering toward a
				// near-zero vector.
				deltaDir=Direction;
			}
			// outside the stage edges the wanted direction is forced back inward on that axis,
			// which turns the snake around at the walls.
			if (Position.X<0)
			{
				deltaDir.X=1;
			}
			else if (Position.X>SlitherGame.StageWidth)
			{
				deltaDir.X=-1;
			}
			if (Position.Y<0)
			{
				deltaDir.Y=1;
			}
			else if (Position.Y>SlitherGame.StageHeight)
			{
				deltaDir.Y=-1;
			}
			// Normalize on a zero vector gives NaN, so Direction must never be zero on entry or
			// the angle math breaks.
			deltaDir.Normalize();
			if (!editorMode)//this stops turning rate in editor mode, and makes it a simple vector
			{
				float deltaAngle=(float)Math.Atan2(deltaDir.Y, deltaDir.X);
				deltaAngle=(deltaAngle+MathHelper.TwoPi)%MathHelper.TwoPi;

				float deltaChange=deltaAngle-curDir;
				// wrap the difference into -pi..pi so the head turns the short way, e.g. 0.1 to
				// 6.2 is -0.18 not 6.1.
				if (deltaChange>MathHelper.Pi)
				{
					deltaChange=deltaChange-MathHelper.TwoPi;
				}
				if (deltaChange<-MathHelper.Pi)
				{
					deltaChange=deltaChange+MathHelper.TwoPi;
				}
				// clamp to MaxTurnRate per update, so turning speed depends on frame rate, not on
				// elapsed time.
				deltaChange=Math.Min(MaxTurnRate,Math.Max(-MaxTurnRate,deltaChange));

				float newAngle=curDir+deltaChange;
				Direction.X=(float)Math.Cos(newAngle);
				Direction.Y=(float)Math.Sin(newAngle);
			}
			else
			{
				Direction=deltaDir;
			}
			if (!editorMode)
			{
				Velocity=Direction*Speed;
			}
			else
			{
				// in editor mode speed scales with stick deflection, so a stick inside the dead
				// zone still creeps slowly.
				Velocity=Direction*Speed*GamePad.GetState(PlayerIndex.One).ThumbSticks.Left.Length();
			}
			
			Vector2 gameVelo=Velocity*time;
			Position+=gameVelo;
			Distance+=gameVelo.Length();
			Tail.Update(this);
			// editor mode skips puck pushing so the layout can be edited without moving pucks.
			if (editorMode)
			{
				return;
			}
			foreach (Puck p in SlitherGame.Instance.Pucks)
			{
				//do collision with head for now
				Vector2 dist=p.Position-Position;
				float d = dist.Length();
				if (d>Radius+p.Radius)
				{
					continue;
				}

				// push the puck straight out along the center line by the overlap so the two
				// circles just touch; the head itself is not moved.
				float penetration=Radius+p.Radius-d;
				// d of zero would make this NaN if a puck sits exactly on the head.
				dist.Normalize();
				p.Position=p.Position+dist*penetration;
			}
			
		}

		/// <summary>
		/// returns true if the snake ended its trail right
		/// </summary>
		/// <returns></returns>
		public bool CheckForClosed()
		{
			// only the last TailEndZone units of the trail count as a bite, e.g. MaxLength 100 and
			// zone 5 checks the range 0.95 to 1.
			return Tail.Pick(ref Position, TailBiteSize, (Trail.MaxLength-TailEndZone)/Trail.MaxLength, 1);
		}



		/// <summary>
		/// draw the trail of the snake
		/// works by drawing the ribbon with two triangles in each ribbon
		/// </summary>
		public void Draw()
		{
			Trail.TrailEffect.Parameters["World"].SetValue(Matrix.Identity);
			Trail.TrailEffect.Parameters["View"].SetValue(View);		
			Trail.TrailEffect.Parameters["Projection"].SetValue(Projection);
			Trail.TrailEffect.Parameters["TrailLength"].SetValue(Trail.MaxLength);
			Trail.TrailEffect.Parameters["LeadDistance"].SetValue(Distance);
			Trail.TrailEffect.CurrentTechnique.Passes[0].Apply();
			foreach(Trail.Chunk c in Tail.Chunks)
			{
				if (c.Active)
				{
					// each segment adds two vertices; the current chunk draws only up to
					// CurrentSegment to skip unwritten vertices.
					int maxLength=(Trail.SegmentsPerChunk+1)*2;
					int columns=Trail.SegmentsPerChunk*2;
					if (c.Current)
					{
						maxLength=(Tail.CurrentSegment+2)*2;
						columns=(Tail.CurrentSegment+1)*2;
					}
					//draw the strip
					SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionTexture>(
						PrimitiveType.TriangleList, c.VertexData, 0, maxLength, 
						Trail.TrailIndices, 0, columns, Trail.TrailDec);
				}
			}
		}

		public void DrawSprites()
		{
			Vector2 origin;
			float theta=0;
			float scale=1;
			SlitherGame.Sprites.Begin();
		//draw the trail itself
			foreach(Trail.Chunk c in Tail.Chunks)
			{
				if (c.Active)
				{
					int columns=Trail.SegmentsPerChunk;
					if (c.Current)
					{
						columns=Tail.CurrentSegment;
					}
					//draw the strip
					
					for (int i = 0; i < columns; i++)
					{
						Vector2 A;
						A.X=c.Points[i].X;
						A.Y=c.Points[i].Y;

						Vector2 Adraw=Vector2.Zero;
						SlitherGame.GameSpaceToScreenSpace(A, 1, ref Adraw, ref scale);

						// sprites are scaled so the texture width spans twice the world radius of
						// 1.
						scale=scale*2/Trail.TrailTexture.Width;

						origin.X=Trail.TrailTexture.Width/2f;
						origin.Y=Trail.TrailTexture.Height/2f;

						// reads point i+1, so Points needs one more entry than the segments drawn.
						float dx=c.Points[i+1].X-A.X;
						float dy=c.Points[i+1].Y-A.Y;
						theta=(float) Math.Atan2(dy,dx);
						SlitherGame.Sprites.Draw(Trail.TrailTexture, 
							Adraw,
							null, Color.White, theta, origin, scale,
							SpriteEffects.None,0);

					}				
				}
			}

		//draw the head
			Vector2 drawPos=Vector2.Zero;
			
			SlitherGame.GameSpaceToScreenSpace(Position, Radius, ref drawPos, ref scale);
			// scale the head texture so its width covers the head diameter, two times Radius on
			// screen.
			scale=scale*2/Head.Width;

			origin.X=Head.Width/2f;
			origin.Y=Head.Height/2f;

			theta=(float) Math.Atan2(Direction.Y, Direction.X);
			SlitherGame.Sprites.Draw(Head, 
				drawPos,
				null, Color.White, theta, origin, scale,
				SpriteEffects.None,0);
				
			SlitherGame.Sprites.End();
		}
	}
}
