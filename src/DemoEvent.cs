namespace Demo
{
    /// <summary>
    /// One timeline entry: at time, the effect of that name gets type with its parameters.
    /// </summary>
    class DemoEvent
    {
        public long time;
        public string effect;
        public DemoEffect.eType type;

        public float par1, par2, par3, par4;
        public string sParam;
        public Interpolator subEffParam;

        public DemoEvent(long time, string effect, DemoEffect.eType type)
        {
            this.time = time;
            this.effect = effect;
            this.type = type;
        }
    }
}
