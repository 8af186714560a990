/*
 * Hosts the game on the GameFrame base: the constructor registers the shared static GameMan and
 * MenuMan, and LoadContent runs the base loading before GameMan's own.
 */
using GameFramework;

namespace JaltaFen
{
    public class Game : GameFrame
    {
        public static GameManager GameMan = new GameManager();
        public static MenuManager MenuMan = new MenuManager();

        protected override void LoadContent()
        {
            base.LoadContent();
            GameMan.LoadContent();
        }

        public Game()
        {
            RegisterManagers(GameMan, MenuMan);
        }

    }
}
