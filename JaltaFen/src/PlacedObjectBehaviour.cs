/*
 * Declares two callback types that take a placed object, one also taking the current render pass,
 * and a Behaviour option set for placement and texturing.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Controllers;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision;
using FarseerPhysics.Common.Decomposition;
using FarseerPhysics.Common.PhysicsLogic;
using GameFramework;
using FarseerPhysics;

namespace JaltaFen
{
	// Functions given to a placed object to override the behaviour
	public delegate void ObjectFunc( PlacedObject PO );
	/// <summary>
	/// Gets the render pass so one callback can act differently per pass.
	/// </summary>
	public delegate void ObjectRenderFunc( PlacedObject PO, GameManager.eRenderPass Pass);
	/// <summary>
	/// Values are powers of two so they can be combined, e.g. PLACE_AT_WATERLEVEL |
	/// USE_ENVIRONMENT_TEXTURE = 5.
	/// </summary>
	public enum Behaviour
	{
		PLACE_AT_WATERLEVEL = 1,
		PLACE_JUST_BELOW_WATERLEVEL = 2,
		USE_ENVIRONMENT_TEXTURE = 4,
		USE_BARRIER_TEXTURE = 8,
		PLACE_AT_ROOF_LEVEL = 16,
	}
}
