/*
 * Describes the vertex layout of a mesh from eMeshFlags bits. init records the vertex and index
 * counts, gives each present attribute a byte offset inside one vertex, and computes the stride.
 * It then creates empty vertex and index lists and assigns an id not held by any mesh in
 * all_meshes. The offset getters read attribOffsets by eVertexAtribute slot, and getFlags and the
 * has* tests read the same bits init used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cMesh
    {
         uint			flags;
        uint			numVerts;
        uint			vertexStride;
        byte[]			attribOffsets;
        uint			startIndex;
        List<List<VertexPositionColorTexture>> pVerts;
        List<Int16>		vIndices;
        uint			numIndices;
        int				uniqueID;

            static int lastIDUsed = -1;
        static List<cMesh> all_meshes = new List<cMesh>();
	    /// <summary>
	    /// Starts from the id after the last one issued and wraps to 0 once that passes the number
	    /// of tracked meshes. It then steps up until no mesh in all_meshes holds the id. With
	    /// lastIDUsed 4 and three meshes holding 0, 1 and 7, the search starts at 0 and settles on
	    /// 2.
	    /// </summary>
	    private void setUniqueID() 
	    { 
            int newID = lastIDUsed + 1;

            if(newID > all_meshes.Count) 
                newID = 0;

            bool bGood = false;
            while(bGood == false) 
            {
                bGood = true;

                foreach (cMesh m in all_meshes)
                {
		            if(m.uniqueID == newID) 
                    {
			            newID ++;
			            bGood = false;
			            break;
		            }
                }
	        }

	        uniqueID = newID;
            lastIDUsed = newID;
        }

	    /// <summary>
	    /// attribOffsets has one byte per eVertexAtribute slot, 14 in all.
	    /// </summary>
	    public cMesh() { attribOffsets = new byte[14]; }
	    public cMesh(uint flags, uint numVerts, uint numIndices) 
        {
            attribOffsets = new byte[14];
            init(flags, numVerts, numIndices, 0);
	    }

        public cMesh(uint flags, uint numVerts, uint numIndices, uint desiredStride)
        {
            attribOffsets = new byte[14];
            init(flags, numVerts, numIndices, desiredStride);
        }

	    ~cMesh() 
        {
            if (pVerts != null)
            {
                for (int i = 0; i < pVerts.Count(); i++)
                {
                    pVerts[i].Clear();
                    pVerts[i] = null;
                }

                pVerts.Clear();
                pVerts = null;
            }

            if (vIndices != null)
            {
                vIndices.Clear();
                vIndices = null;
            }
        }

        void init(uint cflags, uint cnumVerts, uint cnumIndices) { init(cflags, cnumVerts, cnumIndices, 0); }

	    void init(uint cflags, uint cnumVerts, uint cnumIndices, uint desiredStride) 
	    {
		    flags = cflags;
		    numVerts = cnumVerts;
		    numIndices = cnumIndices;

		    startIndex =(uint) 0;

		    // Zeroing matters because an attribute missing from the flags then reports offset 0,
		    // the same as the position.
		    for(int i = 0; i < attribOffsets.Count(); i++)
			    attribOffsets[i] = (byte)0;

		    ////////////////////////////
		    // determine stride
            byte curOffset = 0;
		    // Positions always come first, at offset 0, taking 8 bytes (two floats) for 2D meshes
		    // or 12 bytes for 3D ones.
		    if((flags & eMeshFlags.MESH_POSITIONS) != 0)
            {
                if ((flags & eMeshFlags.MESH_2D) != 0)
                    curOffset = 8;
                else
                    curOffset = 12;
            }

		    // The remaining attributes follow in a fixed order: normals 12 bytes, colour 4, each
		    // texture set 8, lightmap 8, bone ids 4, bone weights 16. For a 2D mesh with colours
		    // and texture set 0, the colour sits at 8, the texture coordinates at 12, and the
		    // stride is 20.
		    if((flags & eMeshFlags.MESH_NORMALS) != 0) 
            {
			    attribOffsets[(int)eVertexAtribute.ATRIB_NORMAL] = curOffset;
			    curOffset += 12;
		    }

		    if((flags & eMeshFlags.MESH_COLORS) != 0) 
            {
			    attribOffsets[(int)eVertexAtribute.ATRIB_COLOUR] = curOffset;
			    curOffset += 4;
		    }

            // Texture sets run from the TEXCOORDS_0 slot up to, but not including, the TEXCOORDS_4
            // slot, which holds the lightmap. hasTexCoords shifts MESH_TEXCOORDS_0 by the set
            // number, so the set flags must be consecutive bits.
            for (uint set = 0; (int)eVertexAtribute.ATRIB_TEXCOORDS_0 + (int)set < (int)eVertexAtribute.ATRIB_TEXCOORDS_4; set++)
            {
                if (hasTexCoords(set))
                {
                    attribOffsets[(int)eVertexAtribute.ATRIB_TEXCOORDS_0 + (int)set] = curOffset;
                    curOffset += 8;
                }
            }

		    if((flags & eMeshFlags.MESH_TEXCOORDS_LIGHTMAP) != 0) 
            {
			    attribOffsets[(int)eVertexAtribute.ATRIB_TEXCOORDS_4] = curOffset;
			    curOffset += 8;
		    }

		    if((flags & eMeshFlags.MESH_INDICIES) != 0) 
            {
			    attribOffsets[(int)eVertexAtribute.ATRIB_BONE_IDS] = curOffset;
			    curOffset += 4;
		    }

		    if((flags & eMeshFlags.MESH_WEIGHTS) != 0) 
            {
			    attribOffsets[(int)eVertexAtribute.ATRIB_BONE_WIEGHTS] = curOffset;
			    curOffset += 16;
		    }

		    vertexStride = curOffset;
            // A non-zero desiredStride replaces the computed stride but leaves every attribute
            // offset unchanged.
            if (desiredStride > 0)
                vertexStride = desiredStride;
            
            
		    // The capacity is reserved but the list starts empty, so getMaxIndicies returns 0
		    // until indices are added.
		    vIndices = new List<Int16>((int)numIndices);

		    // With zero vertices, getVerticesPtr returns null, and callers must check for that.
		    if(numVerts > 0) 
                pVerts = new List<List<VertexPositionColorTexture>>();
		    else 
                pVerts = null;
            

		    setUniqueID();
            
	    }

        void transform(cMatrix4f mat) { }

        void setColor(Microsoft.Xna.Framework.Color col) { }

        bool hasNormals() 
        {
            return (flags & eMeshFlags.MESH_NORMALS) != 0;
        }

        bool hasTexCoordsLightmap()
        {
            return (flags & eMeshFlags.MESH_TEXCOORDS_LIGHTMAP) != 0;
        }

        bool hasTexCoords(uint set)
        {
            return ((flags & ((uint)eMeshFlags.MESH_TEXCOORDS_0 << ((int)set))) != 0);
        }

        bool hasColors()
        {
            return (flags & eMeshFlags.MESH_COLORS) != 0;
        }

        bool is2D() { return (flags & eMeshFlags.MESH_2D) != 0; }

	    /// <summary>
	    /// Treats the attribute's enum value as a bit number in flags, so this test only matches
	    /// eMeshFlags where those numbers line up.
	    /// </summary>
	    bool hasAttribute(eVertexAtribute v) 
        {
            return (flags & ((uint)1 << ((int)v))) != 0;
	    }

        public uint getVertexStride() { return vertexStride; }
        public uint getNumIndices() { return numIndices; }
        int getMaxIndicies() { return vIndices.Count; }
        public uint getNumVerts() { return numVerts; }
        public void setNumIndices(uint i) { numIndices = i; }
        public List<List<VertexPositionColorTexture>> getVerticesPtr()
        {
            return pVerts;
        }

        uint getTexCoordsLightmapOffset() { return attribOffsets[((int)eVertexAtribute.ATRIB_TEXCOORDS_4)]; }
        public List<Int16> getIndicesPtr() { return vIndices; }
        uint getStartIndexOffset() { return startIndex; }
        uint getStartIndex() { return startIndex; }
        void setStartIndex(uint s) { startIndex = s; }
        uint getVertexOffset() { return 0; }
        uint getNormalsOffset() { return attribOffsets[((int)eVertexAtribute.ATRIB_NORMAL)]; }
        uint getTexCoordsOffset(uint set) { return attribOffsets[((int)eVertexAtribute.ATRIB_TEXCOORDS_0) + set]; }
        uint getColorsOffset() { return attribOffsets[((int)eVertexAtribute.ATRIB_COLOUR)]; }
        uint getBoneIndiciesOffset() { return attribOffsets[((int)eVertexAtribute.ATRIB_BONE_IDS)]; }
        uint getBoneWeightsOffset() { return attribOffsets[((int)eVertexAtribute.ATRIB_BONE_WIEGHTS)]; }
        public uint getAttributeOffset(eVertexAtribute atrib)
        {
            return attribOffsets[(int)atrib];
        }

        int getUniqueID() { return uniqueID; }


        void copyVertsFrom(cMesh src) { }

        void createUVs(uint set) { }

        void updateBounds() { }

        void setVerticiesPtr(byte[] p, uint num) { }

	    cMesh createOutlineMesh(float offset) 
        {return null;}


        public uint getFlags() { return flags; }

        bool traceLine(cVec3f start, cVec3f end) { return false; }

        public static void computeTangentBasis(cVec3f p1, cVec3f p2, cVec3f p3, cVec3f uv1, cVec3f uv2, cVec3f uv3, out cVec3f tangent, out cVec3f binormal) 
        {
            tangent = new cVec3f();
            binormal = tangent;
        }

    }
}
