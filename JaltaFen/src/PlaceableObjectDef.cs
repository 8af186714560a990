/*
 * Describes one kind of placeable object: the model asset names to load, a numeric ID, a default
 * scale, a placing behaviour code, and the init, update, reset and render callbacks. The
 * constructor only copies its arguments. The two Model fields are not set here and stay null until
 * assigned.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace JaltaFen
{
    public class PlaceableObjectDef
    {
        public string AssetName;
        public string AlphaAssetName;

        public int ID;
        public Model LoadedAsset;
        public Model LoadedAlphaAsset;

        public float DefaultScale;

        public int Behaviour;

        public ObjectFunc InitFunc;
        public ObjectFunc UpdateFunc;
        public ObjectFunc ResetFunc;
        public ObjectRenderFunc RenderFunc;

        public PlaceableObjectDef(string AssName, string AlphaAssName, int _ID, float Scale, int _PlacingBehaviour, ObjectFunc _InitFunc, ObjectFunc _UpdateFunc, ObjectFunc _ResetFunc, ObjectRenderFunc _RenderFunc)
        {
            AlphaAssetName = AlphaAssName;
            AssetName = AssName;
            ID = _ID;
            DefaultScale = Scale;
            Behaviour = _PlacingBehaviour;
            
            InitFunc = _InitFunc;
            UpdateFunc = _UpdateFunc;
            ResetFunc = _ResetFunc;
            RenderFunc = _RenderFunc;
        }
    }
}
