/*
 * Builds a timeline from three effects registered under string keys and a fixed event schedule:
 * stats and robot start at time 0, the robot scene selects camera 1, robot animation 1 starts at
 * 7000, and the demo stops at 200000.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class EvvodexTimeline : Timeline
    {
        public EvvodexTimeline(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {

        }


        protected override void addAllEffects()
        {
            effects.Add("robot", new RobotScene(game, graphics));
            effects.Add("glow", new GlowEffect(game, graphics));
            effects.Add("stats", new StatsEffect(game, graphics));
        }

        protected override void addAllEvents()
        {
           
            addEvent(000, "stats", eType.Begin);

            addEvent(    0, "robot",    eType.InitAndBegin);
            addEvent(    0, "robot",    eType.SelectCamera, 1);
            addEvent( 7000, "robot",    eType.RobotAnim, 1);
            addEvent(200000, "", eType.StopDemo);

            // Sorting after every event is added lets addEvent calls appear in any order.
            events.Sort(compareEventTimes);
        }
        
   }
}
