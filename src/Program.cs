/*
 * Creates one Demo, runs it, and disposes it when Run returns or throws.
 */
namespace Demo
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (Demo game = new Demo())
            {
                game.Run();
            }
        }
    }
}
