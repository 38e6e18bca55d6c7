/*
 * Breaks the world into a uniform grid and places each object in every cell its bounds cover, so
 * drawing only visits cells under the view. draw collects objects from those cells and marks each
 * one with the current drawCode so that an object spanning several cells is drawn once. It then
 * sorts them by sort ID and draws them. removeObject finds cells from the object's current bounds,
 * so an object must be removed before its bounds change and added again afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Gardatra
{
	// <summary>
	// cGridCell - One cell of the world grid.  Just a container of objects.
	// </summary>	
	class cGridCell
	{
		public List<cWorldObject> objects = new List<cWorldObject>();		
		
		~cGridCell()
		{
			if ( objects != null )
			{
				for ( int i=0; i< objects.Count(); i++ )
				{
					objects[i] = null;
				}
				objects.Clear();
				objects = null;
			}
		}
	};
	
	
	// <summary>
	// cWorldGrid - The entire level is broken up into a grid of cells.
	// This speeds up things such as drawing, and collision detection
	// </summary>
	class cWorldGrid
	{	
		private float gridSize;
		private int cellsx;
		private int cellsy;
		/// <summary>
		/// Cells in row-major order, indexed as x + y*cellsx.
		/// </summary>
		private List<cGridCell> cells = new List<cGridCell>();
		
		private cAABox2f worldBounds;

		private List<cWorldObject> toSort = new List<cWorldObject>();
		
		/// <summary>
		/// Goes up by one every draw call and marks which objects have already been queued in that
		/// call.
		/// </summary>
		private uint drawCode;
		
		private cGridCell getCell( int x, int y )
		{
			return cells[x+y*cellsx];
		}
		
		/// <summary>
		/// Rounds to the nearest cell rather than rounding down. With world min (0,0) and grid size
		/// 10, position (14,26) gives (1.4,2.6), which becomes cell (1,3). Positions outside the
		/// world are clamped to edge cells.
		/// </summary>
		private cVec2f world2Grid( cVec2f worldPos )
		{
			cVec2f result = worldPos-worldBounds.min;
			result/=gridSize;
			cVec2f d = new cVec2f((float)System.Math.Round(result.x), (float)System.Math.Round(result.y));
			d.x = GardatraMath.Clamp(d.x, 0, cellsx-1);
			d.y = GardatraMath.Clamp(d.y, 0, cellsy-1);
			return d;
		}
		
		public cWorldGrid( cAABox2f worldBounds, float gridSize )
		{
			this.worldBounds = worldBounds;
			this.gridSize = gridSize;
			// Rounds down, then adds one cell: a width of 95 with grid size 10 gives 9+1 = 10
			// columns.
			cellsx = (int)(worldBounds.getSizeX()/gridSize)+1;
			cellsy = (int)(worldBounds.getSizeY()/gridSize)+1;
			for ( int i=0; i<cellsx*cellsy; i++ )
				cells.Add(new cGridCell());
			
			drawCode = 0;
		}

		~cWorldGrid()
		{
			worldBounds = null;
			if ( cells != null )
			{
				for ( int i=0; i< cells.Count(); i++ )
				{
					cells[i] = null;
				}
				cells.Clear();
				cells = null;
			}
		}
		
		public void addObject( cWorldObject obj )
		{
			cVec2f min = world2Grid( obj.getBounds().min );
			cVec2f max = world2Grid( obj.getBounds().max );
			
			// Both ends are inclusive, so a box whose corners map to the same cell still fills
			// that cell.
			for ( int gridy=(int)min.y; gridy<=max.y; gridy++ )
				for ( int gridx=(int)min.x; gridx<=max.x; gridx++ )
					getCell(gridx,gridy).objects.Add(obj);
		}
		
		public void removeObject( cWorldObject obj )
		{
			cVec2f min = world2Grid( obj.getBounds().min );
			cVec2f max = world2Grid( obj.getBounds().max );
			
			for ( int gridy=(int)min.y; gridy<=max.y; gridy++ )
				for ( int gridx=(int)min.x; gridx<=max.x; gridx++ )
					getCell(gridx,gridy).objects.Remove(obj);
		}
		
		public void draw( cGfx2D gfx, cAABox2f viewBounds )
		{
			drawCode++;
			
			toSort.Clear();
			
			cVec2f min = world2Grid( viewBounds.min );
			cVec2f max = world2Grid( viewBounds.max );
			
			for ( int gridy=(int)min.y; gridy<=max.y; gridy++ )
			{
				for ( int gridx=(int)min.x; gridx<=max.x; gridx++ )
				{
					cGridCell cell = getCell(gridx,gridy);
					// An object whose mark equals this call's drawCode was already queued from
					// another cell and is skipped.
					foreach ( cWorldObject obj in cell.objects )
						if ( obj.getDrawCode()!=drawCode )
						{
							obj.setDrawCode(drawCode);
							toSort.Add(obj);
						}
				}
			}
			toSort.Sort(ListSorter);
			foreach ( cWorldObject obj in toSort )
				obj.draw( gfx );
		
		}
		
		/// <summary>
		/// Orders objects by ascending sort ID, so lower IDs are drawn first.
		/// </summary>
		private static int ListSorter(cWorldObject left, cWorldObject right)
		{
			return (int)(left.getSortID()-right.getSortID());
		}
				
	}
}
