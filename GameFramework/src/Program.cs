/*
 * Entry point: creates the game, registers the base game and menu managers that Initialize needs,
 * runs the game, and prints any exception to the console.
 */
using System;

namespace GameFramework
{
    static class Program
    {

        static void Main(string[] args)
        {
            try
            {
                using (GameFrame game = new GameFrame())
                {
                    game.RegisterManagers(new FrameworkGameManager(), new FrameworkMenuManager());
                    game.Run();
                }
            }
            catch (Exception exception)
            {                
                Console.WriteLine(exception.ToString());
            }            
        }

    }
}
