/*
 * Holds an axis-aligned 2D box as a min and a max corner. It can be built from a centre and half
 * sizes, from two corners, from another box, or as the smallest box around an oriented box. The
 * add overloads grow it to take in points, boxes or oriented boxes, and the point and overlap
 * tests include the edges. To build bounds from points, call invalidate first and then add each
 * point.
 */
using System;

namespace Gardatra
{
	class cAABox2f
	{
		/// <summary>
		/// Lower corner. The size, centre and overlap queries assume min is not above max on either
		/// axis.
		/// </summary>
		public cVec2f min = new cVec2f();
		public cVec2f max = new cVec2f();

		public cAABox2f()
		{
		}
		
		public cAABox2f( cVec2f centre, float halfWidth, float halfHeight )
		{
			set( centre, halfWidth, halfHeight );
		}
		
		public cAABox2f( cVec2f min, cVec2f max )
		{
			set( min, max );
		}
		
		public cAABox2f( cAABox2f inv )
		{
			set( inv );
		}
		
		public cAABox2f( cOBox2f inv )
		{
			set( inv );
		}

		~cAABox2f()
		{
		}
		
	    /// <summary>
	    /// Centre plus or minus the half sizes: centre (5,5) with half sizes 2 and 1 gives min
	    /// (3,4) and max (7,6).
	    /// </summary>
	    public cAABox2f set( cVec2f centre, float halfWidth, float halfHeight )
		{
			 min = centre;
			 max = centre;
			 min.x-=halfWidth;
			 max.x+=halfWidth;
			 min.y-=halfHeight;
			 max.y+=halfHeight;
			 return this;
		}
		
		public cAABox2f set( cVec2f min, cVec2f max )
		{ 
			this.min = min;
			this.max = max;
			return this;
		}
		
		public cAABox2f set( cAABox2f inv )
		{
			min = inv.min;
			max = inv.max;
			return this;
		}
		
	    /// <summary>
	    /// Starts both corners at corner 0 and then grows to the other three, giving the tightest
	    /// axis-aligned box around the oriented one. Corners (0,0), (2,1), (1,3) and (-1,2) give
	    /// min (-1,0) and max (2,3).
	    /// </summary>
	    public cAABox2f set( cOBox2f inv )
		{
			min = inv.getCorner(0);
			max = min;
			add( inv.getCorner(1) );
			add( inv.getCorner(2) );
			add( inv.getCorner(3) );
			return this;
		}
		
		/// <summary>
		/// Scales both corners about the origin, not about the box centre: min (1,2) and max (3,4)
		/// times 2 give (2,4) and (6,8).
		/// </summary>
		public static cAABox2f operator * ( cAABox2f inv, float v )
		{
			cAABox2f box = new cAABox2f(inv);
			box.min = box.min*v;
			box.max = box.max*v;
			return box;
		}
		
		public static cAABox2f operator * ( float v, cAABox2f inv )
		{
			cAABox2f box = new cAABox2f(inv);
			box.min = box.min*v;
			box.max = box.max*v;
			return box;
		}
		
		/// <summary>
		/// The comparisons include the edges, so a point on the boundary counts as inside.
		/// </summary>
		public bool isPointIn( cVec2f point )
		{
			return (	point.x>=min.x &&
						point.y>=min.y &&
						point.x<=max.x &&
						point.y<=max.y );
		}
		
		/// <summary>
		/// Tests both axes with inclusive comparisons, so boxes that only touch, such as max.x 5
		/// against box.min.x 5, count as overlapping.
		/// </summary>
		public bool overlaps( cAABox2f box )
		{
			return (	min.x<=box.max.x &&
						min.y<=box.max.y &&
						max.x>=box.min.x &&
						max.y>=box.min.y );
		}
		
		/// <summary>
		/// Axis 0 is x and 1 is y. Any other index gives 0.
		/// </summary>
		private float size( int axis )
		{
			switch (axis)
			{
			case 0:	return max.x - min.x;
			case 1:	return max.y - min.y;
			default:return 0f;
			}
		}
		
