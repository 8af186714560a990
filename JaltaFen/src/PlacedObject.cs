/*
 * Pairs a placeable definition with its editor point, per-object data and a transform matrix.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JaltaFen
{
    public class PlacedObject
    {
        public PlaceableObjectDef ObjDef;
        public LevelEditor.ObjectPoint ObjectPoint;
        public object UserData;

        public Matrix Transform;
    }
}
