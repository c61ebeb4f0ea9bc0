// Stand-in for XNA Framework 2.0: sprite batch and sprite font. The batch draws nothing; it keeps what was drawn since its last Begin.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SpriteBlendMode
    {
        None,
        AlphaBlend,
        Additive
    }

    public enum SpriteSortMode
    {
        Deferred
    }

    public enum SaveStateMode
    {
        None
    }

    public enum SpriteEffects
    {
        None
    }

    public class SpriteFont
    {
        internal SpriteFont()
        {
        }
    }

    // One Draw or DrawString call, for tests to read.
    public class SpriteItem
    {
        public Texture2D Texture { get; set; }
        public Rectangle Destination { get; set; }
        public Rectangle? Source { get; set; }
        public Color Color { get; set; }
        public string Text { get; set; }
        public Vector2 Position { get; set; }
        public float Scale { get; set; }
    }

    public class SpriteBatch
    {
        /// <summary>
        /// The device is ignored here, so a null one is accepted. XNA's SpriteBatch throws
        /// ArgumentNullException for it.
        /// </summary>
        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            Items = new List<SpriteItem>();
            BlendMode = SpriteBlendMode.AlphaBlend;
        }

        public List<SpriteItem> Items { get; private set; }
        public SpriteBlendMode BlendMode { get; private set; }

        public void Begin()
        {
            Begin(SpriteBlendMode.AlphaBlend);
        }

        public void Begin(SpriteBlendMode blendMode)
        {
            Begin(blendMode, SpriteSortMode.Deferred, SaveStateMode.None);
        }

        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
            BlendMode = blendMode;
            Items.Clear();
        }

        public void End()
        {
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Draw(texture, destinationRectangle, null, color);
        }

        /// <summary>
        /// No check is made that Begin came first or that End came between two Begins. XNA throws
        /// InvalidOperationException in those cases.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            SpriteItem item = new SpriteItem();
            item.Texture = texture;
            item.Destination = destinationRectangle;
            item.Source = sourceRectangle;
            item.Color = color;
            item.Position = new Vector2(destinationRectangle.X, destinationRectangle.Y);
            item.Scale = 1;
            Items.Add(item);
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            DrawString(spriteFont, text, position, color, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            SpriteItem item = new SpriteItem();
            item.Text = text;
            item.Position = position;
            item.Color = color;
            item.Scale = scale;
            Items.Add(item);
        }
    }
}
