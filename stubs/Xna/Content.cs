// Stand-in for XNA Framework 2.0: the content manager. No asset files exist, so it serves blank placeholders.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        private const int TextureSize = 64;

        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        private readonly IServiceProvider serviceProvider;

        public ContentManager(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        // The same asset name gives the same object until Unload.
        public T Load<T>(string assetName)
        {
            object asset;
            if (loaded.TryGetValue(assetName, out asset) && asset is T)
                return (T)asset;
            // Any name gives a blank placeholder here, where XNA reads the compiled asset file and
            // throws ContentLoadException if it is missing.
            asset = Create(typeof(T));
            loaded[assetName] = asset;
            return (T)asset;
        }

        public void Unload()
        {
            // This only forgets the assets here; XNA also disposes them.
            loaded.Clear();
        }

        private object Create(Type type)
        {
            GraphicsDevice device = null;
            IGraphicsDeviceService service = serviceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            if (service != null)
                device = service.GraphicsDevice;

            if (type == typeof(Texture2D))
                return new Texture2D(device, TextureSize, TextureSize, 1, ResourceUsage.WriteOnly, SurfaceFormat.Color);
            if (type == typeof(TextureCube))
                return new TextureCube(TextureSize);
            if (type == typeof(SpriteFont))
                return new SpriteFont();
            if (type == typeof(Effect))
                return new Effect(device);
            if (type == typeof(Model))
            {
                Model model = new Model();
                model.Tag = SkinningData.CreatePlaceholder();
                return model;
            }
            throw new NotSupportedException("No placeholder for assets of type " + type.Name);
        }
    }
}
