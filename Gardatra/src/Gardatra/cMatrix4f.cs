/*
 * A 4x4 float matrix stored as four cVec4f rows: xa, ya and za act as the transformed x, y and z
 * axes and wa as the translation, because a point maps to x·xa + y·ya + z·za + wa (row-vector
 * convention, w taken as 1). Being a struct, it is copied on every assignment; the set*,
 * translate, mult and transpose methods change the matrix in place and return a copy of the new
 * state, so further changes to that returned copy leave the original untouched. operator *
 * composes two matrices through the static mult, and determinant and adjointTo build on det3x3 and
 * det2x2.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    struct cMatrix4f
    {
        public cVec4f xa;
        public cVec4f ya;
        public cVec4f za;
        public cVec4f wa;
        /// <summary>
        /// Each argument becomes one row: x is the x axis, w the translation row.
        /// </summary>
        public cMatrix4f(cVec4f x, cVec4f y, cVec4f z, cVec4f w)
        {
            xa = x;
            ya = y;
            za = z;
            wa = w;
        }
        private cMatrix4f(cQuatf inq)
        {
            xa = new cVec4f();
            ya = new cVec4f();
            za = new cVec4f();
            wa = new cVec4f();
        }
        private cMatrix4f(float[] f)
        {
            xa = new cVec4f();
            ya = new cVec4f();
            za = new cVec4f();
            wa = new cVec4f();
        }
        /// <summary>
        /// Row access by number, 0 = xa through 3 = wa; any other index throws System.Exception.
        /// The getter hands back the row as a struct value.
        /// </summary>
        public cVec4f this[int i]
        {
            get
            {
                switch(i)
                {
                    case (0):
                        return xa;
                    case (1):
                        return ya;
                    case (2):
                        return za;
                    case (3):
                        return wa;
                    default:
                        throw new System.Exception();
                }
            }
            set
            {
                switch (i)
                {
                    case (0):
                        xa = value;
                        break;
                    case (1):
                        ya = value;
                        break;
                    case (2):
                        za = value;
                        break;
                    case (3):
                        wa = value;
                        break;
                    default:
                        throw new System.Exception();
                }
            }
        }
        /// <summary>
        /// Flat row-major index: index / 4 picks the row and index % 4 the component, so at(6)
        /// reads component 2 of ya and at(15) the last component of wa; index 16 or more throws
        /// from the row indexer.
        /// </summary>
        private float at(uint index)
        {
           return this[(int)index/4][(int)index%4];
        }
        /// <summary>
        /// Sets all 16 entries, so nothing of the earlier state survives.
        /// </summary>
        private cMatrix4f setIdentity()
        {
            xa.x = 1.0f;
            xa.y = 0.0f;
            xa.z = 0.0f;
            xa.w = 0.0f;
            ya.x = 0.0f;
            ya.y = 1.0f;
            ya.z = 0.0f;
            ya.w = 0.0f;
            za.x = 0.0f;
            za.y = 0.0f;
            za.z = 1.0f;
            za.w = 0.0f;
            wa.x = 0.0f;
            wa.y = 0.0f;
            wa.z = 0.0f;
            wa.w = 1.0f;
            return this;
        }
        private void add( cMatrix4f inm )
        {
        
        }
        private void subtract( cMatrix4f inm )
        {
        
        }
        private cVec4f axisX()
        {
            return xa;
        }
        private cVec4f axisY()
        {
	        return ya;
        }
        private cVec4f axisZ()
        {
	        return za;
        }
        private cVec4f axisW()
        {
            return wa;
        }
        /// <summary>
        /// The T variants read a column across the four rows, which is the matching row of the
        /// transpose.
        /// </summary>
        private cVec4f axisXT()
        {
	        return new cVec4f( xa.x, ya.x, za.x, wa.x );
        }
        private cVec4f axisYT()
        {
	        return new cVec4f( xa.y, ya.y, za.y, wa.y );
        }
        private cVec4f axisZT()
        {
	        return new cVec4f( xa.z, ya.z, za.z, wa.z );
        }
        private cVec4f axisWT()
        {
	        return new cVec4f( xa.w, ya.w, za.w, wa.w );
        }
        /// <summary>
        /// First three entries of a column, dropping the wa row.
        /// </summary>
        private cVec3f axisXT3()
        {
	        return new cVec3f( xa.x, ya.x, za.x );
        }
        private cVec3f axisYT3()
        {
	        return new cVec3f( xa.y, ya.y, za.y );
        }
        private cVec3f axisZT3()
        {
	        return new cVec3f( xa.z, ya.z, za.z );
        }
        private cVec3f axisWT3()
        {
	        return new cVec3f( xa.w, ya.w, za.w );
        }
        /// <summary>
        /// First three components of a row: the 3D axis without its w entry.
        /// </summary>
        private cVec3f axisX3()
        {
	        return new cVec3f( xa.x, xa.y, xa.z );
        }
        private cVec3f axisY3()
        {
	        return new cVec3f( ya.x, ya.y, ya.z );
        }
        private cVec3f axisZ3()
        {
	        return new cVec3f( za.x, za.y, za.z );
        }
        private cVec3f axisW3()
        {
	        return new cVec3f( wa.x, wa.y, wa.z );
        }
        /// <summary>
        /// Scales all 16 entries by inv, wa.w included.
        /// </summary>
        private cMatrix4f mult(float inv)
        {
	        xa = xa * inv;
	        ya = ya * inv;
	        za = za * inv;
	        wa = wa * inv;
	        return this;

        }
        /// <summary>
        /// mult names its parameters (m2, m1), so a * b passes a as m2 and b as m1. Each result row
        /// is a row of b run through a, so a point transformed by a * b is moved by b first and
        /// then by a. Example: a translates by (5,0,0) and b scales by 2; point (1,0,0) becomes
        /// (2,0,0) and then (7,0,0).
        /// </summary>
        public static cMatrix4f operator *(cMatrix4f m1, cMatrix4f m2)
        {
            cMatrix4f res;
            mult(m1, m2, out res);
            return res;
        }
        static void mult( cMatrix4f m2, cMatrix4f m1, out cMatrix4f mo )
        {
            // Every entry is written from the by-value inputs into a fresh matrix, so no input
            // entry is read after being overwritten.
            mo = new cMatrix4f();
	        mo.xa.x = m1.xa.x*m2.xa.x + m1.xa.y*m2.ya.x + m1.xa.z*m2.za.x + m1.xa.w*m2.wa.x;
	        mo.xa.y = m1.xa.x*m2.xa.y + m1.xa.y*m2.ya.y + m1.xa.z*m2.za.y + m1.xa.w*m2.wa.y;
	        mo.xa.z = m1.xa.x*m2.xa.z + m1.xa.y*m2.ya.z + m1.xa.z*m2.za.z + m1.xa.w*m2.wa.z;
	        mo.xa.w = m1.xa.x*m2.xa.w + m1.xa.y*m2.ya.w + m1.xa.z*m2.za.w + m1.xa.w*m2.wa.w;
	      
	        mo.ya.x = m1.ya.x*m2.xa.x + m1.ya.y*m2.ya.x + m1.ya.z*m2.za.x + m1.ya.w*m2.wa.x;
	        mo.ya.y = m1.ya.x*m2.xa.y + m1.ya.y*m2.ya.y + m1.ya.z*m2.za.y + m1.ya.w*m2.wa.y;
	        mo.ya.z = m1.ya.x*m2.xa.z + m1.ya.y*m2.ya.z + m1.ya.z*m2.za.z + m1.ya.w*m2.wa.z;
	        mo.ya.w = m1.ya.x*m2.xa.w + m1.ya.y*m2.ya.w + m1.ya.z*m2.za.w + m1.ya.w*m2.wa.w;
        	
	        mo.za.x = m1.za.x*m2.xa.x + m1.za.y*m2.ya.x + m1.za.z*m2.za.x + m1.za.w*m2.wa.x;
	        mo.za.y = m1.za.x*m2.xa.y + m1.za.y*m2.ya.y + m1.za.z*m2.za.y + m1.za.w*m2.wa.y;
	        mo.za.z = m1.za.x*m2.xa.z + m1.za.y*m2.ya.z + m1.za.z*m2.za.z + m1.za.w*m2.wa.z;
	        mo.za.w = m1.za.x*m2.xa.w + m1.za.y*m2.ya.w + m1.za.z*m2.za.w + m1.za.w*m2.wa.w;
        	
	        mo.wa.x = m1.wa.x*m2.xa.x + m1.wa.y*m2.ya.x + m1.wa.z*m2.za.x + m1.wa.w*m2.wa.x;
	        mo.wa.y = m1.wa.x*m2.xa.y + m1.wa.y*m2.ya.y + m1.wa.z*m2.za.y + m1.wa.w*m2.wa.y;
	        mo.wa.z = m1.wa.x*m2.xa.z + m1.wa.y*m2.ya.z + m1.wa.z*m2.za.z + m1.wa.w*m2.wa.z;
	        mo.wa.w = m1.wa.x*m2.xa.w + m1.wa.y*m2.ya.w + m1.wa.z*m2.za.w + m1.wa.w*m2.wa.w;
        }
        private cMatrix4f setTranslation(cVec3f v)
        {
            return setTranslation(v.x, v.y, v.z);
        }
        /// <summary>
        /// Replaces the whole matrix with an identity whose wa row holds (x, y, z, 1), discarding
        /// any earlier rotation or scale.
        /// </summary>
        private cMatrix4f setTranslation(float x, float y, float z)
        {
        	xa.x = 1f; xa.y = 0f; xa.z = 0f; xa.w = 0f;
	        ya.x = 0f; ya.y = 1f; ya.z = 0f; ya.w = 0f;
	        za.x = 0f; za.y = 0f; za.z = 1f; za.w = 0f;
	        wa.x = x; wa.y = y; wa.z = z; wa.w = 1f;
	        return this;
        }
        private cMatrix4f setScale(float s)
        {
            return setScale(s,s,s);
        }
        private cMatrix4f setScale(cVec3f v)
        {
            return setScale(v.x, v.y, v.z);
        }
        /// <summary>
        /// Diagonal x, y, z, 1 with zeros elsewhere, replacing the earlier contents.
        /// </summary>
        private cMatrix4f setScale(float x, float y, float z)
        {
        	xa.x = x; xa.y = 0f; xa.z = 0f; xa.w = 0f;
	        ya.x = 0f; ya.y = y; ya.z = 0f; ya.w = 0f;
	        za.x = 0f; za.y = 0f; za.z = z; za.w = 0f;
	        wa.x = 0f; wa.y = 0f; wa.z = 0f; wa.w = 1f;
	        return this;
        }
        /// <summary>
        /// Angle in radians. Rows ya = (0, cos, sin) and za = (0, -sin, cos): at a = π/2, ya
        /// becomes (0,0,1), so the y axis turns onto z.
        /// </summary>
        private cMatrix4f setRotateX(float a)
        {
	        float co = (float)System.Math.Cos(a);
	        float si = (float)System.Math.Sin(a);
        	
	        xa.x = 1f; xa.y = 0f; xa.z = 0f; xa.w = 0f;
	        ya.x= 0f; ya.y= co; ya.z= si; ya.w = 0f;
	        za.x = 0f; za.y = -si; za.z = co; za.w = 0f;
	        wa.x = 0f; wa.y = 0f; wa.z = 0f; wa.w = 1f;

	        return this;
        }
        /// <summary>
        /// At a = π/2, xa becomes (0,0,-1) and za becomes (1,0,0).
        /// </summary>
        private cMatrix4f setRotateY(float a)
        {
	        float co = (float)System.Math.Cos(a);
	        float si = (float)System.Math.Sin(a);
	        xa.x = co; xa.y = 0f; xa.z = -si; xa.w = 0f;
	        ya.x = 0f; ya.y = 1f; ya.z = 0f; ya.w = 0f;
	        za.x = si; za.y = 0f; za.z = co; za.w = 0f;
	        wa.x = 0f; wa.y = 0f; wa.z = 0f; wa.w = 1f;
	        return this;
        }
        /// <summary>
        /// At a = π/2, xa becomes (0,1,0) and ya becomes (-1,0,0), so the x axis turns onto y.
        /// </summary>
        private cMatrix4f setRotateZ(float a)
        {
	        float co = (float)System.Math.Cos(a);
	        float si = (float)System.Math.Sin(a);

	        xa.x = co; xa.y = si; xa.z = 0f;  xa.w = 0f;
            ya.x = -si; ya.y = co; ya.z = 0f; ya.w = 0f;
            za.x = 0f; za.y = 0f; za.z = 1f;  za.w = 0f;
            wa.x = 0f; wa.y = 0f; wa.z = 0f;  wa.w = 1f;
	        return this;
        }
        private cMatrix4f rotateX(float a)
        {
            return new cMatrix4f();
        }
        private cMatrix4f rotateY(float a)
        {
            return new cMatrix4f();
        }
        private cMatrix4f rotateZ(float a)
        {
            return new cMatrix4f();
        }
        private cMatrix4f translate(cVec3f t)
        {
            return translate(t.x, t.y, t.z);
        }
        /// <summary>
        /// Moves the origin along the matrix's own axes, so the offset acts before the existing
        /// transform. With xa = (2,0,0,0) from a scale of 2 and wa = (0,0,0,1), translate(1,0,0)
        /// adds 2 to wa.x: the origin shifts 2 units, not 1. wa.w also picks up the w entries of
        /// the axes.
        /// </summary>
        private cMatrix4f translate(float x, float y, float z)
        {
            wa.x = wa.x + ( x*xa.x + y*ya.x + z*za.x );
            wa.y = wa.y + ( x*xa.y + y*ya.y + z*za.y );
            wa.z = wa.z + ( x*xa.z + y*ya.z + z*za.z );
            wa.w = wa.w + ( x*xa.w + y*ya.w + z*za.w );
            return this;
        }
        private cMatrix4f scale(float s)
        {
            return scale(s, s, s);
        }
        private cMatrix4f scale(float x, float y, float z)
        {
            return new cMatrix4f();
        }
        private cMatrix4f scale(cVec3f scaler)
        {
            return scale(scaler.x, scaler.y, scaler.z);
        }
        /// <summary>
        /// Axis-angle rotation in radians that replaces the whole matrix; 1 + (1 - cos)(a² - 1)
        /// equals cos + (1 - cos)a² on the diagonal. It is a pure rotation only for a unit-length
        /// axis. Check with axis (0,0,1) at π/2: xa = (0,1,0), ya = (-1,0,0), za = (0,0,1),
        /// matching setRotateZ.
        /// </summary>
        private cMatrix4f setRotate(cVec3f axis, float angle)
        {		
	        float cosa = (float)System.Math.Cos(angle);
	        float sina = (float)System.Math.Sin(angle);
	        float one = 1f;
	        float oneMinusCosa = one-cosa;

	        float axz = axis.x * axis.z;
	        float axy = axis.x * axis.y;
	        float ayz = axis.y * axis.z;
	        float f1 = axis.z*sina; 

	        xa.x = one + oneMinusCosa * (axis.x*axis.x - one);
	        xa.y = oneMinusCosa*axy + axis.z*sina;
	        xa.z = oneMinusCosa*axz - axis.y*sina;
	        xa.w = 0f;
	        ya.x = oneMinusCosa*axy - f1;
	        ya.y = one+oneMinusCosa * (axis.y*axis.y - one);
	        ya.z = oneMinusCosa*ayz + axis.x*sina;
	        ya.w = 0f;
	        za.x = oneMinusCosa*axz + axis.y*sina;
	        za.y = oneMinusCosa*ayz - axis.x*sina;
	        za.z = one + oneMinusCosa*(axis.z*axis.z - one);
	        za.w = 0f;
	        wa.x = 0.0f;
	        wa.y = 0.0f;
	        wa.z = 0.0f;
	        wa.w = 1.0f;
	        return this;
        }
        /// <summary>
        /// Cofactor expansion along row xa. In the locals the letter names the component and the
        /// digit the row (2 = xa, 3 = ya, 4 = za, 5 = wa), so xa4 is za.x. Each term multiplies one
        /// entry of row xa by the 3x3 determinant of the rows and components it doesn't share, with
        /// signs +, -, +, -. The identity gives 1 times the determinant of a 3x3 identity, which is
        /// 1.
        /// </summary>
        private float determinant()
        {
             float xa2 = this.xa.x; float xa3, xa4, xa5;
             float ya2 = this.xa.y; float ya3, ya4, ya5;
             float za2 = this.xa.z; float za3, za4, za5;
             float wa2 = this.xa.w; float wa3, wa4, wa5;
             xa3 = this.ya.x;
             ya3 = this.ya.y;
             za3 = this.ya.z;
             wa3 = this.ya.w;
             xa4 = this.za.x;
             ya4 = this.za.y;
             za4 = this.za.z;
             wa4 = this.za.w;
             xa5 = this.wa.x;
             ya5 = this.wa.y;
             za5 = this.wa.z;
             wa5 = this.wa.w;
             return 
                 	xa2 * det3x3( ya3, ya4, ya5,
                                  za3, za4, za5,
                                  wa3, wa4, wa5 )
	            - ya2 * det3x3( xa3, xa4, xa5,
			                   za3, za4, za5,
			                   wa3, wa4, wa5 )
	            + za2 * det3x3( xa3, xa4, xa5,
			                   ya3, ya4, ya5,
			                   wa3, wa4, wa5 )
	            - wa2 * det3x3( xa3, xa4, xa5,
			                   ya3, ya4, ya5,
			                   za3, za4, za5 );
        }
        /// <summary>
        /// Determinant of the 2x2 with rows (a, b) and (c, d).
        /// </summary>
        private float det2x2(float a, float b, 
		             float c, float d)
        {
             return a*d - b*c;
        }
	    /// <summary>
	    /// Expands down the first entries a1, b1 and c1; since transposing leaves a determinant
	    /// unchanged, the three groups may be read as rows or as columns.
	    /// </summary>
	    private float det3x3(  float a1, float a2, float a3, 
		                 float b1, float b2, float b3, 
		                 float c1, float c2, float c3)
        {
	         return a1 * det2x2( b2, b3, c2, c3 )
		          - b1 * det2x2( a2, a3, c2, c3 )
		          + c1 * det2x2( a2, a3, b2, b3 );
        }
	    /// <summary>
	    /// Writes into each position of result the signed minor of this matrix's entry at that same
	    /// position, using the same local naming as determinant. All 16 entries of result are
	    /// overwritten. The sign follows (-1)^(row + component): xa.x +, xa.y -, ya.x -, ya.y +.
	    /// </summary>
	    private void adjointTo( ref cMatrix4f result )
        {
            float xa2 = this.xa.x; float xa3, xa4, xa5;
            float ya2 = this.xa.y; float ya3, ya4, ya5;
            float za2 = this.xa.z; float za3, za4, za5;
            float wa2 = this.xa.w; float wa3, wa4, wa5;
            xa3 = this.ya.x;
            ya3 = this.ya.y;
            za3 = this.ya.z;
            wa3 = this.ya.w;
            xa4 = this.za.x;
            ya4 = this.za.y;
            za4 = this.za.z;
            wa4 = this.za.w;
            xa5 = this.wa.x;
            ya5 = this.wa.y;
            za5 = this.wa.z;
            wa5 = this.wa.w;
           
	        result.xa.x =  det3x3( ya3, ya4, ya5, 
			                         za3, za4, za5, 
			                         wa3, wa4, wa5 );
	        result.xa.y = -det3x3( xa3, xa4, xa5, 
			                         za3, za4, za5, 
			                         wa3, wa4, wa5 );
	        result.xa.z =  det3x3( xa3, xa4, xa5, 
			                         ya3, ya4, ya5, 
			                         wa3, wa4, wa5 );
	        result.xa.w = -det3x3(  xa3, xa4, xa5, 
			                         ya3, ya4, ya5, 
			                         za3, za4, za5 );
        
	        result.ya.x = -det3x3( ya2, ya4, ya5, 
			                         za2, za4, za5, 
			                         wa2, wa4, wa5 );
            result.ya.y = det3x3(  xa2, xa4, xa5, 
			                         za2, za4, za5, 
			                         wa2, wa4, wa5 );
            result.ya.z = -det3x3( xa2, xa4, xa5, 
			                         ya2, ya4, ya5, 
			                         wa2, wa4, wa5 );
            result.ya.w = det3x3(  xa2, xa4, xa5, 
			                         ya2, ya4, ya5, 
			                         za2, za4, za5 );
        
	        result.za.x = det3x3(  ya2, ya3, ya5, 
			                         za2, za3, za5, 
			                         wa2, wa3, wa5 );
	        result.za.y = -det3x3( xa2, xa3, xa5, 
			                         za2, za3, za5, 
			                         wa2, wa3, wa5 );
	        result.za.z = det3x3(  xa2, xa3, xa5, 
			                         ya2, ya3, ya5, 
			                         wa2, wa3, wa5 );
	        result.za.w = -det3x3( xa2, xa3, xa5, 
			                         ya2, ya3, ya5, 
			                         za2, za3, za5 );
        
            result.wa.x = -det3x3( ya2, ya3, ya4, 
			                         za2, za3, za4, 
			                         wa2, wa3, wa4 );
            result.wa.y = det3x3(  xa2, xa3, xa4, 
			                         za2, za3, za4, 
			                         wa2, wa3, wa4 );
	        result.wa.z = -det3x3( xa2, xa3, xa4, 
			                         ya2, ya3, ya4, 
			                         wa2, wa3, wa4 );
            result.wa.w = det3x3(  xa2, xa3, xa4, 
			                         ya2, ya3, ya4, 
			                         za2, za3, za4 );
            
        }
	    /// <summary>
	    /// Entry at (row r, component c) of this matrix lands at (c, r) of o; all 16 entries of o
	    /// are written.
	    /// </summary>
	    private void transposeTo( ref cMatrix4f o )
        {
	        o.xa.x = this.xa.x;
	        o.ya.x = this.xa.y;
	        o.za.x = this.xa.z;
	        o.wa.x = this.xa.w;
	        o.xa.y = this.ya.x;
	        o.ya.y = this.ya.y;
	        o.za.y = this.ya.z;
	        o.wa.y = this.ya.w;
	        o.xa.z = this.za.x;
	        o.ya.z = this.za.y;
	        o.za.z = this.za.z;
	        o.wa.z = this.za.w;
	        o.xa.w = this.wa.x;
	        o.ya.w = this.wa.y;
	        o.za.w = this.wa.z;
	        o.wa.w = this.wa.w;
        }
        private void invertTo( cMatrix4f outm )
        {
        }
        private cMatrix4f invert()
        {
	        return new cMatrix4f();
        }
        private cMatrix4f getInverse()
        {
	        return new cMatrix4f();
        }
        private cMatrix4f transpose()
        {
	        // The copy is taken first so that reading columns isn't disturbed by rows already
	        // replaced.
	        cMatrix4f temp = this;
	        xa = temp.axisXT(); ya = temp.axisYT(); za = temp.axisZT(); wa = temp.axisWT();
	        return this;
        }
        private cMatrix4f getTranspose()
        {
	        return new cMatrix4f();
        }
        private void transformPoint( cVec3f inv )
        {
        
        }
        /// <summary>
        /// Point transform x·xa + y·ya + z·za + wa, ignoring the w component. With identity axes
        /// and wa = (5,0,0,1), (1,2,3) maps to (6,2,3).
        /// </summary>
        private cVec3f getTransformPoint( cVec3f src )
        {
	        return new cVec3f( xa.x*src.x+ya.x*src.y+za.x*src.z+wa.x, xa.y*src.x+ya.y*src.y+za.y*src.z+wa.y, xa.z*src.x+ya.z*src.y+za.z*src.z+wa.z );
        }
        /// <summary>
        /// Uses the transposed 3x3 part (a dot product with each row) but still adds wa's x, y and
        /// z unchanged.
        /// </summary>
        private cVec3f getTransformPointT( cVec3f src )
        {
	        return new cVec3f( xa.x*src.x+xa.y*src.y+xa.z*src.z+wa.x, ya.x*src.x+ya.y*src.y+ya.z*src.z+wa.y, za.x*src.x+za.y*src.y+za.z*src.z+wa.z );
        }
        /// <summary>
        /// Direction transform: like a point but without wa, so translation has no effect. Reads
        /// from a copy taken before the writes, so inv.y and inv.z use the original x.
        /// </summary>
        private void transformVector( ref cVec3f inv )
        {
	        cVec3f src = inv;
	        inv.x = xa.x*src.x+ya.x*src.y+za.x*src.z;
	        inv.y = xa.y*src.x+ya.y*src.y+za.y*src.z;
	        inv.z = xa.z*src.x+ya.z*src.y+za.z*src.z;
        }
        private cVec3f getTransformVector( cVec3f src )
        {
	        return new cVec3f( xa.x*src.x+ya.x*src.y+za.x*src.z, xa.y*src.x+ya.y*src.y+za.y*src.z, xa.z*src.x+ya.z*src.y+za.z*src.z );
        }
        /// <summary>
        /// Transposed 3x3 product without translation; for a pure rotation the transpose is the
        /// inverse, so this undoes getTransformVector.
        /// </summary>
        private cVec3f getTransformVectorT( cVec3f src )
        {
	        return new cVec3f( xa.x*src.x+xa.y*src.y+xa.z*src.z, ya.x*src.x+ya.y*src.y+ya.z*src.z, za.x*src.x+za.y*src.y+za.z*src.z );
        }
        public void transform( cVec4f inv )
        {

        }
        private void transform( cVec4f src, out cVec4f outv )
        {
	        outv.x = xa.x*src.x+ya.x*src.y+za.x*src.z+wa.x*src.w;
	        outv.y = xa.y*src.x+ya.y*src.y+za.y*src.z+wa.y*src.w;
	        outv.z = xa.z*src.x+ya.z*src.y+za.z*src.z+wa.z*src.w;
	        outv.w = xa.w*src.x+ya.w*src.y+za.w*src.z+wa.w*src.w;
        }
        /// <summary>
        /// Full 4-component product with src.w scaling the wa row: w = 1 treats src as a point, w =
        /// 0 as a direction.
        /// </summary>
        public cVec4f getTransform( cVec4f src )
        {
	        return new cVec4f
	        {
		        x = xa.x*src.x+ya.x*src.y+za.x*src.z+wa.x*src.w,
		        y = xa.y*src.x+ya.y*src.y+za.y*src.z+wa.y*src.w,
		        z = xa.z*src.x+ya.z*src.y+za.z*src.z+wa.z*src.w,
		        w = xa.w*src.x+ya.w*src.y+za.w*src.z+wa.w*src.w
	        };
        }
        private void transformT( cVec4f inv )
        {
        
        }
        /// <summary>
        /// Allocates pDest with count entries and fills it from index count - 1 down to 0; pSrc
        /// must hold at least count points, and count 0 gives an empty array.
        /// </summary>
        private void transformPoints( cVec3f[] pSrc, out cVec3f[] pDest, int count )
        {
	        pDest = new cVec3f[count];
	        while( (count = count - 1) >= 0 )
	        {
		        pDest[count].x = xa.x*pSrc[count].x+ya.x*pSrc[count].y+za.x*pSrc[count].z+wa.x;
		        pDest[count].y = xa.y*pSrc[count].x+ya.y*pSrc[count].y+za.y*pSrc[count].z+wa.y;
		        pDest[count].z = xa.z*pSrc[count].x+ya.z*pSrc[count].y+za.z*pSrc[count].z+wa.z;
	        }
        }
        /// <summary>
        /// Same walk as transformPoints, but without wa, so translation is not applied.
        /// </summary>
        private void transformVectors( cVec3f[] pSrc, out cVec3f[] pDest, int count )
        {
	        pDest = new cVec3f[count];
	        while( (count = count - 1) >= 0)
	        {
		        pDest[count].x = xa.x*pSrc[count].x+ya.x*pSrc[count].y+za.x*pSrc[count].z;
		        pDest[count].y = xa.y*pSrc[count].x+ya.y*pSrc[count].y+za.y*pSrc[count].z;
		        pDest[count].z = xa.z*pSrc[count].x+ya.z*pSrc[count].y+za.z*pSrc[count].z;
	        }
        }
        /// <summary>
        /// pDest is supplied by the caller and must already hold count entries. After the
        /// 4-component product, x and y are divided by w while z and w stay as computed; a w of 0
        /// makes float division give infinity or NaN rather than throw.
        /// </summary>
        private void transformProject( cVec3f[] pSrc, cVec4f[] pDest, int count)
        {
	        while( (count = count - 1) >= 0)
	        {
		        pDest[count].x = xa.x*pSrc[count].x+ya.x*pSrc[count].y+za.x*pSrc[count].z+wa.x;
		        pDest[count].y = xa.y*pSrc[count].x+ya.y*pSrc[count].y+za.y*pSrc[count].z+wa.y;
		        pDest[count].z = xa.z*pSrc[count].x+ya.z*pSrc[count].y+za.z*pSrc[count].z+wa.z;
		        pDest[count].w = xa.w*pSrc[count].x+ya.w*pSrc[count].y+za.w*pSrc[count].z+wa.w;
		        pDest[count].x /= pDest[count].w;
		        pDest[count].y /= pDest[count].w;
	        }	
        }
    }
}
