/*
 * Builds a smooth path through added 3D or 2D points and samples positions along it by a time
 * value. Callers add nodes with AddNode, then call BuildSpline, which stores each node's distance
 * to the following node, the path's total length in maxDistance and a tangent per node.
 * GetPosition2 turns a time into a distance along the path, finds the segment holding it and
 * evaluates a cubic Hermite curve between that segment's two nodes through GetPositionOnCubic.
 * Samples read the distances and tangents from the last BuildSpline call, so it must run again
 * after nodes change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class RNS
	{
		/// <summary>
		/// Sum of all segment lengths, written by BuildSpline; GetPosition multiplies the time by
		/// it, so times 0 to 1 span the whole path.
		/// </summary>
		public float maxDistance;
		/// <summary>
		/// Set by BuildSpline; selects wrap-around indexing in GetPosition and Smooth.
		/// </summary>
		private bool bLooping;

		/// <summary>
		/// Each node's distance is the length of the segment leaving it, the last wrapping to the
		/// first when looping.
		/// </summary>
		private List<NodeData> nodes = new List<NodeData>();

		//	Hermite curve matrix
		private static cMatrix4f getPosMatrix = new cMatrix4f ();
		
		/// <summary>
		/// Coefficients of the cubic Hermite basis, combined with the point and tangent rows built
		/// in GetPositionOnCubic.
		/// </summary>
		private static cMatrix4f hermite = new cMatrix4f (new cVec4f (2.0f, -2.0f, 1.0f, 1.0f), 
		                                            new cVec4f (-3.0f, 3.0f, -2.0f, -1.0f),
		                                            new cVec4f (0.0f, 0.0f, 1.0f, 0.0f),
		                                            new cVec4f (1.0f, 0.0f, 0.0f, 0.0f));
		
		
	// gets a point between two points
		private static cVec3f GetPositionOnCubic (cVec3f startPos, cVec3f startVel, cVec3f endPos, cVec3f endVel, float time)
		{
			// Fills the static scratch matrix, so every RNS instance overwrites it on each call;
			// rows are start point, end point, start tangent, end tangent.
			getPosMatrix.xa = new cVec4f (startPos.x, startPos.y, startPos.z, 1.0f);
			getPosMatrix.ya = new cVec4f (endPos.x, endPos.y, endPos.z, 1.0f);
			getPosMatrix.za = new cVec4f (startVel.x, startVel.y, startVel.z, 1.0f);
			getPosMatrix.wa = new cVec4f (endVel.x, endVel.y, endVel.z, 1.0f);
	
			getPosMatrix *= hermite;

			// Powers of time (t cubed, t squared, t, 1) so the transform yields the Hermite
			// polynomial at t, where 0 is the start node and 1 the end node.
			cVec4f posVec = new cVec4f (time * time * time, time * time, time, 1.0f);
			
			cVec4f returnPos = getPosMatrix.getTransform (posVec);

			return new cVec3f (returnPos.x, returnPos.y, returnPos.z);
		}
		
		/// <summary>
		/// Finalizer empties and drops the node list.
		/// </summary>
		~RNS ()
		{
			nodes.Clear ();
			nodes = null;
		}
		
		public void AddNode (cVec3f pos)
		{
			nodes.Add(new NodeData (pos));
		}

		/// <summary>
		/// 2D points are stored with z of 0, so GetPosition2 dropping z loses nothing.
		/// </summary>
		public void AddNode (cVec2f pos)
		{
			AddNode (new cVec3f(pos.x, pos.y, 0));
		}
		
		/// <summary>
		/// Must run after all AddNode calls and before sampling.
		/// </summary>
		public void BuildSpline (bool _bLooping)
		{
			bLooping = _bLooping;
			NodeData node;
			
			// If the path is a loop, set up the node velocities to be a smooth continuous loop
			// the distance and velocity indexing is offset by one to make the code simpler.
			// e.g velocity[0] is actually velocity[1].velocity

			if (bLooping) 
			{
				maxDistance = 0.0f;
				
				// Writes the length of each edge from node prev to node i into node prev, so with
				// 3 nodes node 2 holds the closing edge back to node 0.
				for (int i = 0; i < nodes.Count; i++) 
				{
					int prev = i - 1;
						
					if (prev < 0) 
						prev = nodes.Count - 1;
							
					// NodeData is a struct, so the copy is edited and then written back to the
					// list.
					node = nodes[prev];
					cVec3f distanceVec = (nodes[prev].position - nodes[i].position);
					node.setDistance(distanceVec.getLength()); 
					nodes[prev] = node;
					maxDistance += nodes[prev].distance;
				}	
				// Hermite cubic velocity code for interpolating positions along the curve
				for (int i = 0; i < nodes.Count; i++) 
				{
					// Tangent at node i is the unit direction to the next node plus the unit
					// direction arriving from the previous one, so it bisects the turn; neighbours
					// wrap at the ends.
					int next = i + 1;
					
					if (next >= nodes.Count) 
						next = 0;				

					int prev = i - 1;
						
					if (prev < 0) 
						prev = nodes.Count - 1;

					node = nodes[i];
					
					cVec3f distanceVec = (nodes[next].position - nodes[i].position);
					node.setVelocity(distanceVec.normalise () - (nodes[prev].position - nodes[i].position).normalise ());

					node.velocity.normalise();

					nodes[i] = node;
				}
			}
			else
			{	// else do the same as above but for a non-looping path
				maxDistance = 0.0f;
				
				// Node 0 is zeroed first; the loop below overwrites it when a second node exists.
				node = nodes[0];
				node.setDistance(0.0f);
				nodes[0] = node;
				
				// Segment length from node i-1 to node i goes into node i-1; the last node keeps
				// the 0 from its constructor.
				for (int i = 1; i < nodes.Count; i++) 
				{
					node = nodes[i - 1];
					cVec3f distanceVec = (node.position - nodes[i].position);
					node.setDistance(distanceVec.getLength ());
					maxDistance += node.distance;
					nodes[i-1] = node;
				}
				
				// Interior nodes get the same bisecting tangent; end nodes have one neighbour and
				// are set below.
				for (int i = 1; i < nodes.Count-1; i++) 
				{
					node = nodes[i];
					
						cVec3f distanceVec = (nodes[i+1].position - node.position);
					node.setVelocity(distanceVec.normalise () - (nodes[i-1].position - node.position).normalise ());

					node.velocity.normalise();

					nodes[i] = node;
				}
				
				// Initialize first and last path node velocities
			node = nodes[0];
				// GetStartVelocity reads node 1's velocity, so the interior pass must come first.
				node.setVelocity (GetStartVelocity (0));
			
				nodes[0] = node;
			
			node = nodes[nodes.Count -1];
			// Reads the second-to-last node's velocity, which is node 0's start tangent when there
			// are only two nodes.
			node.setVelocity(GetEndVelocity(nodes.Count - 1));
			
				nodes[nodes.Count -1] = node;
			}
		}

		/// <summary>
		/// Example, looping segment lengths 3, 4 and 5 (maxDistance 12) at time 0.5: timeDistance
		/// is 6, the scan passes node 0 (0+3 &lt; 6) and stops at node 1 (3+4 is not below 6), so
		/// the curve runs from node 1 to node 2 at local time (6-3)/4 = 0.75.
		/// </summary>
		private cVec3f GetPosition (float time)
		{
			// Scale the time to the total path distance
			float timeDistance = time * maxDistance;

			// Work out which nodes the time interpolates between
			float currDistance = 0.0f;
			
			int nodeIndex;
			// Adds each segment length to currDistance until the next one would reach
			// timeDistance; times past the end leave nodeIndex at nodes.Count.
			for (nodeIndex = 0; nodeIndex < nodes.Count && (currDistance + nodes [nodeIndex].distance < timeDistance); currDistance += nodes [nodeIndex].distance, nodeIndex++) {
			}
			
			int node, nextNode;
			
			if (bLooping) 
			{
				// Indices wrap so a time at or past the end maps back into range.
				node = nodeIndex;
			
				if (node >= nodes.Count)	
					node -= nodes.Count;
			
				nextNode = nodeIndex + 1;
			
				if (nextNode >= nodes.Count) 
					nextNode -= nodes.Count;
			
			} 
			else 
			{
				// Non-looping paths clamp to the last node, and returning its position directly
				// avoids dividing by its zero distance.
				if (nodeIndex >= nodes.Count)	
					node = nodes.Count - 1;
				else 
					node = nodeIndex;
				
				nextNode = node + 1;
			
				if (nextNode >= nodes.Count)	
					nextNode = nodes.Count - 1;
			
				if (node == nextNode) 
					return nodes[node].position;
			}	

			// Adjust the time to between the two nodes
			float nodeTime = timeDistance - currDistance;

			// Scale normalized time to node time
			nodeTime /= nodes[node].distance;
			
			// Hermite cubic velocity code for interpolating positions along the curve
			cVec3f t1 = nodes[node].velocity * nodes[node].distance;
			// Both unit tangents are scaled by the current segment's length so their size matches
			// the span that local time 0 to 1 covers.
			cVec3f t2 = nodes[nextNode].velocity * nodes[node].distance;

			cVec3f temp = GetPositionOnCubic (nodes[node].position, t1, nodes[nextNode].position, t2, nodeTime);
			return temp;
			
		}
		
		public cVec2f GetPosition2 (float time)
		{
			cVec3f pos = GetPosition (time);

			return new cVec2f (pos.x, pos.y);
		}

		/// <summary>
		/// Start tangent of the segment from index to the next node: three times the chord over its
		/// length, minus the next node's tangent, halved. For a chord of length 2 along x and next
		/// tangent (1,0,0), v is (3,0,0) and the result (1,0,0).
		/// </summary>
		private cVec3f GetStartVelocity (int index)
		{		
			int next = index + 1;

			if (next >= nodes.Count)
				next -= nodes.Count;
			
			cVec3f v = 3.0f * (nodes[next].position - nodes[index].position) / nodes[index].distance;
			return (v - nodes[next].velocity) * 0.5f;
		}

		/// <summary>
		/// Mirror of GetStartVelocity for the segment ending at index, using the previous node's
		/// distance and tangent; index 0 wraps to the last node.
		/// </summary>
		private cVec3f GetEndVelocity (int index)
		{
			int previous = index - 1;

			if (previous < 0)
				previous += nodes.Count;

			cVec3f v = 3.0f * (nodes[index].position - nodes[previous].position) / nodes[previous].distance;
			return (v - nodes[previous].velocity) * 0.5f;
		}		
		
		/// <summary>
		/// Replaces each tangent with a distance-weighted blend of the end and start tangents at
		/// that node, writing each result one iteration late so every average reads its neighbours'
		/// tangents before they change.
		/// </summary>
		private void Smooth ()
		{
			NodeData node;
			cVec3f average;
			
			if (bLooping) 
			{
				cVec3f start = GetStartVelocity(0);
			
				// One extra pass lets the final wrap write the last node's average over the start
				// value it took at i 0.
				for (int i = 0; i < nodes.Count + 1; i++) 
				{
					int next = i;
					
					if (next >= nodes.Count)
						next -= nodes.Count;	
					
					int previous = i - 1;
					
					if (previous < 0)
						previous += nodes.Count;
				
					// The end tangent is weighted by the outgoing segment's length, the start
					// tangent by the incoming one; their sum divides below.
					average = GetEndVelocity(next) * nodes[next].distance + GetStartVelocity(next) * nodes[previous].distance;
					average /= nodes[previous].distance + nodes[next].distance;

					node = nodes[previous];
					node.setVelocity(start);		
					nodes[previous] = node;			
					start = average;
				}			
			} 
			else 
			{
			cVec3f start = GetStartVelocity(0);
		
				for (int i = 1; i < nodes.Count - 1; i++) 
				{
					average = GetEndVelocity(i) * nodes[i].distance + GetStartVelocity(i) * nodes[i-1].distance;
					average /= nodes[i-1].distance + nodes[i].distance;
					
					node = nodes[i-1];
					node.setVelocity(start);		
					nodes[i-1] = node;	
					
					start = average;
				}

				// End node takes its end tangent, then node Count-2 takes the last stored average,
				// which the loop had not yet written.
				node = nodes[(nodes.Count-1)];
				node.setVelocity(GetEndVelocity(nodes.Count -1));
				nodes[(nodes.Count-1)] = node;

				node = nodes [(nodes.Count - 2)];
				node.setVelocity (start);
				nodes [(nodes.Count - 2)] = node;
			}
		}
		
		struct NodeData
		{
			public cVec3f position;
			public cVec3f velocity;
			public float distance;
			
			public NodeData (cVec3f pos)
			{
				position = new cVec3f (pos);
				distance = 0;
				velocity = new cVec3f ();
			}
			
			public void setDistance (float dist)
			{
				distance = dist;
			}
			
			public void  setVelocity (cVec3f vel)
			{
				velocity = vel;
			}
		};		
	}
}
