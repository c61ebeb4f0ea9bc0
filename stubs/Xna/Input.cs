// Stand-in for XNA Framework 2.0: the gamepad. No controller is read; every button is released unless a test set a state.
using System;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState
    {
        Released,
        Pressed
    }

    [Flags]
    public enum Buttons
    {
        None = 0,
        Back = 0x20,
        Y = 0x8000
    }

    public struct GamePadButtons
    {
        private readonly Buttons buttons;

        public GamePadButtons(Buttons buttons)
        {
            this.buttons = buttons;
        }

        public ButtonState Back
        {
            get { return Get(Buttons.Back); }
        }

        public ButtonState Y
        {
            get { return Get(Buttons.Y); }
        }

        private ButtonState Get(Buttons button)
        {
            return (buttons & button) != 0 ? ButtonState.Pressed : ButtonState.Released;
        }
    }

    public struct GamePadState
    {
        public GamePadState(GamePadButtons buttons)
        {
            Buttons = buttons;
        }

        public GamePadButtons Buttons { get; private set; }
    }

    public static class GamePad
    {
        private static readonly GamePadState[] states = new GamePadState[4];

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return states[(int)playerIndex];
        }

        // For tests: the state GetState returns from now on.
        public static void SetState(PlayerIndex playerIndex, GamePadState state)
        {
            states[(int)playerIndex] = state;
        }
    }
}
