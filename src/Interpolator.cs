namespace Demo
{
    /// <summary>
    /// A value that follows time, in milliseconds from the start of the effect using it.
    /// </summary>
    interface Interpolator
    {
        float getValue(long time);
    }
}
