/*
 * Shows a text message that starts scrambled and sorts itself back into order one adjacent swap at
 * a time, sliding and scaling each swapping pair. setMessage scrambles the characters with a
 * fixed-seed random order of adjacent swaps and records that order in swaps; render undoes them
 * from last to first, one per swapSpeed milliseconds of elapsed time tracked through lastTime and
 * timeDelta. Events replace the message, the swap interval or the start position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace Demo
{
    class TextEffect : DemoEffect
    {
        CharTarget[] current;
        SpriteBatch spriteBatch;
        SpriteFont spriteFont;

        private char[] goal;

        private long timeDelta;
        private long lastTime;
        private int curPos;
        private int maxSwaps;
        private int[] swaps;
        private int swapSpeed; //ms

        private Vector2 startPos;

        public TextEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        { }

        public override void loadContent()
        {
            base.loadContent();
            spriteBatch = new SpriteBatch(device);
            spriteFont = content.Load<SpriteFont>("Content/rns_serial");
        }

        public override void reset()
        {
            base.reset();

            startPos = new Vector2(40, 460);
            // A message must exist before init, which rebuilds the scramble from goal.
            setMessage("empty text");
            init(0);
            swapSpeed = 250;
        }

        private void setMessage(string text)
        {
            goal = text.ToCharArray();
            current = new CharTarget[goal.Length];

            for (int i = 0; i < goal.Length; i++)
            {
                current[i].c = goal[i];
                current[i].destPos = i;
            }

            // There is one swap per adjacent pair. A message of one character, or an empty one,
            // gives an empty swaps array: it has nothing to swap and is drawn as it is.
            maxSwaps = Math.Max(goal.Length - 1, 0);
            swaps = new int[maxSwaps];

            shuffleArray(current);

            timeDelta = 0;
            curPos = 0;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.TextMessage:
                    setMessage(ev.sParam);
                    // lastTime moves to the event time so the first swap interval counts from when
                    // the message arrived.
                    lastTime = ev.time;
                    break;
                case eType.TextSpeed:
                    swapSpeed = (int)ev.par1;
                    break;
                case eType.TextPos:
                    int width = device.Viewport.Width;
                    int height = device.Viewport.Height;
                    // par1 and par2 are fractions of the viewport, so 0.5 on an 800-pixel-wide
                    // viewport gives an x of 400.
                    startPos = new Vector2(ev.par1 * width, ev.par2 * height);
                    break;
            }
        }

        public override void init(long time)
        {
            base.init(time);
            lastTime = time;
            // Re-running setMessage on the same text restores the full scramble and resets curPos
            // and timeDelta.
            setMessage(new string(goal));
        }

        private void swap(int p1, int p2, CharTarget[] arr)
        {
            CharTarget temp = arr[p1];
            arr[p1] = arr[p2];
            arr[p2] = temp;
        }

        private void shuffleArray(CharTarget[] arr)
        {
            int temp = 0;

            List<int> positions = new List<int>();

            // Each pair index 0 to maxSwaps - 1 is drawn once without replacement, so every
            // adjacent pair is swapped exactly once, in random order; the fixed seed 1337 gives
            // the same order for every message of the same length.
            for (int i = 0; i < maxSwaps; i++)
            {
                positions.Add(i);
            }
            Random rand = new Random(1337);

            for (int i = 0; i < maxSwaps; i++)
            {
                int randIndex = rand.Next(positions.Count);
                temp = positions[randIndex];
                positions.RemoveAt(randIndex);

                swap(temp, temp + 1, arr);

                swaps[i] = temp;
            }
        }

        public override void render(long time)
        {
            if (!isActive)
                return;
            
            base.render(time);

            timeDelta += time - lastTime;
            lastTime = time;

            int charSize = 54;

            // One swap at most per call, so after a long frame the extra time stays in timeDelta
            // for later frames. The loop stops one short of swaps.Length: the pair at swaps[0] is
            // never swapped in current but is drawn swapped, because timeDelta is held at
            // swapSpeed and the interpolation stays at 1.
            if (timeDelta > swapSpeed)
            {
                if (curPos < swaps.Length - 1)
                {
                    timeDelta -= swapSpeed;
                    // Swaps are undone in the reverse order of shuffleArray, and each swap is its
                    // own inverse, so this walks back toward the original text.
                    int temp = swaps[(swaps.Length - 1) - curPos];
                    swap(temp, temp + 1, current);
                    curPos++;
                }
                else
                    timeDelta = swapSpeed;
            }

            float interpolater = (float)timeDelta / (float)swapSpeed;

            float[] xpos = new float[current.Length];
            float[] xscale = new float[current.Length];

            for (int i = 0; i < current.Length; i++)
            {
                xpos[i] = i * charSize;
                xscale[i] = 1.0f;
            }

            if (swaps.Length > 0)
            {
                // Only the pair next to be swapped moves: its characters slide past each other
                // with SmoothStep, so the motion finishes just as the array swap is applied and
                // curPos advances.
                int syncbit = swaps[(swaps.Length - 1) - curPos];
                xpos[syncbit] = MathHelper.SmoothStep(syncbit * charSize, (syncbit + 1) * charSize, interpolater);
                xpos[syncbit + 1] = MathHelper.SmoothStep((syncbit + 1) * charSize, syncbit * charSize, interpolater);
                // At interpolater 0 both scales are 1.0; at 1/1.55, about 0.645, the left
                // character reaches 1.6 and the right 0.4.
                xscale[syncbit] = MathHelper.CatmullRom(1.0f, 1.0f, 1.6f, 1.0f, interpolater * 1.55f);
                xscale[syncbit + 1] = MathHelper.CatmullRom(1.0f, 1.0f, 0.4f, 1.0f, interpolater * 1.55f);
            }

            char[] render = new char[goal.Length];
            for (int i = 0; i < goal.Length; i++)
                render[i] = current[i].c;

            spriteBatch.Begin();
            for (int i = 0; i < current.Length; i++)
            {
                Vector2 pos = new Vector2(startPos.X + xpos[i], startPos.Y);
                // Each character is drawn alone in its own 54-pixel slot, with the origin at (27,
                // 27) so that scaling happens around that point.
                spriteBatch.DrawString(spriteFont,
                    new string(render, i, 1),
                    pos,
                    Color.White, 0.0f, new Vector2(charSize / 2.0f, charSize / 2.0f),
                    xscale[i], SpriteEffects.None, 0.0f);
            }
            spriteBatch.End();
        }

        private struct CharTarget
        {
            public char c;
            public int destPos;
        }
    }
}
