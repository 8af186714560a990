/*
 * Holds the physics body of a placed object that moves; the crate callbacks store one in a placed
 * object's UserData and read the body back on reset and update.
 */
#region Using Statements


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using GameFramework;

using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.DebugViews;

#endregion
namespace JaltaFen
{
    //Stuff to keep a track of
    public class MoveableObject
    {
        public Body PhysBody;
    }
    
}
