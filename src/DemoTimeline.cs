/*
 * Gives the Timeline base the demo's content: addAllEffects registers effect instances under
 * string names, and addAllEvents schedules commands that refer to those names. Each addEvent call
 * takes a time, an effect name, an eType command and its arguments, and the events are sorted
 * before playback. Many times are built from the 4064 step, e.g. 42713 + 3 * 4064 = 54905, so
 * scene changes and shakes stay in step with one another. An event reaches an effect only if its
 * name string exactly matches a key added in addAllEffects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demo
{
    class DemoTimeline : Timeline
    {
        public DemoTimeline(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
        }

        /// <summary>
        /// Every name used by addAllEvents must be registered here. Effects of the same class are
        /// still separate instances with their own state.
        /// </summary>
        protected override void addAllEffects()
        {
            effects.Add("scroll", new ScrollerEffect(game, graphics));
            effects.Add("claws", new MivariaScene(game, graphics));
            effects.Add("tunnel", new DeferredEffect(game, graphics));
            effects.Add("robot",new RobotScene(game,graphics));
            effects.Add("beebox", new BeeEffect(game, graphics));
            effects.Add("waves", new WaveEffect(game, graphics));
            effects.Add("liquid", new LiquidEffect(game, graphics));
            effects.Add("metal", new LiquidBoidScene(game, graphics));
            effects.Add("splines", new SplineEffect(game, graphics));
            effects.Add("glow",new GlowEffect(game, graphics));
            effects.Add("wipe", new WipeEffect(game, graphics));
            effects.Add("endimg", new EndImageEffect(game, graphics));
            effects.Add("edge", new EdgeDetectEffect(game, graphics));
            // "image" and "blackbars" are two separate ImageEffect instances, each built with its
            // own texture path. Events can therefore drive the pulsing full-screen image and the
            // cinemascope overlay on their own.
            effects.Add("image", new ImageEffect(game, graphics, "Content/Textures/fullscreen1"));
            // "fade" and "flash" are both FlashEffect but separate objects. A long colour fade can
            // therefore run while short flashes fire over it, without either one resetting the
            // other's colour, direction or duration.
            effects.Add("fade", new FlashEffect(game, graphics));
            effects.Add("change", new ChangeImageEffect(game, graphics, "Content/Textures/fullscreen2"));
            effects.Add("text", new TextEffect(game, graphics));
            effects.Add("flash", new FlashEffect(game, graphics));
            effects.Add("blackbars", new ImageEffect(game, graphics, "Content/Textures/cinemascope"));
            effects.Add("stats", new StatsEffect(game, graphics));
        }

        /// <summary>
        /// Uses two text lists, then adds every event grouped by scene rather than by time. The
        /// sort at the end puts them in time order.
        /// </summary>
        protected override void addAllEvents()
        {
            // Index 0 of each list is a blank entry that is never read: the greeting events read
            // greetings[greetingCount + 1] from 1 upward, and scrollerCount starts at 1.
            List<String> greetings = new List<String>();
            List<String> greetingsText = new List<String>();
            greetings.Add(" ");
            greetings.Add("graphics:");
            greetings.Add("artist a    artist b");
            greetings.Add("music:");
            greetings.Add("composer a composer b");
            greetings.Add("code:");
            greetings.Add("coder a  coder b  coder c");
            greetingsText.Add(" ");
            greetingsText.Add("group alpha");
            greetingsText.Add("group bravo");
            greetingsText.Add("group charlie");
            greetingsText.Add("group delta");
            greetingsText.Add("group echo");
            greetingsText.Add("group foxtrot");
            greetingsText.Add("group golf");
            greetingsText.Add("group hotel");

            // Score bars
            addEvent(0, "blackbars", eType.SetTexture, "Content/Textures/cinemascope");
            // Score bars start at time zero together with a 15000-long black fade, the spline
            // scene and glow preset 6.
            addEvent(0, "blackbars", eType.InitAndBegin);

            addEvent(0, "fade", eType.InitAndBegin);
            addEvent(0, "fade", eType.FlashFadeDirection, 0.0f);
            addEvent(0, "fade", eType.FlashColor, 0.0f, 0.0f, 0.0f, 1.0f);
            addEvent(0, "fade", eType.FlashDuration, 15000);

            // Spline test scene
            addEvent(0, "splines", eType.InitAndBegin);

            addEvent(0, "glow", eType.Begin);
            addEvent(0, "glow", eType.GlowPreset, 6);

            // Over about two seconds the "change" image steps FadeAlpha from 0.6 at 41700 to 0.8
            // at 41900 and 0.99 at 42100, and FadeSpeed drops to 0. It ends at 42713, when the
            // claws scene takes over.
            addEvent(40700, "change", eType.InitAndBegin);
            addEvent(40700, "change", eType.FadeType, 1);
            addEvent(40700, "change", eType.FadeSpeed, 0.4f);

            addEvent(41700, "change", eType.FadeAlpha, 0.6f);
            addEvent(41700, "change", eType.FadeSpeed, 0.1f);

            addEvent(41900, "change", eType.FadeAlpha, 0.8f);

            addEvent(42100, "change", eType.FadeAlpha, 0.99f);
            addEvent(42100, "change", eType.FadeSpeed, 0.0f);

            addEvent(42713, "glow", eType.GlowPreset, 1);
            addEvent(42713, "change", eType.End);

            addEvent(42713, "flash", eType.InitAndBegin);
            addEvent(42713, "flash", eType.FlashDuration, 800);

            addEvent(42713, "splines", eType.End);

            // Claws with camera shake and flash
            addEvent(42713, "claws", eType.InitAndBegin);
            // The claws scene uses camera 1 first and camera 2 from 54905 = 42713 + 3 * 4064.
            addEvent(42713, "claws", eType.SelectCamera, 1);
            addEvent(42713, "claws", eType.ShakeStart);
            // Adds a shake on each of six beats: 42713, 46777, 50841, 54905, 58969 and 63033.
            for(int i = 0; i < 6; i++)
                addEvent(42713 + i*4064, "claws", eType.ShakeStart);
            addEvent(54905, "claws", eType.SelectCamera, 2);

            // At 58969 (42713 + 4 * 4064) the flash is started again with Init.
            addEvent(58969, "flash", eType.Init);

            int greetingCount = 0;
            // The captions alternate between two corners: (0.08, 0.1) near the top left and (0.4,
            // 0.9) near the bottom. The last two TextPos values stay 0.
            float xPos1 = 0.08f, yPos1 = 0.1f;
            float xPos2 = 0.4f, yPos2 = 0.9f;
            // The first caption goes one time unit after 42713, so it sorts after every
            // scene-switch event at 42713. It shows greetings[1], "graphics:".
            addEvent(42713 + greetingCount * 4064 + 1, "text", eType.InitAndBegin);
            addEvent(42713 + greetingCount * 4064 + 1, "text", eType.TextPos, xPos1, yPos1, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064 + 1, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            // Each following caption lands on the next beat: greetingCount 1 gives 46777 with
            // greetings[2], and so on up to greetingCount 5, which gives 63033 with greetings[6].
            addEvent(42713 + greetingCount * 4064, "text", eType.TextPos, xPos2, yPos2, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            addEvent(42713 + greetingCount * 4064, "text", eType.TextPos, xPos1, yPos1, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            addEvent(42713 + greetingCount * 4064, "text", eType.TextPos, xPos2, yPos2, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            addEvent(42713 + greetingCount * 4064, "text", eType.TextPos, xPos1, yPos1, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            addEvent(42713 + greetingCount * 4064, "text", eType.TextPos, xPos2, yPos2, 0.0f, 0.0f);
            addEvent(42713 + greetingCount * 4064, "text", eType.TextMessage, greetings[greetingCount + 1]);
            greetingCount++;
            // greetingCount is 6 here, so the text ends at 42713 + 6 * 4064 = 67097, 97 after the
            // claws scene gives way to the tunnel at 67000.
            addEvent(42713 + greetingCount * 4064, "text", eType.End);

            addEvent(67000, "glow", eType.GlowPreset, 1);
            addEvent(67000, "claws", eType.End);
            addEvent(67000, "tunnel", eType.InitAndBegin);
            addEvent(67000, "flash", eType.Init);

            // A fade with direction 1 over 1500, started at 90026, finishes at 91526, exactly when
            // the tunnel, glow and this fade end.
            addEvent(90026, "fade", eType.FlashFadeDirection, 1.0f);
            addEvent(90026, "fade", eType.FlashColor, 0.0f, 0.0f, 0.0f, 0.0f);
            addEvent(90026, "fade", eType.FlashDuration, 1500);
            addEvent(90026, "fade", eType.InitAndBegin);

            addEvent(91526, "glow", eType.End);
            addEvent(91526, "fade", eType.End);
            addEvent(91526, "tunnel", eType.End);
            addEvent(91526, "flash", eType.Init);
            addEvent(91526, "flash", eType.FlashDuration, 500);

            // FadeType 2 with FadeAlpha 0 and FadeSpeed 0.5, then FadeIn, brings the "change"
            // image in from zero alpha.
            addEvent(91526, "change", eType.InitAndBegin);
            addEvent(91526, "change", eType.FadeType, 2);
            addEvent(91526, "change", eType.FadeAlpha, 0.0f);
            addEvent(91526, "change", eType.FadeSpeed, 0.5f);
            addEvent(91526, "change", eType.FadeIn);

            // Fade in edge detect effect
            addEvent(150497, "edge", eType.InitAndBegin);
            addEvent(150497, "edge", eType.FadeIn);
            addEvent(150497, "edge", eType.FadeAlpha, 0.0f);
            addEvent(150497, "edge", eType.FadeSpeed, 0.5f);

            // These 98667 events come after the 150497 edge events in the source but run before
            // them once sorted. At 98667 the "change" image switches to FadeType 0 and fades out
            // as the waves scene starts.
            addEvent(98667, "change", eType.FadeType, 0);
            addEvent(98667, "change", eType.FadeOut);

            addEvent(98667, "waves", eType.InitAndBegin);
            addEvent(98667, "waves", eType.WavesLandSpeed, 0.02f);
            addEvent(98667, "waves", eType.WavesLandHeight, 0.6f);
            addEvent(98667, "waves", eType.WavesLandHeightTarget, 0.6f);
            addEvent(98667, "waves", eType.SelectCamera, 0.0f);

            // The waves scene changes from camera 0 to camera 1 15000 after it starts. It ends at
            // 152541, 2044 after the edge effect fades in over it.
            addEvent(113667, "waves", eType.SelectCamera, 1.0f);

            addEvent(152541, "edge", eType.End);
            addEvent(152541, "waves", eType.End);

            // Scroler test scene

            addEvent(152541, "scroll", eType.InitAndBegin);
            addEvent(152541, "flash", eType.InitAndBegin);
            addEvent(152541, "flash", eType.FlashDuration, 300);

            // scrollerCount is both the beat index and the greetingsText index, and each
            // TextMessage advances it. The first beat is 152541 + 4064 = 156605 and shows "group
            // alpha".
            int scrollerCount = 1;
            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextPos, 0.32f, 0.1f, 0.0f, 0.0f);
            addEvent(152541 + scrollerCount * 4064, "text", eType.InitAndBegin);
            // Text is positioned and started only on the first beat. Later beats just change the
            // message or move it between x 0.32 and x 0.45.
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextPos, 0.45f, 0.1f, 0.0f, 0.0f);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextPos, 0.32f, 0.1f, 0.0f, 0.0f);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            // scrollerCount is still 6 here, so this flash and shake share time 176925 with the
            // next block; that next block then shows greetingsText[6].
            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            addEvent(152541 + scrollerCount * 4064, "flash", eType.InitAndBegin);
            addEvent(152541 + scrollerCount * 4064, "scroll", eType.ShakeStart);
            // The last scroller beat is 152541 + 7 * 4064 = 180989 with greetingsText[7]. The
            // count ends at 8, so "group hotel" is never shown.
            addEvent(152541 + scrollerCount * 4064, "text", eType.TextMessage, greetingsText[scrollerCount++]);

            // Fade to white
            addEvent(184900, "scroll", eType.End);
            addEvent(184900, "text", eType.End);

            // A white fade with direction 1 over 1500 starts at 183400 and ends at 184900, the
            // moment the scroller and text end.
            addEvent(183400, "fade", eType.InitAndBegin);
            addEvent(183400, "fade", eType.FlashColor, 1, 1, 1, 1);
            addEvent(183400, "fade", eType.FlashDuration, 1500);
            addEvent(183400, "fade", eType.FlashFadeDirection, 1f);

            // At the switch the fade is set to direction 0 over 2000 and started again with Init,
            // running it the other way over the new beebox scene.
            addEvent(184900, "fade", eType.Init);
            addEvent(184900, "fade", eType.FlashFadeDirection, 0f);
            addEvent(184900, "fade", eType.FlashDuration, 2000);

            addEvent(184900, "beebox", eType.InitAndBegin);

            addEvent(184900, "glow", eType.Begin);
            addEvent(184900, "glow", eType.GlowPreset, 1);

            // Beebox runs from 184900 to 201156, a span of 16256 = 4 * 4064.
            addEvent(201156, "beebox", eType.End);
            addEvent(201156, "glow", eType.End);

            // Pulse fade beat
            SineInterpolation pulse = new SineInterpolation();
            // Each point is a time and a value used by SineInterpolation. Pairs such as 377 and
            // 477 hold the same value for 100, giving a flat top between ramps.
            pulse.addPoint(0, 0.6f);
            pulse.addPoint(377, 1.0f);
            pulse.addPoint(477, 1.0f);
            pulse.addPoint(755, 0.4f);
            pulse.addPoint(1132, 0.8f);
            pulse.addPoint(1232, 0.8f);
            pulse.addPoint(1510, 0.2f);
            pulse.addPoint(1887, 0.6f);
            pulse.addPoint(1987, 0.6f);
            pulse.addPoint(2265, 0);
            pulse.addPoint(4167, 0);
            pulse.addPoint(4445, 0.6f);
            pulse.addPoint(4822, 0.2f);
            pulse.addPoint(5100, 0.8f);
            pulse.addPoint(5200, 0.8f);
            pulse.addPoint(5577, 0.4f);
            pulse.addPoint(5855, 1);
            pulse.addPoint(5955, 1);
            pulse.addPoint(6332, 0.6f);
            pulse.addPoint(6610, 1);
            pulse.addPoint(6710, 1);
            // Four repeats 755 apart, each going 1, 0.2, 1. For i = 1 the points are 8644, 8921
            // and 9199, and the last repeat ends at 10709.
            for (int i = 0; i < 4; i++)
            {
                pulse.addPoint(7889 + i * 755, 1);
                pulse.addPoint(8166 + i * 755, 0.2f);
                pulse.addPoint(8444 + i * 755, 1);
            }

            // The same beat pattern again, from 11920 up to 14740 for i = 3.
            for (int i = 0; i < 4; i++)
            {
                pulse.addPoint(11920 + i * 755, 1);
                pulse.addPoint(12197 + i * 755, 0.2f);
                pulse.addPoint(12475 + i * 755, 1);
            }

            // The image is shown from 201541 to 209330. Meanwhile the black "fade" follows the
            // pulse curve rather than its fixed duration.
            addEvent(201541, "image", eType.InitAndBegin);
            addEvent(201541, "image", eType.SetTexture, "Content/Textures/fullscreen1");
            addEvent(201541, "fade", eType.InitAndBegin);
            addEvent(201541, "fade", eType.SetInterpolator, pulse);
            addEvent(201541, "fade", eType.FlashColor, 0, 0, 0, 1);

            addEvent(209330, "image", eType.End);

            addEvent(209330, "robot", eType.InitAndBegin);
            // The (string)null cast picks the string overload of addEvent for the null. The
            // interpolator is cleared here, at 217628, the same time the fade ends.
            addEvent(217628, "fade", eType.SetInterpolator, (string)null);
            addEvent(217628, "fade", eType.End);

            // These robot and glow settings sit one time unit after the robot's InitAndBegin at
            // 209330, so they sort after it. The robot switches to camera 2, speed 1.8 and glow
            // preset 2.
            addEvent(209331, "robot", eType.SelectCamera, 2);
            addEvent(209331, "robot", eType.Speed, 1.8f);
            addEvent(209331, "glow", eType.InitAndBegin);
            addEvent(209331, "glow", eType.GlowPreset, 2);
            addEvent(217628, "robot", eType.RobotAnim, 1);

            addEvent(217628, "flash", eType.InitAndBegin);

            addEvent(217628, "robot", eType.InitAndBegin);
            // After the robot restarts at 217628, the camera changes about every beat: 0 at
            // 217629, 1 at 221692, 3 at 225757 and 4 at 229820.
            addEvent(217629, "robot", eType.SelectCamera, 0);
            addEvent(221692, "robot", eType.Init);
            addEvent(221692, "robot", eType.SelectCamera, 1);
            addEvent(225757, "robot", eType.SelectCamera, 3);
            addEvent(229820, "robot", eType.SelectCamera, 4);

            addEvent(233900, "glow", eType.GlowPreset, 5);

            addEvent(233900, "robot", eType.End);

            addEvent(233900, "metal", eType.InitAndBegin);

            // BoidsBehaviour 1 arrives 16274 into the metal scene, together with a 1500 white
            // fade.
            addEvent(250174, "metal", eType.BoidsBehaviour, 1f);

            addEvent(250174, "fade", eType.InitAndBegin);
            addEvent(250174, "fade", eType.FlashFadeDirection, 1.0f);
            addEvent(250174, "fade", eType.FlashDuration, 1500);

            addEvent(250174, "fade", eType.FlashColor, 1.0f, 1.0f, 1.0f, 1.0f);

            // The metal scene hands over to liquid 2000 after the white fade began. From here the
            // fade runs with direction 0 over 2000.
            addEvent(252174, "fade", eType.FlashFadeDirection, 0.0f);
            addEvent(252174, "metal", eType.End);
            addEvent(252174, "liquid", eType.InitAndBegin);

            addEvent(250174, "glow", eType.InitAndBegin);
            addEvent(250174, "glow", eType.GlowPreset, 1);

            addEvent(252174, "fade", eType.FlashFadeDirection, 0.0f);
            addEvent(252174, "fade", eType.Init);
            addEvent(252174, "fade", eType.FlashDuration, 2000);

            addEvent(256272, "liquid", eType.StartAnimation);

            addEvent(256272, "flash", eType.InitAndBegin);
            addEvent(256272, "flash", eType.FlashDuration, 500);

            // Liquid animation restarts 10000 apart at 256272, 266272 and 276272, then 6000 later
            // at 282272.
            addEvent(266272, "liquid", eType.StartAnimation);
            addEvent(276272, "liquid", eType.StartAnimation);
            addEvent(282272, "liquid", eType.StartAnimation);

            addEvent(272530, "flash", eType.InitAndBegin);
            addEvent(272530, "flash", eType.FlashDuration, 500);

            // The shake argument 8310 runs from 280500 to 288810, exactly when the liquid scene
            // ends.
            addEvent(280500, "liquid", eType.ShakeStart, 8310.0f);

            // A 3000 white fade from 285810 also ends at 288810, covering the cut to the end
            // image.
            addEvent(285810, "fade", eType.InitAndBegin);
            addEvent(285810, "fade", eType.FlashFadeDirection, 1.0f);
            addEvent(285810, "fade", eType.FlashDuration, 3000);
            addEvent(285810, "fade", eType.FlashColor, 1.0f, 1.0f, 1.0f, 1.0f);

            addEvent(288810, "fade", eType.End);
            addEvent(288810, "liquid", eType.End);

            addEvent(288810, "endimg", eType.InitAndBegin);
            addEvent(288810, "flash", eType.Init);
            addEvent(288810, "flash", eType.FlashDuration, 2000);

            // The final black fade runs 4000 from 298810 and finishes at 302810, 2190 before
            // StopDemo at 305000.
            addEvent(298810, "fade", eType.InitAndBegin);
            addEvent(298810, "fade", eType.FlashFadeDirection, 1.0f);
            addEvent(298810, "fade", eType.FlashColor, 0.0f, 0.0f, 0.0f, 1.0f);
            addEvent(298810, "fade", eType.FlashDuration, 4000);

            addEvent(305000, "", eType.StopDemo);

            // Events are added out of time order, so they are sorted before playback. Equal times
            // keep the order in which they were added.
            events.Sort(compareEventTimes);
        }
    }
}
