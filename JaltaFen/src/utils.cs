/*
 * Defines physics collision categories as single-bit flags and the two camera modes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameFramework;
using FarseerPhysics.Dynamics;

namespace JaltaFen
{
	//--------------------------------------------------------------
	//Physics Collision / Filtering stuff
	//--------------------------------------------------------------
	[Flags]
	public enum OurCollisionCategory
	{
		/// <summary>
		/// All is Int32.MaxValue, which sets bits 0 to 30: every named category, since Cat31 is bit
		/// 30 and the sign bit stays clear. Categories combine with OR, e.g. Player | AI = 3.
		/// </summary>
		None					= 0,
		All						= Int32.MaxValue,
		Player					= (1 << 0),
		AI						= (1 << 1),
		PhysicsObject			= (1 << 2),
		PlayerFlameBullets		= (1 << 3),
		WorldBoundary			= (1 << 4),
		Biscuit					= (1 << 5),
		Player2Bullets			= (1 << 6),
		Player3Bullets			= (1 << 7),
		Player4Bullets			= (1 << 8),
		Nothing					= (1 << 9),
		Cat11					= (1 << 10),
		Cat12					= (1 << 11),
		Cat13					= (1 << 12),
		Cat14					= (1 << 13),
		Cat15					= (1 << 14),
		Cat16					= (1 << 15),
		Cat17					= (1 << 16),
		Cat18					= (1 << 17),
		Cat19					= (1 << 18),
		Cat20					= (1 << 19),
		Cat21					= (1 << 20),
		Cat22					= (1 << 21),
		Cat23					= (1 << 22),
		Cat24					= (1 << 23),
		Cat25					= (1 << 24),
		Cat26					= (1 << 25),
		Cat27					= (1 << 26),
		Cat28					= (1 << 27),
		Cat29					= (1 << 28),
		Cat30					= (1 << 29),
		Cat31					= (1 << 30),
	}
	/// <summary>
	/// Values default to TopDown = 0 and ThirdPerson = 1.
	/// </summary>
	public enum eCameraType
	{
		TopDown,
		ThirdPerson
	};

}
