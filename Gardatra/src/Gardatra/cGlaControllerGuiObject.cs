using Microsoft.Xna.Framework;
namespace Gardatra
{
	/// <summary>
	/// Base class for gui objects
	/// a static pointer to the active gui object is maintained
	/// </summary>
	internal class cGlaControllerGuiObject : cGlaControllerElement
	{
		public cAABox2f box = new cAABox2f(); // the bounding box
		public cAABox2f hitBox = new cAABox2f(); // the hit box for mouse interaction
		public bool bVisible;
		public static cGlaControllerGuiObject activeGuiObject;
		public cGlaControllerGuiObject(cGlaController pParent, cGlaElementGameObj p)
			: base(pParent, p)
		{
			box.invalidate();
			hitBox.invalidate();
			rotation = 0;
			position = new cVec2f(0, 0);
			bActive = true;
			bVisible = true;
			setFrame(0);
		}
		~cGlaControllerGuiObject()
		{
		}
		public override void setFrame(int frame)
		{
			position = getSrcGameObj().trkPosition.getValue(frame);
			rotation = -MathHelper.ToRadians(getSrcGameObj().trkRotation.getValue(frame));
			scale = getSrcGameObj().trkScale.getValue(frame);
		}
		public bool isPointOver(cVec2f point)
		{
			return hitBox.isPointIn(point);
		}
		// make a copy of the bounding box grow it and check the mouse
		public bool isPointOverEx(cVec2f point)
		{
			cAABox2f copy = new cAABox2f(hitBox);
			copy.inflate(16);
			return copy.isPointIn(point);
		}

		public override void setActive(bool b)
		{
			if (bActive != b)
			{
				bActive = b;
				if (!bActive)
				{
					if (activeGuiObject == this)
					{
						activeGuiObject = null;
					}
				}
			}
		}
		public void setVisible(bool b)
		{
			if (bVisible != b)
			{
				bVisible = b;
				if (!bVisible)
				{
					if (activeGuiObject == this)
					{
						activeGuiObject = null;
					}
				}
			}
		}
		public static void clearGui()
		{
			activeGuiObject = null;
		}
		public cGlaElementGameObj getSrcGameObj()
		{
			return (cGlaElementGameObj)pSrcElement;
		}
	}
}
