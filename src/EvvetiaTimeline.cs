/*
 * Builds the demo's script: addAllEffects registers each effect object under a string key, and
 * addAllEvents schedules timed events that name those keys, with an event type and, where needed,
 * numbers, a path or an interpolator as arguments. Both override Timeline hooks, and every key
 * used in addEvent must match one added in addAllEffects. Events are written grouped by effect
 * rather than in time order, so the list is sorted with compareEventTimes once all of them are
 * added.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Demo
{
    class EvvetiaTimeline : Timeline
    {
        public EvvetiaTimeline(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
        }

        protected override void addAllEffects()
        {
            // Each key gets its own instance, so "fade" and "flash" are two separate FlashEffect
            // objects with separate state even though they share a type.
            effects.Add("scroll", new ScrollerEffect(game, graphics));
            effects.Add("eff3d", new DemoEffect3d(game, graphics, "Content/Models/p2_saucer"));
            effects.Add("claws", new MivariaScene(game, graphics));
            effects.Add("robot", new RobotScene(game, graphics));
            effects.Add("waves", new WaveEffect(game, graphics));
            effects.Add("liquid", new LiquidEffect(game, graphics));
            effects.Add("deferred", new DeferredEffect(game, graphics));
            effects.Add("bees", new BeeEffect(game, graphics));
            effects.Add("end", new EndImageEffect(game, graphics));
            effects.Add("boids", new LiquidBoidScene(game, graphics));
            effects.Add("splines", new SplineEffect(game, graphics));
            effects.Add("glow", new GlowEffect(game, graphics));
            effects.Add("wipe", new WipeEffect(game, graphics));
            effects.Add("fade", new FlashEffect(game, graphics));
            effects.Add("text", new TextEffect(game, graphics));
            effects.Add("edge", new EdgeDetectEffect(game, graphics));
            // frontimg is given both logo paths at construction; the SetTexture events below pick
            // between them by the same paths.
            effects.Add("frontimg", new ImageEffect(game, graphics, "Content/Textures/logo_evoiddroid", "Content/Textures/logo_excessprocess"));
            effects.Add("change", new ChangeImageEffect(game, graphics, "Content/Textures/storycrop1"));
            effects.Add("flash", new FlashEffect(game, graphics));
            effects.Add("stats", new StatsEffect(game, graphics));
        }

        protected override void addAllEvents()
        {
            // Points pair a key from 0 to 4750 with a value that alternates between 0 and 1, with
            // gaps shrinking from 1000 to 250 and a last value of 0.5; the object is handed to
            // frontimg by the SetInterpolator event at 10000.
            SineInterpolation si = new SineInterpolation();
            si.addPoint(0, 0.0f);
            si.addPoint(1000, 1.0f);
            si.addPoint(2000, 0.0f);
            si.addPoint(3500, 1.0f);
            si.addPoint(4000, 0.0f);
            si.addPoint(4250, 1.0f);
            si.addPoint(4500, 0.0f);
            si.addPoint(4750, 0.5f);

            addEvent(0, "stats", eType.Begin);
            addEvent(0, "bees", eType.InitAndBegin);
            addEvent(10000, "bees", eType.End);
            addEvent(10000, "liquid", eType.InitAndBegin);
            addEvent(10000, "frontimg", eType.InitAndBegin);
            // Texture and interpolator are set at the same time as InitAndBegin; the logo switches
            // to the second path at 12000 and the effect ends at 15000.
            addEvent(10000, "frontimg", eType.SetTexture, "Content/Textures/logo_evoiddroid");
            addEvent(10000, "frontimg", eType.SetInterpolator, si);
            addEvent(12000, "frontimg", eType.SetTexture, "Content/Textures/logo_excessprocess");
            addEvent(15000, "frontimg", eType.End);
            addEvent(15000, "scroll", eType.ShakeStart);
            addEvent(20000, "scroll", eType.ShakeStart);

            addEvent(0, "waves", eType.WavesLandSpeed, 0.02f);
            addEvent(0, "waves", eType.WavesLandHeight, 0.0f);
            addEvent(0, "waves", eType.WavesLandHeightTarget, 0.6f);
            addEvent(20000, "waves", eType.SelectCamera, 1.0f);

            addEvent(5000, "edge", eType.InitAndBegin);
            addEvent(6000, "edge", eType.FadeSpeed, 1.0f);
            addEvent(7000, "edge", eType.FadeIn);
            addEvent(10000, "edge", eType.FadeOut);
            addEvent(12000, "edge", eType.End);

            addEvent(15000, "liquid", eType.StartAnimation);
            addEvent(25000, "liquid", eType.StartAnimation);
            addEvent(35000, "liquid", eType.StopAnimation);
            addEvent(25000, "liquid", eType.ShakeStart);

            // X Smile
            addEvent(5000, "change", eType.InitAndBegin);
            // Alpha is stepped by hand every 200 from 0.2 to 1.0 (0.9 at 6000), with FadeSpeed 0
            // during the steps and 0.5 from 6200, when the last step is reached.
            addEvent(5000, "change", eType.FadeType, 1.0f);
            addEvent(5000, "change", eType.FadeSpeed, 0.0f);
            addEvent(5200, "change", eType.FadeAlpha, 0.2f);
            addEvent(5400, "change", eType.FadeAlpha, 0.4f);
            addEvent(5600, "change", eType.FadeAlpha, 0.6f);
            addEvent(5800, "change", eType.FadeAlpha, 0.8f);
            addEvent(6000, "change", eType.FadeAlpha, 0.9f);
            addEvent(6200, "change", eType.FadeAlpha, 1.0f);
            addEvent(6200, "change", eType.FadeSpeed, 0.5f);

            // Flash x smile
            addEvent(6200, "flash", eType.InitAndBegin);
            // The flash starts at 6200, the time change reaches alpha 1.0, and its duration of 200
            // matches the End event at 6400 (6200 + 200).
            addEvent(6200, "flash", eType.FlashDuration, 200f);
            addEvent(6200, "flash", eType.FlashColor, 1, 1, 1, 0.5f);
            addEvent(6400, "flash", eType.End);
            
            // Therapy smile
            addEvent(10000, "change", eType.FadeType, 0.0f);
            addEvent(10000, "change", eType.FadeSpeed, 1.0f);
            addEvent(10000, "change", eType.FadeOut);
            addEvent(10000, "change", eType.FadeDirection, -1, -1, 0, 0);
            addEvent(15000, "change", eType.End);
            
            addEvent(3000, "glow", eType.Begin);
            addEvent(3000, "glow", eType.GlowPreset, 1f);

            addEvent(100000, "glow", eType.End);
            // StopDemo targets no effect and so carries an empty key; at 200000 it comes after
            // every other event, including glow ending at 100000.
            addEvent(200000, "", eType.StopDemo);

            events.Sort(compareEventTimes);
        }
    }
}
