/*
 * Describes a mesh built from a cMesh: the constructor copies the source mesh's index count,
 * vertex count, stride and flag bitmask, then passes its vertex and index lists with their byte
 * sizes to init. The private getters answer later queries from those stored fields, and the
 * attribute checks test single bits of the copied flags.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Gardatra
{
    class cHardwareMesh : cGardatraObj
    {
        private uint vertexVbo;
        private uint indexVbo;
        private uint flags;
        private uint stride;
        private uint numIndicies;
        private uint numVerts;
        private uint indiciesPerVertex;
        private uint weightsPerVertex;
        
        private void init(List<List<VertexPositionColorTexture>> pVertexData, uint vertexStride, List<Int16> pIndexData, uint numIndicies)
        {
        }

        /// <summary>
        /// One byte per vertex attribute, indexed by the attribute's numeric value, so
        /// getAttributeOffset throws IndexOutOfRangeException for any value of 14 or more.
        /// </summary>
        byte[] attribOffsets = new byte[14];

        public cHardwareMesh(cMesh mesh)
        {
            numIndicies = mesh.getNumIndices();
            stride = mesh.getVertexStride();
            // Weight and index counts per vertex start at zero, and the constructor leaves them
            // there.
            weightsPerVertex = 0;
            indiciesPerVertex = 0;
            numVerts = mesh.getNumVerts();
            // Both size arguments are in bytes: vertices take stride times count (stride 24 with
            // 100 vertices gives 2400), and indices take two bytes each via sizeof(UInt16) (36
            // indices give 72).
            init(mesh.getVerticesPtr(), mesh.getVertexStride() * mesh.getNumVerts(), mesh.getIndicesPtr(), mesh.getNumIndices() * sizeof(UInt16));
            flags = mesh.getFlags();
            for (uint i = 0; i < 14u; i++)
            {
            }
        }
        ~cHardwareMesh()
        {
            attribOffsets = null;
        }
        private uint getVBO()
        {
            return vertexVbo;
        }
        private uint getIBO()
        {
            return indexVbo;
        }
        private uint getNumIndices()
        {
            return numIndicies;
        }
        private uint getNumVerts()
        {
            return numVerts;
        }
        private bool is2D()
        {
            // 16384 is 1 << 14, so bit 14 of the flags marks the mesh as 2D.
            return ((flags & 16384u) != 0);
        }
        private bool hasAttribute(eVertexAtribute v)
        {
            // The attribute's enum value picks the bit to test; a value of 3 checks the mask 8.
            return ((flags & ((uint)1 << (int)v)) != 0);
        }
        private uint getAttributeOffset(eVertexAtribute atrib)
        {
            return attribOffsets[(uint)atrib];
        }
        private uint getStride()
        {
            return stride;
        }
        private uint getIndiciesPerVertex()
        {
            return indiciesPerVertex;
        }
        private uint getWeightsPerVertex()
        {
            return weightsPerVertex;
        }
    }
}
