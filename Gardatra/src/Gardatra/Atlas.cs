/*
 * Packs many small surfaces into as few large power-of-two surfaces as it can. Callers register
 * sources with cSurfacePacker.addSurface, which returns a cSurfaceRef, and then call process.
 * processSurfaceRefs fills a binary tree of cSurfacePackerNode regions up to maxSurfaceSize,
 * shrinks each area to the smallest size that still holds its batch, and re-inserts the batch to
 * record each ref's position. Each cAreaContainer then builds its surface by blitting the tree's
 * occupied leaves, and process tags the refs with that surface's index in packedSurfaces.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Gardatra
{
	internal class cSurfacePackerNode
	{
		/// <summary>
		/// BORDER2 is one BORDER on each side: every fit test and split adds it to both dimensions,
		/// so a 30x20 surface claims a 32x22 region.
		/// </summary>
		public const int BORDER = 1;
		public const int BORDER2 = 2;
		public cSurfacePackerNode()
		{
		}
		public cSurfacePackerNode(int x, int y, int w, int h)
		{
			setDimensions(x, y, w, h);
		}
		~cSurfacePackerNode()
		{
			clear();
		}
		public void setDimensions(int x, int y, int w, int h)
		{
			position.x = x; position.y = y;
			size.x = w; size.y = h;
		}
		public void clear()
		{
			pSurface = null;
			apChildren[0] = null;
			apChildren[1] = null;
		}
		/// <summary>
		/// Recursively copies each occupied leaf's surface to that leaf's top-left corner at the
		/// surface's own size, then calls createBorder on the same rectangle; the leaf's reference
		/// is dropped afterwards, so a second call draws nothing from it.
		/// </summary>
		public void blitOnto(cSurface pDest)
		{
			if (apChildren[0] != null)
			{
				/* Not a leaf */
				apChildren[0].blitOnto(pDest);
				apChildren[1].blitOnto(pDest);
			}
			else if (pSurface != null)
			{
				/* No children, and we have a surface */
			 
				cRect2i rectSrc = new cRect2i();
				cRect2i rectDest = new cRect2i();
				rectSrc.x = 0; rectSrc.y = 0;
				rectSrc.width = (int)pSurface.getWidth();
				rectSrc.height = (int)pSurface.getHeight();

				rectDest.x = (int)position.x; rectDest.y = (int)position.y;
				rectDest.width = (int)pSurface.getWidth();
				rectDest.height = (int)pSurface.getHeight();
				//*  Blit onto new surface, then add borders
				pSurface.BlitSurfaceOnto(rectSrc, pDest, rectDest);
				pDest.createBorder(rectDest);
				pSurface = null;
			}
		}
		private cRect2i getArea()
		{
			cRect2i pRect = new cRect2i();
			_addArea(pRect);
			return pRect;
		}
		private void _addArea(cRect2i pRect)
		{
			if (apChildren[0] != null)
			{
				/* Not a leaf */
				apChildren[0]._addArea(pRect);
				apChildren[1]._addArea(pRect);
			}
			else if (pSurface != null)
			{
				pRect.addPoint((int)(position.x + size.x), (int)(position.y + size.y));
			}
		}
		/// <summary>
		/// Sums the full region of the occupied leaves, border included: a leaf holding a 30x20
		/// surface contributes 32*22 = 704.
		/// </summary>
		public int getAreaUsed()
		{
			int ret = 0;
			if (apChildren[0] != null)
			{
				/* Not a leaf */
				ret += apChildren[0].getAreaUsed();
				ret += apChildren[1].getAreaUsed();
			}
			else if (pSurface != null)
			{
				ret += (int)(size.x * size.y);
			}
			return ret;
		}

		//*  Returns a new area if the surface is inserted
		public cSurfacePackerNode insert(cSurface pSurf)
		{
			// Guillotine packing: tries the first child, then the second, and in an empty leaf
			// either takes the surface on an exact fit or splits off a strip sized to it. Example:
			// a 100x100 leaf and a 30x20 surface needing 32x22 give widthdiff 68, not above
			// heightdiff 78, so the leaf splits into a 100x22 top and a 100x78 bottom; the top
			// then splits into 32x22 and 68x22, and the 32x22 leaf fits exactly and is returned.
			cSurfacePackerNode insertNode;
			if (apChildren[0] != null)
			{
				/* Not a leaf */
				insertNode = apChildren[0].insert(pSurf);
				if (insertNode != null)
					return insertNode;
				return apChildren[1].insert(pSurf);
			}
			else
			{
				if (pSurface != null) return null;
				if (pSurf.getWidth() + BORDER2 > size.x || pSurf.getHeight() + BORDER2 > size.y) return null;
				if (size.x == (pSurf.getWidth()+BORDER2) && size.y == (pSurf.getHeight()+BORDER2))
				{
					/* Perfect fit */
					pSurface = pSurf;
					return this;
				}

				int widthdiff = (int)size.x - (int)(pSurf.getWidth() + BORDER2);
				int heightdiff = (int)size.y - (int)(pSurf.getHeight() + BORDER2);
				// The cut runs along the axis with more spare room, so the first child matches the
				// surface exactly on one axis and the second child keeps the remainder.
				if (widthdiff > heightdiff)
				{
					apChildren[0] = new cSurfacePackerNode((int)position.x, (int)position.y, (int)(pSurf.getWidth()+BORDER2), (int)size.y);
					apChildren[1] = new cSurfacePackerNode((int)(position.x + (pSurf.getWidth()+BORDER2)), (int)position.y, (int)(size.x - (pSurf.getWidth() + BORDER2)), (int)size.y);
				}
				else
				{
					apChildren[0] = new cSurfacePackerNode((int)position.x, (int)position.y, (int)size.x, (int)(pSurf.getHeight() + BORDER2));
					apChildren[1] = new cSurfacePackerNode((int)position.x, (int)(position.y+(pSurf.getHeight()+BORDER2)), (int)size.x, (int)(size.y - (pSurf.getHeight() + BORDER2)));
				}
				return apChildren[0].insert(pSurf);
			}
		}

		private cSurface pSurface;
		private cSurfacePackerNode[] apChildren = new cSurfacePackerNode[2];
		public cVec2f position = new cVec2f();
		private cVec2f size = new cVec2f();
	}

	internal class cAreaContainer
	{
		~cAreaContainer()
		{
			area = null;
			for (int i = 0; i < lSurfRefs.Count(); i++) lSurfRefs[i] = null; lSurfRefs.Clear(); lSurfRefs = null;
		}

		/// <summary>
		/// Allocates a width x height surface in surfaceFormat, blits the packed tree onto it, and
		/// points every ref's pNewSurf at it so process can match refs to this surface.
		/// </summary>
		public cSurface createSurface()
		{
			cSurface pSurf = new cSurface((uint)width, (uint)height, surfaceFormat);
			area.blitOnto(pSurf);
			foreach (cSurfaceRef pSurfRef in lSurfRefs)
			{
				pSurfRef.pNewSurf = pSurf;
			}
			return pSurf;
		}
		public cSurfacePackerNode area;
		public int width;
		public int height;
		public List<cSurfaceRef> lSurfRefs = new List<cSurfaceRef>();
		public uint surfaceFormat;
	};

	internal class cPackedSurface
	{
		~cPackedSurface()
		{
			pSurface = null;
		}
		public cSurface pSurface;
		public int id;
	}

	internal class cSurfacePacker
	{
	///-----------------------------------------------------
		public cSurfacePacker()
		{
			maxSurfaceSize = 2048;
		}
		~cSurfacePacker()
		{
			for (int i = 0; i < packedSurfaces.Count(); i++) packedSurfaces[i] = null; packedSurfaces.Clear(); packedSurfaces = null;
			for (int i = 0; i < toProcessCopy.Count(); i++) toProcessCopy[i] = null; toProcessCopy.Clear(); toProcessCopy = null;
			for (int i = 0; i < toProcess.Count(); i++) toProcess[i] = null; toProcess.Clear(); toProcess = null;
		}

	///-----------------------------------------------------
		public cSurfaceRef addSurface(cSurface p)
		{
			// The ref goes into both lists because processSurfaceRefs removes placed refs from
			// toProcess, while toProcessCopy keeps all of them.
			cSurfaceRef pRef = new cSurfaceRef(p);
			toProcess.Add(pRef);
			toProcessCopy.Add(pRef);
			return pRef;
		}

		/// <summary>
		/// Sorts using cSurfaceRef's own ordering, packs the refs into areas, then builds each
		/// area's surface in turn; i is the area index, stored both as the packed id and as
		/// pNewSurfId on that area's refs.
		/// </summary>
		public void process()
		{
			List<cAreaContainer> pAreas = new List<cAreaContainer>();
			int i = 0;
			toProcess.Sort();
			processSurfaceRefs(toProcess, pAreas);
			foreach (cAreaContainer pArea in pAreas)
			{
				cSurface pSurface = pArea.createSurface();
				foreach (cSurfaceRef pSurfRef in pArea.lSurfRefs)
				{
					if (pSurfRef.pNewSurf == pSurface)
					{
						pSurfRef.pNewSurfId = i;
						pSurfRef.pNewSurf = null;
						pSurfRef.pOriginalSurf = null;
					}
				}
				cPackedSurface pPacked = new cPackedSurface();
				pPacked.id = i;
				pPacked.pSurface = pSurface;
				packedSurfaces.Add(pPacked);
				i++;
				pSurface = null;
			}
		}
		private void setMaxSurfaceSize(int maxs)
		{
			maxSurfaceSize = maxs;
		}
		/// <summary>
		/// After process, toProcess holds only refs that were never placed, so only their originals
		/// are released here.
		/// </summary>
		public void destroySrcSurfaces()
		{
			foreach (cSurfaceRef pRef in toProcess)
			{
				if (pRef.pOriginalSurf != null)
					pRef.pOriginalSurf = null;
			}
		}
		private void destroyNewSurfaces()
		{
			foreach (cPackedSurface sp in packedSurfaces)
			{
				if (sp.pSurface != null)
					sp.pSurface = null;
			}
		}
		public List<cPackedSurface> getPackedSurfaces()
		{
			return packedSurfaces;
		}
	///-----------------------------------------------------

		private int maxSurfaceSize;
		private List<cSurfaceRef> toProcess = new List<cSurfaceRef>();
		private List<cSurfaceRef> toProcessCopy = new List<cSurfaceRef>();
		private List<cPackedSurface> packedSurfaces = new List<cPackedSurface>();


		/// <summary>
		/// Each pass of the loop builds one area from the refs still in srcList and removes the
		/// ones it places. It ends when srcList is empty, or when not one remaining surface fits
		/// into an empty maxSurfaceSize square, which leaves those refs in srcList.
		/// </summary>
		private void processSurfaceRefs(List<cSurfaceRef> srcList, List<cAreaContainer> areaLists)
		{
			while (srcList.Count() > 0)
			{
				cAreaContainer pArea = new cAreaContainer();
				areaLists.Add(pArea);
				pArea.surfaceFormat = srcList.First().getOriginalSurface().getFormat();

				pArea.area = new cSurfacePackerNode();
				pArea.area.setDimensions(0, 0, maxSurfaceSize+cSurfacePackerNode.BORDER2, maxSurfaceSize+cSurfacePackerNode.BORDER2);
		
				List<cSurfaceRef> tmpList = new List<cSurfaceRef>();
				cSurfacePackerNode testNode;
				foreach (cSurfaceRef pSurfRef in srcList)
				{
					testNode = pArea.area.insert(pSurfRef.getOriginalSurface());
					if (testNode != null)
						tmpList.Add(pSurfRef);
				}
				if (tmpList.Count() == 0)
				{
					areaLists.Remove(pArea);
					break;
				}
				pArea.width = maxSurfaceSize;
				pArea.height = maxSurfaceSize;


				/* Now we have a full surface containing all the areas, reduce its size in that smallest dimension */
				int width = maxSurfaceSize; int height = maxSurfaceSize;
				cSurfacePackerNode pNode;
				cSurfacePackerNode newNode; 
				// Tries widths and heights from maxSurfaceSize down to 64 by halving, repacking
				// the whole batch each time and keeping the smallest area that holds every ref;
				// for a given width, the height loop stops at the first height that fails.
				for (int widthi = maxSurfaceSize; widthi >= 64; widthi >>= 1)
				{
					
					for (int heighti = maxSurfaceSize; heighti >= 64; heighti >>= 1)
					{
						 pNode = new cSurfacePackerNode(0, 0, heighti + cSurfacePackerNode.BORDER2, widthi + cSurfacePackerNode.BORDER2);
						int ntested = 0;
						
						foreach (cSurfaceRef pSurfRef in tmpList)
						{
							newNode = pNode.insert(pSurfRef.getOriginalSurface());
							if (newNode == null)
							{
								break;
							}
							ntested++;
						}
						if (ntested != (tmpList.Count()))
						{
							break;
						}
						// Only a strictly smaller area replaces the current one: the first
						// 2048x2048 trial ties with the start and changes nothing, while a fit
						// with widthi 2048 and heighti 1024 gives width 1024 and height 2048.
						if (widthi * heighti < width * height)
						{
							width = heighti;
							height = widthi;
							pNode.getAreaUsed();
						}
					}
				}
				pArea.width = width;
				pArea.height = height;

				/* new node */
				pArea.area.clear();
				// In the second pass the batch is inserted again in the same order into the chosen
				// size plus border, this time recording each leaf's position on its ref and moving
				// the ref from srcList to the area.
				pArea.area.setDimensions(0, 0, pArea.width + cSurfacePackerNode.BORDER2, pArea.height + cSurfacePackerNode.BORDER2);
				/*  Second iteration to place surfaces into the final node cluster  */
				foreach (cSurfaceRef pSurfRef in tmpList)
				{
					testNode = pArea.area.insert(pSurfRef.getOriginalSurface());
					if (testNode != null)
					{
						pSurfRef.newSurfPosition = testNode.position;
						pArea.lSurfRefs.Add(pSurfRef);
						srcList.Remove(pSurfRef);
					}
				}
				tmpList.Clear();
			}
		}
	}
}
