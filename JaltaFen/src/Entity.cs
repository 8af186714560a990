using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;

namespace JaltaFen
{
    /// <summary>
    /// Anything that lives in a race: players, and whatever GameManager keeps in its entity lists.
    /// </summary>
    public class Entity
    {
        public enum Type
        {
            ePlayer,
        }

        /// <summary>
        /// What kind of entity this is, so generic entity code can tell them apart.
        /// </summary>
        public Type _Type;

        public Vector2 Pos;
        public Vector2 Vel;
        /// <summary>
        /// Size in world units.
        /// </summary>
        public Vector2 Dims;

        /// <summary>
        /// Physics body, null until the entity is placed in the world.
        /// </summary>
        public Body PhysBody;

        /// <summary>
        /// Alive and updating; cleared by Die, or by GameManager when a level is restarted.
        /// </summary>
        public bool Active = true;

        public virtual void Die()
        {
            Active = false;
        }
    }
}
