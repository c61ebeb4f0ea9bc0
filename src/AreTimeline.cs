/*
 * Registers the named effects this timeline can use and queues the timed events that start them
 * and end the demo. addAllEffects fills the base class's effects collection, keyed by name.
 * addAllEvents adds events that refer to those names, then sorts the event list by time. Of the
 * registered effects, the events shown start just "stats" and "liquid", both at time zero.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class AreTimeline : Timeline
    {
	public AreTimeline(Game game, GraphicsDeviceManager graphics) : base(game, graphics)
	{
	}

	protected override void addAllEffects()
	{
	    effects.Add("scroll", new ScrollerEffect(game, graphics));
	    effects.Add("eff3d", new DemoEffect3d(game, graphics, "Content/Models/p2_saucer"));
	    effects.Add("claws", new MivariaScene(game, graphics));
	    effects.Add("robot", new RobotScene(game, graphics));

	    effects.Add("waves", new WaveEffect(game, graphics));
	    effects.Add("liquid", new LiquidEffect(game, graphics));
	    effects.Add("splines", new SplineEffect(game, graphics));
	    effects.Add("glow", new GlowEffect(game, graphics));

	    effects.Add("wipe", new WipeEffect(game, graphics));
	    effects.Add("fade", new FlashEffect(game, graphics));
	    effects.Add("text", new TextEffect(game, graphics));
	    effects.Add("flash", new FlashEffect(game, graphics));

	    effects.Add("stats", new StatsEffect(game, graphics));
	}

	protected override void addAllEvents()
	{
	    addEvent(0, "stats", Timeline.eType.Begin);
	    addEvent(0, "liquid", Timeline.eType.InitAndBegin);
	    // StopDemo targets no effect, so the name is left empty.
	    addEvent(200000, "", Timeline.eType.StopDemo);
	    // The sort runs after every addEvent call, so events can be added in any order and still
	    // fire in time order.
	    events.Sort(Timeline.compareEventTimes);
	}
    }
}
