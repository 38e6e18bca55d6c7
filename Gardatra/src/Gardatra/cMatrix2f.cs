/*
 * A 2x2 float matrix value type whose two rows, xa and ya, are cVec2f axes. Setters build
 * identity, scale and rotation matrices, and rotate and scale combine one of these onto this
 * matrix through the static mult. transform treats a vector as a row vector, giving x*xa + y*ya,
 * while transformT applies the transpose.
 */
using System;

namespace Gardatra
{
	struct cMatrix2f
	{
		public cVec2f xa;
		public cVec2f ya;

		public cMatrix2f(cMatrix2f inm)
		{
			xa = inm.xa;
			ya = inm.ya;
		}

		private void copyFrom(cMatrix2f inm)
		{
			xa = inm.xa;
			ya = inm.ya;
		}

		/// <summary>
		/// Because cMatrix2f is a struct, returning this hands back a copy, and only the variable
		/// the method was called on is changed.
		/// </summary>
		public cMatrix2f setIdentity()
		{
			xa.x = 1.0f; xa.y = 0.0f;
			ya.x = 0.0f; ya.y = 1.0f;
			return this;
		}

		public void add(cMatrix2f inm) { xa += inm.xa; ya += inm.ya; }
		public void subtract(cMatrix2f inm) { xa -= inm.xa; ya -= inm.ya; }

		public cVec2f axisX()
		{
			return xa;
		}

		public cVec2f axisY()
		{
			return ya;
		}

		public cVec2f axisXT()
		{
			return new cVec2f(xa.x, ya.x);
		}

		public cVec2f axisYT()
		{
			return new cVec2f(xa.y, ya.y);
		}

		public cMatrix2f mult(float inf)
		{
			xa *= inf; ya *= inf;
			return this;
		}

		/// <summary>
		/// Index 0 is xa and 1 is ya; any other index throws.
		/// </summary>
		public cVec2f this[int i] // indexer declaration
		{
			get
			{
				switch (i)
				{
					case 0: return this.xa;
					case 1: return this.ya;
					default: throw new Exception();
				}
			}
			set
			{
				switch (i)
				{
					case 0: this.xa = value; break;
					case 1: this.ya = value; break;
					default: throw new Exception();
				}
			}
		}

		public static cMatrix2f operator *(cMatrix2f m1, cMatrix2f m2)
		{
			cMatrix2f ret;
			mult(m1, m2, out ret);
			return ret;
		}


		//m1 is self
		public static void mult(cMatrix2f m1, cMatrix2f m2, out cMatrix2f mo)
		{
			mo = new cMatrix2f();
			mo.xa.x = m1.xa.x * m2.xa.x + m1.xa.y * m2.ya.x;
			mo.xa.y = m1.xa.x * m2.xa.y + m1.xa.y * m2.ya.y;

			mo.ya.x = m1.ya.x * m2.xa.x + m1.ya.y * m2.ya.x;
			mo.ya.y = m1.ya.x * m2.xa.y + m1.ya.y * m2.ya.y;
		}

		public cMatrix2f setScale(float x, float y)
		{
			xa.x = x; xa.y = 0.0f;
			ya.x = 0.0f; ya.y = y;
			return this;
		}

		/// <summary>
		/// For a = pi/2 the code sets xa to (0, 1) and ya to (-1, 0).
		/// </summary>
		public cMatrix2f setRotation(float a)
		{
			float fsin = (float)Math.Cos((double)a);
			float fcos = (float)Math.Sin((double)a);
			xa.x = fsin; xa.y = fcos;
			ya.x = -fcos; ya.y = fsin;
			return this;
		}

		public cMatrix2f rotate(float a)
		{
			cMatrix2f result;
			result = new cMatrix2f();
			result.setRotation(a);
			// The rotation is multiplied on the right, so for row vectors it acts after this
			// matrix's own transform.
			copyFrom(this * result);
			return this;
		}

		public cMatrix2f scale(float x, float y)
		{
			cMatrix2f result;
			result = new cMatrix2f();
			result.setScale(x, y);
			copyFrom(this * result);
			return this;
		}

		public void transposeTo(ref cMatrix2f o)
		{
			cMatrix2f me = this;
			o.xa.x = me.xa.x; o.ya.x = me.xa.y;
			o.xa.y = me.ya.x; o.ya.y = me.ya.y;
		}

		public cMatrix2f transpose()
		{
			// The copy is needed because xa.y is overwritten before ya.x reads its old value.
			cMatrix2f old = new cMatrix2f(this);
			xa.y = old.ya.x;
			ya.x = old.xa.y;
			return this;
		}

		public cVec2f transform(cVec2f src)
		{
			return new cVec2f(src.x * xa.x + src.y * ya.x, src.x * xa.y + src.y * ya.y);
		}

		public void transformVec(ref cVec2f src)
		{
			// src.x is saved because it is overwritten before src.y is computed.
			float srcX = src.x;
			src.x = srcX * xa.x + src.y * ya.x;
			src.y = srcX * xa.y + src.y * ya.y;
		}

		public void transform(cVec2f[] pSrc, cVec2f[] pDest)
		{
			// pDest must hold at least pSrc.Length entries.
			for (int i = 0; i < pSrc.Length; i++)
			{
				pDest[i].x = pSrc[i].x * xa.x + pSrc[i].y * ya.x;
				pDest[i].y = pSrc[i].x * xa.y + pSrc[i].y * ya.y;
			}
		}

		public cVec2f transformT(cVec2f src)
		{
			// Each output component is the dot product of src with one row.
			return new cVec2f(src.x * xa.x + src.y * xa.y, src.x * ya.x + src.y * ya.y);
		}

		public void transformT(cVec2f[] pSrc, cVec2f[] pDest)
		{
			for (int i = 0; i < pSrc.Length; i++)
			{
				pDest[i].x = pSrc[i].x * xa.x + pSrc[i].y * xa.y;
				pDest[i].y = pSrc[i].x * ya.x + pSrc[i].y * ya.y;
			}
		}
	}
}
