namespace Slither
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (SlitherGame game = new SlitherGame())
            {
                if (args.Length > 0)
                {
                    game.DataPath = args[0];
                }

                game.Run();
            }
        }
    }
#endif
}
