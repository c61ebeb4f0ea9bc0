/*
 * Runs a show: a subclass fills a name-keyed table of effects and a list of events from the
 * constructor, and each render call first dispatches every due event to the effect it names, then
 * draws all effects in the order they were added. loadContent, unloadContent and reset pass
 * through to each effect, and reset also rewinds dispatch so the events play again from the start.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Demo
{
    /// <summary>
    /// A show: named effects, drawn in the order they are added, and a time-ordered list of
    /// events that switch them on and off and set their parameters.
    /// </summary>
    abstract class Timeline : DemoEffect
    {
        public OrderedDictionary<string, DemoEffect> effects;
        public List<DemoEvent> events;

        // index of the first event not dispatched yet
        int nextEvent;

        public Timeline(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            effects = new OrderedDictionary<string, DemoEffect>();
            events = new List<DemoEvent>();
            nextEvent = 0;

            // Both run inside the base constructor, before the subclass's own constructor body, so
            // they can rely only on the subclass's field initialisers.
            addAllEffects();
            addAllEvents();
        }

        protected abstract void addAllEffects();

        protected abstract void addAllEvents();

        // events of one time keep the order in which they were added
        public static int compareEventTimes(DemoEvent a, DemoEvent b)
        {
            int byTime = a.time.CompareTo(b.time);
            return byTime != 0 ? byTime : a.order.CompareTo(b.order);
        }

        /// <summary>
        /// Leaves par1 to par4, sParam and subEffParam as DemoEvent's constructor sets them.
        /// </summary>
        protected void addEvent(long time, string name, eType type)
        {
            events.Add(new DemoEvent(time, name, type));
        }

        protected void addEvent(long time, string name, eType type, float par1)
        {
            addEvent(time, name, type, par1, 0, 0, 0);
        }

        protected void addEvent(long time, string name, eType type, float par1, float par2, float par3, float par4)
        {
            DemoEvent ev = new DemoEvent(time, name, type);
            ev.par1 = par1;
            ev.par2 = par2;
            ev.par3 = par3;
            ev.par4 = par4;
            events.Add(ev);
        }

        protected void addEvent(long time, string name, eType type, string sParam)
        {
            DemoEvent ev = new DemoEvent(time, name, type);
            ev.sParam = sParam;
            events.Add(ev);
        }

        protected void addEvent(long time, string name, eType type, Interpolator subEffParam)
        {
            DemoEvent ev = new DemoEvent(time, name, type);
            ev.subEffParam = subEffParam;
            events.Add(ev);
        }

        public override void loadContent()
        {
            base.loadContent();
            foreach (DemoEffect e in effects.Values)
                e.loadContent();
        }

        public override void unloadContent()
        {
            foreach (DemoEffect e in effects.Values)
                e.unloadContent();
            // The base unloads after the effects, the reverse of loadContent.
            base.unloadContent();
        }

        public override void reset()
        {
            base.reset();
            foreach (DemoEffect e in effects.Values)
                e.reset();
            // Rewinding the index lets the events replay; without reset, render never resends an
            // event, even if time goes back.
            nextEvent = 0;
        }

        public override void render(long time)
        {
            // Every event whose time has come goes out before the frame is drawn.
            while (nextEvent < events.Count && events[nextEvent].time <= time)
            {
                // The index only moves forward, so events must be sorted by time: an event listed
                // after a later one waits for it. With times 0, 500, 500, 1000, render(600) sends
                // the first three and leaves nextEvent at 3.
                DemoEvent ev = events[nextEvent++];
                DemoEffect effect;

                // StopDemo exits whatever effect it names; any other event whose name is null or
                // not in effects is dropped.
                if (ev.type == eType.StopDemo)
                    game.Exit();
                else if (ev.effect != null && effects.TryGetValue(ev.effect, out effect))
                    effect.handleEvent(ev);
            }

            // Every effect gets render on every frame, whether or not an event has reached it.
            foreach (DemoEffect e in effects.Values)
                e.render(time);
        }
    }
}
