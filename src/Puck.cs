using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace Slither
{
	//a puck is a only a head, which is a ship following a simple pursuit path system
	public class Puck
	{
		public Vector2 Position;
		public Vector2 Direction=Vector2.UnitX;
		public float Radius=1;
		public bool Alignment=true;

		/// <summary>
		/// always call pucks before all of the instanced pucks, or they werent be set up
		/// </summary>
		/// <param name="filename"></param>
		public static void LoadContent(String filename)
		{
			using (XmlReader reader = XmlReader.Create(filename))
			{
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "GoodPuck")
						{
							GoodTexture=SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
						}
						else if (reader.Name == "BadPuck")
						{
							BadTexture=SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
						}
					}
				}
			}
		}

		//load the puck from the editor
        public void LoadFromXML(XmlReader reader)
        {
            // attributes are read in this fixed order; a missing attribute leaves the reader on
            // the previous one and parses that value again.
            reader.MoveToAttribute("Alignment");
            Alignment = bool.Parse(reader.Value);
            reader.MoveToAttribute("Radius");
            // read as XML numbers, the form SaveLevel writes, whatever the current culture.
            Radius = XmlConvert.ToSingle(reader.Value);
            reader.MoveToAttribute("StartPositionX");
            Position.X = XmlConvert.ToSingle(reader.Value);
            reader.MoveToAttribute("StartPositionY");
            Position.Y = XmlConvert.ToSingle(reader.Value);
        }

        public void Update()
        {

        }

        /// <summary>
        /// this is entirely sprite based, because it doesnt do any 3d stuff, and Im done messing around in managed directX
        /// </summary>
        public void Draw()
        {
            Texture2D tex=GoodTexture;
            // Alignment true draws the good texture, false the bad one.
            if (!Alignment)
            {
                tex = BadTexture;
            }
            Vector2 drawPos = Vector2.Zero;
            float scale = 1;

            SlitherGame.GameSpaceToScreenSpace(Position, Radius, ref drawPos, ref scale);
            // texture width maps to the puck diameter, twice Radius in screen units.
            scale = scale * 2 / tex.Width;

            Vector2 origin;
            origin.X = tex.Width / 2f;
            origin.Y = tex.Height / 2f;

            float theta = (float)Math.Atan2(Direction.Y, Direction.X);
            SlitherGame.Sprites.Draw(tex,
                drawPos,
                null, Color.White, theta, origin, scale,
                SpriteEffects.None, 0);
        }

        public static Texture2D GoodTexture = null;
        public static Texture2D BadTexture = null;

        public static SamplerState PuckSampler = new SamplerState();
    }
}
