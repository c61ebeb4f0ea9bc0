using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

// Demo keeps its VSM and FullScreen in statics and the gamepad is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
            get { return DemoHarness.field<Timeline>(this, "timeline"); }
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

        // hands one event to an effect, as a timeline does
        public static void send(DemoEffect e, long time, DemoEffect.eType type, float par1 = 0, float par2 = 0, float par3 = 0, float par4 = 0)
        {
            DemoEvent ev = new DemoEvent(time, null, type);
            ev.par1 = par1;
            ev.par2 = par2;
            ev.par3 = par3;
            ev.par4 = par4;
            e.handleEvent(ev);
        }

        public static void play(Timeline t, long from, long to, long step)
        {
            for (long time = from; time <= to; time += step)
                t.render(time);
        }
    }
}
