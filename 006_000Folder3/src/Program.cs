namespace Euphoria
{
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
		public static bool ForceFullScreen = false;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
        	// Only exactly one argument is read, and it must match exactly, including case.
        	if (args.Length == 1)
        	{
				if(args[0] == "-forcewindowed")
				{
					ForceFullScreen = true;
				}
        	}
            // The game is disposed once Run returns.
            using (Euphoria.Game1 game = new Euphoria.Game1())
            {
                game.Run();
            }
        }
    }
}
