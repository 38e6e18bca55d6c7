/*
 * Holds a view frustum's six planes and eight corners, plus the eye position. getPlaneCentre
 * averages the four corners of a face, and calc records the eye and derives the near and far
 * heights from the field of view.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Gardatra
{
	internal class cFrustum3f
	{
		private cPlane3f[] aPlanes;
		private cVec3f[] aCorners;
		private cVec3f eye;
		private cFrustum3f()
		{
			aPlanes = new cPlane3f[6];
			aCorners = new cVec3f[8];
		}
		~cFrustum3f()
		{
			aCorners = null;
			for (int i = 0; i < aPlanes.Count(); i++) aPlanes[i] = null; aPlanes = null;
		}

		private cVec3f getCorner(int corneri)
		{
			return aCorners[corneri];
		}
		private cPlane3f getPlane(int planei)
		{
			return aPlanes[planei];
		}
		private cVec3f getPlaneCentre(ePlane plane)
		{
			switch (plane)
			{
				case ePlane.PLANE_TOP:
				// Corner layout: 0-3 near and 4-7 far; 0,1,4,5 bottom and 2,3,6,7 top; even
				// indices on the left, odd on the right.
				return (aCorners[2] + aCorners[3] + aCorners[7] + aCorners[6]) * 0.25f;
				case ePlane.PLANE_BOT:
				return (aCorners[0] + aCorners[1] + aCorners[5] + aCorners[4]) * 0.25f;
				case ePlane.PLANE_LEFT:
				return (aCorners[2] + aCorners[0] + aCorners[4] + aCorners[6]) * 0.25f;
				case ePlane.PLANE_RIGHT:
				return (aCorners[3] + aCorners[1] + aCorners[5] + aCorners[7]) * 0.25f;
				case ePlane.PLANE_NEAR:
				return (aCorners[2] + aCorners[0] + aCorners[1] + aCorners[3]) * 0.25f;
				case ePlane.PLANE_FAR:
				return (aCorners[6] + aCorners[4] + aCorners[5] + aCorners[7]) * 0.25f;
			}
			// A plane value not listed falls through to the origin.
			return new cVec3f(0.0f, 0.0f, 0.0f);
		}

		public void calc(cVec3f cameraPos, cVec3f cameraDir, cVec3f cameraUp, float fovRadians, float ratio, float nearDist, float farDist)
		{
			eye = cameraPos;
			// The full height at distance d is 2 tan(fov/2) d, so a 90-degree field of view at
			// near distance 1 gives a height of 2.
			float tang = 2 * (float)Math.Tan(fovRadians * 0.5f);
			float nearHeight = tang * nearDist;
			float farHeight = tang * farDist;
		}

	}
}
