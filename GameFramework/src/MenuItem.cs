/*
 * Describes one menu entry: its label, a delegate run when it is chosen, an optional per-frame
 * delegate, and flags for selection and drawing. Both constructors go through SetDefaultValues, so
 * every new item starts unselected.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace GameFramework
{
	public class MenuItem
	{
		
		public string Description;
		public UpdateMenuFunc SelectedFunction; 
		public UpdateMenuFunc UpdateFunction;
		/// <summary>
		/// Set and cleared by FrameworkMenuManager, which treats the first item with this flag as
		/// the selection.
		/// </summary>
		public Boolean IsSelected;
		public Boolean Render;

		public MenuItem(string Desc, UpdateMenuFunc SelectedFunc, UpdateMenuFunc UpdateFunc)
		{
			SetDefaultValues(Desc, SelectedFunc, UpdateFunc);
		}

		/// <summary>
		/// Creates an item with no per-frame delegate; aRender can create it hidden.
		/// </summary>
		public MenuItem(string Desc, UpdateMenuFunc SelectedFunc, Boolean aRender)
		{
			SetDefaultValues(Desc, SelectedFunc, null);
			Render = aRender;
		}

		private void SetDefaultValues(string Desc, UpdateMenuFunc SelectedFunc, UpdateMenuFunc UpdateFunc)
		{
			Description = Desc;
			SelectedFunction = SelectedFunc;
			UpdateFunction = UpdateFunc;
			IsSelected = false;
			Render = true;
		}
	}

}
