#region Using Statements


#endregion

namespace JaltaFen
{
    /// <summary>
    /// The main class.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the game once Run returns, after the game loop exits.
            using (Game game = new Game())
            {
                game.Run();
            }
        }
    }

}
