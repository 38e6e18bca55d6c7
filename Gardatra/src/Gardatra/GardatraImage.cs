/*
 * Describes how a surface is drawn and turns image files into surfaces. cRenderMode pairs a blend
 * value with a word of state bit flags and compares by value. cMaterial combines a render mode
 * with two texture slots, a lightmap, a shader, a tint color and an order index, and its == counts
 * two materials equal only when all of these match. GardatraImage builds a cSurface from a texture
 * loaded through the current cResourceSet, so it follows that class's caching and counting rules.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Gardatra
{
	class cRenderMode
	{
		/// <summary>
		/// Holds the MAT_ state bits of cMaterial, tested with a bitwise AND as in isLines.
		/// </summary>
		public uint state;
		public uint blend;

		public cRenderMode ()
		{
			blend = 0;
			state = 0;
		}
		public cRenderMode (cRenderMode o)
		{
			copyFrom(o);
		}
		public cRenderMode (uint i_blend, uint i_state)
		{
			state = i_state;
			blend = i_blend;
		}

		/// <summary>
		/// Two nulls are equal and one null is unequal; otherwise both fields must match. The casts
		/// to object keep the null checks from calling this operator again.
		/// </summary>
		public static bool operator ==(cRenderMode i, cRenderMode o)
		{
			if ((object)i == null || (object)o == null) return (object)i == (object)o;
			return (i.state == o.state && i.blend == o.blend);
		}
		public static bool operator !=(cRenderMode i, cRenderMode o)
		{
			return (!(i == o));
		}

		private void copyFrom(cRenderMode o)
		{
			state = o.state; blend = o.blend;
		}
	}

	class cMaterial
	{
		/// <summary>
		/// 0x03 equals ALPHA | ALPHA_ADD, so these values only work one at a time, unlike the state
		/// flags below, which are distinct bits meant to be ORed together.
		/// </summary>
		public const uint MAT_BLEND_OPAQUE = 0x00;
		public const uint MAT_BLEND_ALPHA = 0x01;
		public const uint MAT_BLEND_ALPHA_ADD = 0x02;
		public const uint MAT_BLEND_COLOR = 0x03;
		public const uint MAT_BLEND_ALPHA_SUBTRACT = 0x04;

		public const uint MAT_DOUBLE_SIDED = 0x01;
		public const uint MAT_USE_MAT_COLOR = 0x02;
		public const uint MAT_DEPTH_TEST = 0x04;
		public const uint MAT_DEPTH_WRITE = 0x08;
		public const uint MAT_REFLECTION_MAP = 0x10;
		public const uint MAT_REFLECTION_MAP2 = 0x20;
		public const uint MAT_LINES = 0x40;
		public const uint MAT_LIT = 0x80;

		/// <summary>
		/// Slots 0 and 1 only; setTexture and getTexture index the array directly, so any other
		/// index throws IndexOutOfRangeException.
		/// </summary>
		public Texture2D[] apTextures;
		private cRenderMode renderMode;
		public Color color;									// color used in modulate blend mode

		private cShader pShader;
		public Texture2D pLightMapTexture;

		private static Texture2D pGlobalReflectionMap;

		private int order; //order in GLA

		public cMaterial ()
		{
			order = 0;
			pLightMapTexture = null;
			apTextures = new Texture2D[2] { null, null };
			color = Color.White;
			pShader = null;
			renderMode = new cRenderMode();
		}
		private cMaterial (cMaterial o)
		{
			apTextures = new Texture2D[2];
			set(o);
		}
		~cMaterial ()
		{
			for (int i = 0; i < apTextures.Count(); ++i)
			{
				apTextures[i] = null;
			}
			apTextures = null;
			renderMode = null;
			pShader = null;
			pLightMapTexture = null;
		}

		public static bool operator !=(cMaterial i, cMaterial o)
		{
			return (!(i == o));
		}

		public static bool operator ==(cMaterial i, cMaterial o)
		{
			// Render modes compare by value, the shader by reference, and both texture slots, the
			// lightmap, the color and the order must also match.
			if ((object)i == null || (object)o == null) return (object)i == (object)o;
			return (i.renderMode == o.renderMode && (object)i.pShader == (object)o.pShader && i.color == o.color && i.apTextures[0] == o.apTextures[0] && i.apTextures[1] == o.apTextures[1] && i.pLightMapTexture == o.pLightMapTexture && i.order == o.order);
		}

		/// <summary>
		/// Counts the non-null slots, so the result is 0, 1 or 2.
		/// </summary>
		private uint countTextures()
		{
			uint nCount = 0;
			for (int i = 0; i < apTextures.Length; i++)
			{
				if (apTextures[i] != null)
				{
					nCount++;
				}
			}
			return nCount;
		}
		public void setTexture(int index, Texture2D p)
		{
			apTextures[index] = p;
		}
		public Texture2D getTexture(int index)
		{
			return apTextures[index];
		}
		private Texture2D getLightmap()
		{
			return pLightMapTexture;
		}
		private void setLightmap(Texture2D p)
		{
			pLightMapTexture = p;
		}

		public cRenderMode getRenderMode()
		{
			return renderMode;
		}

		/// <summary>
		/// Keeps the caller's object itself, so a later setBlendMode or setRenderState also changes
		/// that object and every material sharing it.
		/// </summary>
		public void setRenderMode(cRenderMode bm)
		{
			renderMode = bm;
		}

		public void setBlendMode(uint b)
		{
			renderMode.blend = b;
		}

		public void setRenderState(uint b)
		{
			renderMode.state = b;
		}

		public uint getRenderState()
		{
			return renderMode.state;
		}

		public uint getBlendMode()
		{
			return renderMode.blend;
		}

		public cShader getShader()
		{
			return pShader;
		}

		public void setShader(cShader p)
		{
			pShader = p;
		}

		private void setColor(Color c)
		{
			color = c;
		}

		private Color getColor()
		{
			return color;
		}
		public bool isLines()
		{
			// For example, state 0x44 has bit 0x40 set, so the result is true.
			return ((renderMode.state & MAT_LINES) != 0x00);
		}
		private void set(cMaterial o)
		{
			apTextures[0] = o.apTextures[0];
			apTextures[1] = o.apTextures[1];
			// renderMode is a class reference, so the copy and the source share one cRenderMode
			// and blend or state changes on either show in both.
			renderMode = o.renderMode;
			color = o.color;
			pShader = o.pShader;
			pLightMapTexture = o.pLightMapTexture;
			order = o.order;
		}
	}

	// <summary>
	// GardatraImage - makes surfaces (CPU-side pixels) from images.
	// </summary>
	static class GardatraImage
	{
		public static cSurface LoadSurface(String filename, uint flags)
		{
			// Returns null when no texture comes back, which includes a counting pass, where
			// cResourceSet.LoadTexture returns null.
			Texture2D texture = cResourceSet.LoadTexture(filename, flags);
			return texture == null ? null : new cSurface(texture);
		}

		public static cSurface LoadSurface(Texture2D texture)
		{
			return new cSurface(texture);
		}
	}
}
