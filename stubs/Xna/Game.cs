// Stand-in for XNA Framework 2.0: the game loop, its services and the graphics device manager. No window is opened.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four
    }

    /// <summary>
    /// This carries no times in this stub, unlike XNA's GameTime, which holds elapsed and total
    /// game and real time.
    /// </summary>
    public class GameTime
    {
        public GameTime()
        {
        }
    }

    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object provider)
        {
            services[type] = provider;
        }

        public object GetService(Type type)
        {
            object provider;
            services.TryGetValue(type, out provider);
            return provider;
        }
    }

    public interface IGraphicsDeviceManager
    {
    }

    public class Game : IDisposable
    {
        // About 60 frames a second.
        private static readonly TimeSpan FrameTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

        private readonly GameServiceContainer services = new GameServiceContainer();
        private bool exiting;

        public GameServiceContainer Services
        {
            get { return services; }
        }

        public bool IsExiting
        {
            get { return exiting; }
        }

        public void Run()
        {
            Initialize();
            GameTime gameTime = new GameTime();
            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan next = TimeSpan.Zero;
            while (!exiting)
            {
                Update(gameTime);
                if (exiting)
                    break;
                Draw(gameTime);

                // When a frame runs late, the schedule restarts from now instead of catching up
                // with extra Update calls, unlike XNA's fixed time step.
                next += FrameTime;
                TimeSpan wait = next - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                else
                    next = clock.Elapsed;
            }
            UnloadGraphicsContent(true);
        }

        public void Exit()
        {
            exiting = true;
        }

        public void Dispose()
        {
        }

        protected virtual void Initialize()
        {
            LoadGraphicsContent(true);
        }

        protected virtual void LoadGraphicsContent(bool loadAllContent)
        {
        }

        protected virtual void UnloadGraphicsContent(bool unloadAllContent)
        {
        }

        protected virtual void Update(GameTime gameTime)
        {
        }

        protected virtual void Draw(GameTime gameTime)
        {
        }
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService, IGraphicsDeviceManager
    {
        public GraphicsDeviceManager(Game game)
        {
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
            game.Services.AddService(typeof(IGraphicsDeviceManager), this);
        }

        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        /// <summary>
        /// This stays null until ApplyChanges is called, whereas XNA creates the device when Run
        /// starts, before Initialize.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get; private set; }

        // Creates the device at once, or resizes it.
        public void ApplyChanges()
        {
            if (GraphicsDevice == null)
                GraphicsDevice = new GraphicsDevice();
            GraphicsDevice.PresentationParameters.BackBufferWidth = PreferredBackBufferWidth;
            GraphicsDevice.PresentationParameters.BackBufferHeight = PreferredBackBufferHeight;
            GraphicsDevice.PresentationParameters.BackBufferFormat = SurfaceFormat.Color;
            Viewport viewport = new Viewport();
            viewport.Width = PreferredBackBufferWidth;
            viewport.Height = PreferredBackBufferHeight;
            GraphicsDevice.Viewport = viewport;
        }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }
}
