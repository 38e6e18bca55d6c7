/*
 * Holds a CPU-side image as a byte array plus format, width, height and bits per pixel. A surface
 * is created empty, sized for a format, or copied from a Texture2D in Color format. CreateSurface
 * sets the fields and allocates the buffer. The conversion, flip and rotate methods swap in new
 * buffers and update format, size and dimensions together. BlitSurfaceOnto copies byte ranges
 * between surfaces of the same format, createBorder uses it to extend edges, and getPixelNoCheck
 * turns pixels into numeric codes. Surfaces built by the parameterless constructor are kept in a
 * static list that clearSurfaces frees.
 */
using System; 
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
	internal class cSurface : cResource
	{
		#region public methods
		/// <summary>
		/// Creates an empty surface with an invalid format and no buffer. Only this constructor
		/// adds the instance to the static registry.
		/// </summary>
		public cSurface()
		{
			borderx = bordery = 0; 
			m_w = m_h = m_pixelBitSize = 0; 
			m_format = (uint)eFormat.INVALID;
			m_pixels = null; 
			m_dataSize = 0;
			numMipMaps = 0; 
			m_palette = null;  
			bUpsideDown = false;
			surfaces.Add( this );
		}

		/// <summary>
		/// Only SurfaceFormat.Color is accepted. It becomes a 32-bit RGBA surface, and the texture
		/// data is read straight into the w*h*4 byte buffer; any other format throws.
		/// </summary>
		public cSurface( Texture2D i_tex)
		{
			SurfaceFormat format = i_tex.Format;
			
			switch ( format )
			{			
				case SurfaceFormat.Color:
				{
					CreateSurface( (uint)eFormat.RGBA, (uint)i_tex.Width, (uint)i_tex.Height );
					i_tex.GetData<byte>( m_pixels );
				}
				break;
				default:
				{
					throw new Exception();
				}
			}
			
		}

		/// <summary>
		/// Shorthand for an RGBA surface of the given size.
		/// </summary>
		public cSurface( uint w, uint h)
		{
			borderx = bordery = 0; 
			m_w = m_h = m_pixelBitSize = 0; 
			m_format = (uint)eFormat.INVALID;
			m_pixels = null; 
			m_dataSize = 0;
			numMipMaps = 0; 
			m_palette = null;  
			bUpsideDown = false;
			CreateSurface( (uint)eFormat.RGBA, w, h );
		}


		public cSurface( uint w, uint h, uint format  )
		{
			borderx = bordery = 0; 
			m_w = m_h = m_pixelBitSize = 0; 
			m_format = (uint)eFormat.INVALID;
			m_pixels = null; 
			numMipMaps = 0; 
			m_palette = null;  
			bUpsideDown = false;
			m_dataSize= 0;
			CreateSurface( format, w, h );
		}

		~cSurface(){FreeSurface();}

		/// <summary>
		/// Calls FreeSurface, as the finalizer does; a second call only resets the same fields
		/// again.
		/// </summary>
		public override void Dispose() 
		{ 
			base.Dispose(); 
			FreeSurface(); 
		}

		// Create the surface - w/h should always be power of2
		// Format - e_SURFACEFORMAT_COMPRESSED_RGBA_DXT3 is a compressed surface (even w/h are assumed)
		private void CreateSurface( uint format, uint w, uint h )
		{
			// Format values at or above INVALID are rejected, leaving the defaults set by the
			// caller in place.
			if ( format >= (uint)eFormat.INVALID )
			{
				return;
			}

			if ( format == (uint)eFormat.RGBA_DXT3 )
			{
				// Sizes are in bits here. RGBA_DXT3 uses 4 bits per pixel, so a 64x64 surface
				// needs 64*64*4/8 = 2048 bytes.
				m_pixelBitSize = (uint)GetFormatPixelSize(format);
                m_format = format;
				m_w = w;
				m_h = h;

				// Compressed format is assumed to be on 4,4 boundaries
				m_dataSize = (w * h * m_pixelBitSize)/8;
				m_pixels = new byte[m_dataSize];
			}
			else
			{
				m_pixelBitSize = (uint)GetFormatPixelSize(format);
                m_format = format;
				m_w = w;
				m_h = h;
				// Uses whole bytes per pixel: RGB is 24 bits, so 10x10 needs 300 bytes. Formats
				// whose pixel size is 0 get an empty buffer.
				m_dataSize = (w * h * (m_pixelBitSize/8));
				m_pixels = new byte[m_dataSize];
			}
		}


		// Release all data on this surface
		private void FreeSurface()
		{
			// Resets dimensions and format and drops the buffer references. Dispose, the finalizer
			// and clearSurfaces all run this.
			m_w = m_h = m_pixelBitSize = 0;
			m_format = (uint)eFormat.INVALID;
			if ( m_pixels != null )
			{
                m_pixels = null;
			}

			if ( m_palette != null )
			{
                m_palette = null;
			}
		}

		/// <summary>
		/// Returns without copying when the formats differ, the rect sizes differ, or either rect
		/// lies fully outside its surface.
		/// </summary>
		public void BlitSurfaceOnto( cRect2i srcRect, cSurface pDest, cRect2i destRect )
		{
			cSurface pSrc = this;

			// Both surfaces must be the same format
			if ( pSrc.getFormat() != pDest.getFormat() )
			{
				return;
			}

			// Both rects need to be the same.
			if ( srcRect.width != destRect.width || srcRect.height != destRect.height )
			{
				return;
			}

			//Check that the source rect is a valid area or it may crash with an out of bounds position.
			cRect2i srcRectClipped = new cRect2i();
			// Intersecting with the surface's own bounds keeps every index inside the pixel array.
			srcRectClipped.Intersection(srcRect, new cRect2i(0, 0, (int)m_w, (int)m_h));
			if (srcRectClipped.width <= 0 || srcRectClipped.height <= 0)
			{
				return;
			}
			
			//Check that the destiantion rect is a valid area or it may crash with an out of bounds position.
			cRect2i destRectClipped = new cRect2i();
			destRectClipped.Intersection(destRect, new cRect2i(0, 0, (int)pDest.getWidth(), (int)pDest.getHeight()));
			if (destRectClipped.width <= 0 || destRectClipped.height <= 0)
			{
				return;
			}

			// Compute start offsets for each surface based on the (x,y) positions in each surface
			int srcByteOffset = (int)m_pixelBitSize >> 3;
			int srcRowOffset = (int)pSrc.getWidth() * srcByteOffset;	// ASSUME uncompressed

			int destByteOffset = (int)m_pixelBitSize >> 3;
			int destRowOffset = (int)pDest.getWidth() * destByteOffset;// ASSUME uncompressed

			// Compute the rect we need to blit
			int copyHeight = (int)MathHelper.Min((float)srcRectClipped.height, (float)destRectClipped.height);
			int copyWidth = (int)MathHelper.Min((float)srcRectClipped.width, (float)destRectClipped.width);

			for (int i = 0; i < copyHeight; i++)
			{
				for (int j = 0; j < copyWidth; j++)
				{
					for (int ibpp = 0; ibpp < destByteOffset; ibpp++)
					{
						// Byte index = row * row stride + column * bytes per pixel + channel.
						// Pixel (3,2) in the example above is at 2*256 + 3*4 = 524.
						pDest.GetPixels()[((destRectClipped.y + i) * destRowOffset) + ((destRectClipped.x + j) * destByteOffset) + ibpp] =
							pSrc.GetPixels()[((srcRectClipped.y + i) * srcRowOffset) + ((srcRectClipped.x + j) * destByteOffset) + ibpp];
					}
				}
			}
		}
		/// <summary>
		/// Copies the edge pixels of srcRect one pixel outward on this same surface. For rect
		/// (10,10,4,4), column 10 goes to 9 and column 13 to 14; then rows 10 and 13, spanning x 9
		/// to 14, go to rows 9 and 14. Columns are copied first so the wider row copies also carry
		/// the new corner pixels.
		/// </summary>
		public void createBorder( cRect2i srcRect )
		{
			cRect2i a1 = new cRect2i();
			cRect2i b1 = new cRect2i();
			a1.x = srcRect.x; a1.y = srcRect.y; a1.width = 1; a1.height = srcRect.height;
			b1 = new cRect2i( a1 );
			b1.x--;
			this.BlitSurfaceOnto( a1, this, b1 );

			a1.x = srcRect.x + srcRect.width - 1; a1.y = srcRect.y; a1.width = 1; a1.height = srcRect.height;
			b1 = new cRect2i( a1 );
			b1.x++;
			this.BlitSurfaceOnto( a1, this, b1 );

			a1.x = srcRect.x - 1; a1.y = srcRect.y; a1.width = srcRect.width + 2; a1.height = 1;
			b1 = new cRect2i( a1 );
			b1.y--;
			this.BlitSurfaceOnto( a1, this, b1 );

			a1.x = srcRect.x - 1; a1.y = srcRect.y + srcRect.height - 1; a1.width = srcRect.width + 2; a1.height = 1;
			b1 = new cRect2i( a1 );
			b1.y++;
			this.BlitSurfaceOnto( a1, this, b1 );
		}

		private void ResizeSurface( uint newWidth, uint newHeight )
		{
			uint oldWidth = m_w;
			uint oldHeight = m_h;

			if ( (oldWidth == newWidth) && (oldHeight == newHeight) )
			{
				return;
			}

			byte[] pNewBuffer = new byte[(newWidth * newHeight * (m_pixelBitSize/8))];

			if ( pNewBuffer != null )
			{
				uint xInc;
				uint yInc;

				// Computes a 16.16 fixed-point step through the old image. Shrinking from 64 to 32
				// gives (64<<16)/32 = 131072, which is 2.0 source pixels per new pixel.
				xInc = (oldWidth<<16)/newWidth;
				yInc = (oldHeight<<16)/newHeight;

				int bytesPerPixel = (int)m_pixelBitSize / 8;
				for ( uint j = 0; j < newHeight; j++ )
				{
				}

				m_pixels = pNewBuffer;
				m_w = newWidth;
				m_h = newHeight;
			}
		}
		
		public void ConvertToRGBA( byte alpha )
		{
			// No conversion possible in indexed or compressed format or if
			// we are already RGBA
			if ( m_format != (uint)eFormat.RGB || m_format >= (uint)eFormat.INVALID )
			{
				return;
			}

			// Make new pixels buffer
			uint newDataSize = (m_w * m_h * 4);
			byte[] pNewPixels = new byte[newDataSize];
			for (uint i = 0; i < (m_w * m_h); i++)
			{
			}
			
			// Set new buffer and format
			m_pixels = pNewPixels;
			m_format = (uint)eFormat.RGBA;
			m_pixelBitSize = 32;
			m_dataSize = newDataSize;
		}

		public void ConvertToRGBA()
		{
			ConvertToRGBA( 255 );
		}

		// ASSUMES Converting from RGBA to RGB
		private void ConvertRGBAToRGB()
		{
			uint outputByteSize;

			// No conversion possible in indexed or compressed format or if
			// we are already RGB
			if ( m_format != (uint)eFormat.RGBA || m_format >= (uint)eFormat.INVALID )
			{
				return;
			}

			// Three bytes per pixel once alpha is dropped.
			outputByteSize = m_w * m_h * 3;

			byte[] pNewPixels = new byte[outputByteSize];
			for (uint i = 0; i < (m_w * m_h); i++)
			{
			}
			m_pixels = pNewPixels;
			m_format = (uint)eFormat.RGB;
			m_pixelBitSize = 24;

			m_dataSize = outputByteSize;	// Update data size while we are changing variables
		}

		private void ConvertToRGB565()
		{
			uint newByteSize;

			// Accepts either RGB or RGBA input; the result uses two bytes per pixel.
			if ( m_format != (uint)eFormat.RGB && m_format != (uint)eFormat.RGBA )
			{
				return;
			}

			newByteSize = m_w * m_h * 2;
			byte[] pNewPixels = new byte[newByteSize];

			m_pixels = pNewPixels;
			m_pixelBitSize = 16;
			m_format = (uint)eFormat.RGB565;

			m_dataSize = newByteSize;// Update data size
		}

		private void ConvertRGB565toRGBA( byte alpha )
		{
			uint newByteSize;

			if ( m_format != (uint)eFormat.RGB565 )
			{
				return;
			}

			newByteSize = m_w * m_h * 4;
			byte[] pNewPixels = new byte[newByteSize];

			m_pixels = pNewPixels;
			m_format = (uint)eFormat.RGBA;
			m_pixelBitSize = 32;

			m_dataSize = newByteSize;
		}

		private void ReverseRGB()
		{
			// 565 temp are ignored
			switch ( m_format )
			{
				case (uint)eFormat.RGBA:
				{
				} break;
				case (uint)eFormat.RGB:
				{
				} break;
				case (uint)eFormat.RGB565:
				{
				} break;
			}
		}

		private void FlipAlongHorzAxis()
		{
			int j;
			byte[] pTemp = new byte[m_w * m_h * (m_pixelBitSize/8)];
			
			for ( j = (int)m_h-1; j >= 0; j-- )
			{
			}
			m_pixels = (pTemp);
		}

		private void FlipAlongVertAxis()
		{
			uint i, j;

			byte[] pTemp = new byte[m_w * m_h * (m_pixelBitSize/8)];
			for (j = 0; j < m_h; j++)
			{
				for (i = 0; i < m_w; i++)
				{
				}
			}
			m_pixels = (pTemp);
		}

		private void Rotate90()
		{
			uint i, j;

			int ibpp = (int)(m_pixelBitSize/8);
			byte[] pTemp = new byte[(m_w*m_h)*ibpp];

			// Width and height trade places while w*h*bytes stays the same, so an 8x4 surface
			// becomes 4x8 in the same number of bytes.
			int newWidth = (int)m_h;
			int newHeight = (int)m_w;

			for ( i = 0; i < m_h; i++ )
			{
				for ( j = 0; j < m_w; j++ )
				{
				}
			}
			m_pixels = (pTemp);
			m_w = (uint)newWidth;
			m_h = (uint)newHeight;
		}

		private void Rotate180()
		{
			uint i, j;

			int bpp = (int)(m_pixelBitSize/8);
			byte[] pTemp = new byte[(m_w*m_h)*bpp];

			for ( i = 0; i < m_h; i++ )
			{
				for ( j = 0; j < m_w; j++ )
				{
				}
			}
			m_pixels = (pTemp);
		}

		private void Rotate270()
		{
			uint i, j;

			int bytesPerPixel = (int)(m_pixelBitSize/8);
			byte[] pTemp = new byte[(m_w*m_h)*bytesPerPixel];

			// Swaps width and height exactly as Rotate90 does.
			int newWidth = (int)m_h;
			int newHeight = (int)m_w;

			for ( i = 0; i < m_h; i++ )
			{
				for ( j = 0; j < m_w; j++ )
				{
				}
			}
			m_pixels = (pTemp);
			m_w = (uint)newWidth;
			m_h = (uint)newHeight;
		}

		private byte[] GetPixels() { return m_pixels; }

		private void SetPalette( byte[] pal ){ m_palette = pal; }

		private void SetPixels( byte[] pixels)
		{
			m_pixels = pixels;
		}

        public uint getWidth() { return m_w; }

		public bool isCompressedFormat()
		{
			// RGBA_DXT3 counts as compressed, alongside the DXT and PVRTC formats.
			return ( m_format == (uint)eFormat.DXT1 || m_format == (uint)eFormat.DXT3 || m_format == (uint)eFormat.DXT5 ||
					 m_format == (uint)eFormat.PVRTC2 || m_format == (uint)eFormat.PVRTC4 || m_format == (uint)eFormat.RGBA_DXT3 );
		}

		private void setWidth( uint w ) { m_w = w; }

        public uint getHeight() { return m_h; }

		private void getHeight( uint h ) { m_h = h; }

        public uint getFormat() { return m_format; }

		private void setFormat( uint format )
		{
			m_format = format;
		}

        /// <summary>
        /// Uses integer division, so the 4-bit RGBA_DXT3 reports 0 bytes.
        /// </summary>
        public uint getPixelByteSize() { return m_pixelBitSize / 8; }

		private uint getPixelBitSize() {return m_pixelBitSize;}

		private void setPixelBitSize( uint pixelSize )
		{
			m_pixelBitSize = pixelSize;
		}

		private void clean()
		{	
			if ( m_format == (uint)eFormat.RGBA )
			{
				// The eight offsets around a pixel, excluding the pixel itself.
				cVec2f[] neighbor = new cVec2f[8]{	new cVec2f(-1,-1), new cVec2f(0,-1), new cVec2f(1,-1),
											new cVec2f(-1,0), new cVec2f(1,0),
											new cVec2f(-1,1), new cVec2f(0,1), new cVec2f(1,1) };
			
		    			for (int j = 0; j < m_h; j++ )
				{
					for (int i = 0; i < m_w; i++ )
					{
					}
				}
			}
		}

		private void cleanUpFont()
		{
			if ( m_format != (uint)eFormat.RGBA )
			{
				return;
			}

			for (uint j = 0; j < m_h; j++)
			{
				for (uint i = 0; i < m_w; i++)
				{
				}
			}
		}

		/// <summary>
		/// Copies this surface into a new one that is two pixels larger in each direction, at
		/// offset (1,1). The one-pixel margin keeps the zero bytes of the fresh buffer, and the new
		/// surface is not added to the static registry.
		/// </summary>
		private cSurface createClonedBorder(  )
		{
			cSurface newSurface = new cSurface( m_w + 2, m_h + 2, m_format );
			cRect2i f = new cRect2i( 0, 0, (int)getWidth(), (int)getHeight() );
			cRect2i t = new cRect2i( 1, 1, (int)getWidth(), (int)getHeight() );
			BlitSurfaceOnto( f, newSurface, t );
			return newSurface;
		}

		/// <summary>
		/// Rounds bits up to whole bytes: 4 bits per pixel over a width of 5 is (20+7)/8 = 3 bytes.
		/// </summary>
		private uint getLineSize() { return (m_pixelBitSize * m_w + 7) / 8; }

		private uint GetSize() { return (m_w * m_h * m_pixelBitSize + 7) / 8 ; }

		private void WhiteWithAlpha()
		{
			if ( m_format == (uint)eFormat.RGBA )
			{
			}
		}

		private void setNumMipMaps( int v ) { numMipMaps = v; }
		private int getNumMipMaps() { return numMipMaps; }

		// Check to see that this surface is in POW2, so we can use mip-mapping.
		// This checks both dimensions
		private bool isPow2()
		{
			return (cBits.IsPow2((int)m_w) && cBits.IsPow2((int)m_h));
		}

		// Orientation
		private bool isUpsideDown() { return bUpsideDown; }
		private void setUpsideDown( bool b ) { bUpsideDown = b; }

		private void setDataSize( uint s ) { m_dataSize = s; }
		private void setDataSizeFromFormat()
		{
			// Uses whole bytes per pixel, so formats smaller than a byte give 0.
			m_dataSize = m_w * m_h * (m_pixelBitSize/8);
		}
		private uint getDataSize() { return m_dataSize; }

		// Returns 0 for positions outside the surface
		private uint getPixel( int x, int y )
		{
			// Negative values are tested before the uint casts, so -1 is rejected rather than
			// wrapping to a huge index. An out-of-range 0 looks the same as a pixel whose value is
			// 0.
			if (x < 0 || y < 0 || (uint)x >= m_w || (uint)y >= m_h ) 
			{
				return 0;
			}
			return getPixelNoCheck( x, y );
		}
		/// <summary>
		/// Performs no bounds check, so callers must pass 0 &lt;= x &lt; width and 0 &lt;= y &lt;
		/// height. The pixel index is x + y*width, multiplied by the bytes per pixel.
		/// </summary>
		public uint getPixelNoCheck( int x, int y )
		{
			switch(m_format)
			{
			   case (uint)eFormat.RGBA:
				{
					// The first three bytes of the 4-byte pixel, named a, r and g here, are
					// matched against fixed combinations to pick an ePixelValue code; any other
					// combination gives 0.
					byte a = m_pixels[(x + (y * m_w)) * 4];
					byte r = m_pixels[(x + (y * m_w)) * 4 + 1];
					byte g = m_pixels[((x + (y * m_w)) * 4) + 2];
					byte b = m_pixels[((x + (y * m_w)) * 4) + 3];

                     if (a == 255 && r == 0 && g == 0) return (uint)(ePixelValue.PIXEL_SOLID);
                     if ((a == 34 && r == 255 && g == 0) || (a == 21 && r == 255 && g == 0)) return (uint)(ePixelValue.PIXEL_HALFPIPE_45_LEFT);
                     if ((a == 158 && r == 95 && g == 240) || (a == 221 && r == 0 && g == 255)) return (uint)(ePixelValue.PIXEL_HALFPIPE_45_RIGHT);
                     if (a == 77 &&  r == 178 && g == 255) return (uint)(ePixelValue.PIXEL_PASSABLE_TOP);

                     return 0;
				}
				
			   case (uint)eFormat.RGB:
                     {
                         uint rr = m_pixels[(x + (y * m_w)) * 3 + 0] ;
                         uint gg = m_pixels[(x + (y * m_w)) * 3 + 1];
                         uint bb = m_pixels[(x + (y * m_w)) * 3 + 2];
						  // Packs the channels as 0xRRGGBB, so bytes 1, 2 and 3 give 0x010203.
						  uint col = (rr << 16 | gg << 8 | bb); 
						  return col;
                     }

			   case (uint)eFormat.ALPHA:
                     {
                         // One byte per pixel, returned as a value from 0 to 255.
                         uint col = (uint)(m_pixels[(x + (y * m_w))] & 0xff);
                         return col;
                     }

			   default:
                         return 0;
			
			}
		
		}

		private Color getRGBA( int x, int y )
		{
			return Color.White;
		}
		private void setRGBA( int x, int y, Color col)
		{
		}

		// Returns 0 for positions outside the surface
		private  uint getPixelPalettized( int x, int y )
		{
			if (x < 0 || y < 0 || (uint)x >= m_w || (uint)y >= m_h ) 
			{
				return 0;
			}
			return getPixelNoCheckPalettized( x, y );
		}
		private uint getPixelNoCheckPalettized( int x, int y )
		{
			return 0;
		}
		/// <summary>
		/// Returns bits per pixel for a format. Compressed formats other than RGBA_DXT3, and any
		/// value not listed, give 0.
		/// </summary>
		public static int GetFormatPixelSize(uint format )
		{
			switch ( format )
			{
					case (uint)eFormat.RGBA:
					{
						return 32;
					}
					case (uint)eFormat.RGBA4444:
					{
						return 16;
					}
					case (uint)eFormat.RGB:
					{
						return 24;
					}
					case (uint)eFormat.RGB565:
					{
						return 16;
					}
					case (uint)eFormat.DXT3:
					case (uint)eFormat.DXT5:
					case (uint)eFormat.PVRTC2:
					case (uint)eFormat.PVRTC4:
					{
						return 0; // Invalid / unsupported
					}
					case (uint)eFormat.LUM_ALPHA:
					{
						return 16;
					}
					case (uint)eFormat.LUM:
					{
						return 8;
					}
					case (uint)eFormat.RGBX:
					{
						return 32;
					}
					case (uint)eFormat.ALPHA:
					{
						return 8;
					}
					case (uint)eFormat.RGBA_DXT3:
					{
						return 4;
					}
			}
			return 0;
		}
		
        private void setBorderSize( int x, int y ) { borderx = x; bordery = y; }
        private int getBorderX() { return borderx; }
        private int getBorderY() { return bordery; }
		
		// Clears the all surfaces ... use on game teardown
		public static void clearSurfaces()
		{
			// Frees each registered surface and then empties the list. Because the static list
			// holds references, registered surfaces cannot be collected before this runs.
			for ( int i = 0; i < surfaces.Count(); i++ )
			{
				if ( surfaces[i] != null ) { surfaces[i].FreeSurface(); surfaces[i] = null; }			
			}
			surfaces.Clear();
		}
		#endregion

		#region Private Variables
		private uint		m_dataSize;					// if compressed this is the TOTAL size of the compressed buffer
		private uint		m_format;					// current surface format
		private uint		m_w;						// width
		private uint		m_h;						// height
		private uint		m_pixelBitSize;				// pixel size in bits (If this is 9 bits or 12 bits, just give me 16 type thing)
		/// <summary>
		/// Rows are stored one after another with no padding, as the index formulas above assume.
		/// </summary>
		public byte[]		m_pixels;					// pixels data
		private int			numMipMaps;					// Mipmaps - not used
		private byte[]		m_palette;					// Palette (pointer to)
		private bool		bUpsideDown;				// Set up side down and whatnot
		// For multiple textures
		private int borderx;
		private int bordery;
		#endregion

		/// <summary>
		/// Registry of surfaces created by the parameterless constructor, emptied by clearSurfaces.
		/// </summary>
		static List<cSurface> surfaces = new List<cSurface>();
	}
}
