/*
 * Wraps a Box2D joint together with settings for how the joint is driven: a target angle and gain,
 * sine motion, a motor speed increment, turning toward the player, a ground-body flag and an
 * integer type. Both public constructors go through constructor, which clears every flag. Each
 * flag is set only by its own setter, and none of the set methods for target, sine or motor speed
 * increment clears its flag again. The getters return the stored numbers whether or not their flag
 * is set.
 */
using Box2D.XNA;

namespace Gardatra
{
	// <summary>
	// cJoint - A friendly cover for the Box2D joints, allowing things like
	// fast inverting of the joint without trying to workout which body is A and which 
	// is B, etc, and a couple of targeting functions
	// </summary>
	class cJoint
	{
		private Joint joint;
		
		private bool bTarget;
		private float targetGain;
		private float targetAngle;
		
		private bool bSine;
		private float sineSpeed;
		private float sineLength;
		
		private bool bUsesGroundBody;
		
		private bool bRotateToPlayer;
		
		private bool bMotorSpeedInc;
		private float motorSpeedInc;
		
		private int jointType;
		
		/// <summary>
		/// Public so that code outside this class can move it forward. setSine resets it to 0.
		/// </summary>
		public float progress;
		
		public cJoint( Joint j )
		{
			constructor( j, false );
		}
		
		public cJoint( Joint j, bool ground )
		{
			constructor( j, ground );
		}
		
		~cJoint()
		{
			joint = null;
		}
		
		/// <summary>
		/// Shared setup for both constructors. It clears every flag but leaves the numeric settings
		/// at their field defaults.
		/// </summary>
		private void constructor( Joint j, bool ground )
		{
			joint = j;
			bTarget = false;
			bSine = false;
			bUsesGroundBody = ground;
			bRotateToPlayer = false;
			bMotorSpeedInc = false;
			jointType=0;
		}
		
		public Joint getJoint() { return joint; }
		
		public void setType(int type) { jointType = type; }
		public int getType() { return jointType; }
		
		/// <summary>
		/// Turns targeting on for good, since nothing here sets bTarget back to false.
		/// </summary>
		public void setTarget( float tAngle, float tGain )
		{
			bTarget = true;
			targetAngle = tAngle;
			targetGain = tGain; 
		}
		public bool hasTarget() { return bTarget; }
		public float getTargetAngle() { return targetAngle; }
		public float getTargetGain() { return targetGain; }
		
		/// <summary>
		/// Turns sine motion on and starts it again from progress 0.
		/// </summary>
		public void setSine( float sSpeed, float sLength )
		{
			bSine = true;
			progress = 0;
			sineSpeed = sSpeed;
			sineLength = sLength;
		}
		public float getSineSpeed() { return sineSpeed; }
		public float getSineLength() { return sineLength; }
		public bool usesGroundBody() { return bUsesGroundBody; }
		public bool hasSine() { return bSine; }
		
		public void setRotateToPlayer(bool player) { bRotateToPlayer = player; }
		public bool getRotateToPlayer() { return bRotateToPlayer; }
		
		public void setMotorSpeedInc(float speed)
		{
			bMotorSpeedInc = true;
			motorSpeedInc = speed;
		}
		
		public bool hasMotorSpeedInc() { return bMotorSpeedInc; }
		public float getMotorSpeedInc() { return motorSpeedInc; }
	}
}
