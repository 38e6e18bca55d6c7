/*
 * Holds one sprite's texture, sort depth, index and four-vertex quad. TransformVerts moves the
 * quad in place, and CompareTo orders proxies by depth, then by texture hash code, then by index,
 * so sprites sharing a texture end up next to each other.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
internal class cSpriteProxy : IComparable<cSpriteProxy>
{
    // Constructor
    
    public cSpriteProxy() { }

    ~cSpriteProxy()
    {

        image=null;
        pVerts=null;
    }
    
    public bool bActive = false; 
    public Texture2D image;
    public ulong depth 	= 	0;
	public short index;

    public VertexPositionColorTexture[] pVerts = new VertexPositionColorTexture[4];
    /// <summary>
    /// Applies only the 2D rotation/scale terms and the M41/M42 translation, ignoring Z. For
    /// example, identity plus M41=5 maps (1,2) to (6,2).
    /// </summary>
    public void TransformVerts(Matrix transform)
    {
        float M11 = transform.M11;
        float M12 = transform.M12;
        float M21 = transform.M21;
        float M22 = transform.M22;
        for (int i = 0; i < 4; i++)
        {
            // The old X is needed again for Y, so both results are computed before either is
            // written.
            float X = pVerts[i].Position.X * M11 + pVerts[i].Position.Y * M21 + transform.M41;
            float Y = pVerts[i].Position.X * M12 + pVerts[i].Position.Y * M22 + transform.M42;
            pVerts[i].Position.X = X;
            pVerts[i].Position.Y = Y;
        }
        
    }
    public int CompareTo(cSpriteProxy obj)
        {
        	if(obj.depth == this.depth)
            {
            	// If either texture is null, only the index breaks the tie.
            	if((object)obj.image!= null && (object)this.image != null){
                if(((object)obj.image).GetHashCode() < ((object)this.image).GetHashCode())  return -256;
                else if(((object)obj.image).GetHashCode() > ((object)this.image).GetHashCode())  return 256;
                else           	return this.index - obj.index;
            	}
            	else return this.index - obj.index;
            }
            else
                return (int)(obj.depth - this.depth);
        }

}
}