		/// <summary>
		/// Turns the box inside out so that the first add of a point sets both corners to that
		/// point. After this call, add (3,4) gives min = max = (3,4).
		/// </summary>
		public void invalidate()
		{
			min.x = float.MaxValue;
			min.y = float.MaxValue;	
			max.x = float.MinValue;
			max.y = float.MinValue;
		}
		
		/// <summary>
		/// Swaps min and max on each axis where max is below min, one axis at a time.
		/// </summary>
		private void validate()
		{
			float tmp;
			if (max.x<min.x)
			{
				tmp = max.x;
				max.x = min.x;
				min.x = tmp;
			}
			if (max.y<min.y)
			{
				tmp = max.y;
				max.y = min.y;
				min.y = tmp;
			}
		}
		
		public void add( cVec2f point )
		{
			min.x = Math.Min( point.x, min.x );
			min.y = Math.Min( point.y, min.y );
			max.x = Math.Max( point.x, max.x );
			max.y = Math.Max( point.y, max.y );	
		}
		
		/// <summary>
		/// Grows the box to the union of both boxes.
		/// </summary>
		public void add( cAABox2f box )
		{
			min.x = box.min.x < min.x ? box.min.x : min.x;
			min.y = box.min.y < min.y ? box.min.y : min.y;
			max.x = box.max.x > max.x ? box.max.x : max.x;
			max.y = box.max.y > max.y ? box.max.y : max.y;
		}

        public void add(cOBox2f box)
		{
			add(box.getCorner(0));
			add(box.getCorner(1));
			add(box.getCorner(2));
			add(box.getCorner(3));
		}

		/// <summary>
		/// Moves every side outward by value, so each size grows by twice value. A negative value
		/// shrinks the box.
		/// </summary>
		public void inflate( float value )
		{
			min.x -= value;
			min.y -= value;
			max.x += value;
			max.y += value;
		}
		
		private void inflate( cVec2f value )
		{
			min.x -= value.x;
			min.y -= value.y;
			max.x += value.x;
			max.y += value.y;
		}
		
		private float area()
		{ return size(0)*size(1); }
		
		public cVec2f getCentre() { return (max+min)*0.5f; }
		private float getCentreX() { return 0.5f*(max.x+min.x); }
		private float getCentreY() { return 0.5f*(max.y+min.y); }
		
		public void translate( cVec2f delta )
		{
			min.x += delta.x;
			min.y += delta.y;
			max.x += delta.x;
			max.y += delta.y;
		}
		
		public cVec2f getSize() { return max-min; }
		public float getSizeX() { return max.x-min.x; }
		public float getSizeY() { return max.y-min.y; }
		
		/// <summary>
		/// Corners run 0 min, 1 (max.x, min.y), 2 max, 3 (min.x, max.y). Any other index gives a
		/// new (0,0) vector.
		/// </summary>
		public cVec2f getCorner( int c )
		{
			switch ( c )
			{
			case 0: return min;
			case 1: return new cVec2f(max.x, min.y);
			case 2: return max;
			case 3: return new cVec2f(min.x, max.y);
			default: return new cVec2f(0,0);
			}
		}

		public void clear()
		{
			min = new cVec2f();
			max = new cVec2f();
		}

		/// <summary>
		/// Splits the box at its centre: 0 is low x and low y, 1 high x and low y, 2 low x and high
		/// y, 3 high x and high y. Any other index returns this box itself, not a new one.
		/// </summary>
		private cAABox2f getQuadrant( int c )
		{
			cAABox2f box = new cAABox2f();
			cVec2f mid = getCentre();
			switch ( c )
			{
				case 0:
					box.min.x = min.x;
					box.min.y = min.y;
					box.max.x = mid.x;
					box.max.y = mid.y;
					break;
				case 1:
					box.min.x = mid.x;
					box.min.y = min.y;
					box.max.x = max.x;
					box.max.y = mid.y;
					break;
				case 2:
					box.min.x = min.x;
					box.min.y = mid.y;
					box.max.x = mid.x;
					box.max.y = max.y;
					break;
				case 3:
					box.min.x = mid.x;
					box.min.y = mid.y;
					box.max.x = max.x;
					box.max.y = max.y;
					break;
				default:
					box = this;
					break;
			}
			return box;
		}
	}
}
