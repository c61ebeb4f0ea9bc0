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

        // the order in which events were made, which keeps events of one time in the order added
        static long made;
        public long order;

        public DemoEvent(long time, string effect, DemoEffect.eType type)
        {
            this.time = time;
            this.effect = effect;
            this.type = type;
            order = made++;
        }
    }
}
