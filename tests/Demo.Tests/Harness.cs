using System.Reflection;
using Microsoft.Xna.Framework;

namespace Demo.Tests
{
    /// <summary>
    /// Demo as Program builds it, initialised as Run starts it, with its frame and unload steps
    /// opened to the tests.
    /// </summary>
    class DemoHarness : Demo
    {
        public DemoHarness()
        {
            Initialize();
        }

        public GraphicsDeviceManager manager
        {
            get { return (GraphicsDeviceManager)Services.GetService(typeof(IGraphicsDeviceManager)); }
        }

        // the Demo's own DemoTimeline, loaded and reset
        public Timeline timeline
        {
            get { return field<Timeline>(this, "timeline"); }
        }

        public void frame()
        {
            Update(new GameTime());
            Draw(new GameTime());
        }

        public void unload()
        {
            UnloadGraphicsContent(true);
        }

        public static T field<T>(object o, string name)
        {
            for (System.Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                    return (T)f.GetValue(o);
            }
            throw new System.MissingFieldException(name);
        }

        public static void play(Timeline t, long from, long to, long step)
        {
            for (long time = from; time <= to; time += step)
                t.render(time);
        }
    }
}
