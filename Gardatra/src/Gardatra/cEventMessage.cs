using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input.Touch;

namespace Gardatra
{
	// <summary>
	// EventMessages for the Controllers.
	// Controllers can receive messages from other Controllers and Objects that they are attached to.
	// Eg, if an EnemyController gets a message that it's object has been destroyed!
	// </summary>
	class cEventMessage
	{
		public enum eEventMessage
		{
			MESSAGE_NONE = 0,
			MESSAGE_DESTROYED,
			MESSAGE_REACHED_DESTINATION,
			MESSAGE_OBJECTIVE_COMPLETE,
			MESSAGE_OBJECTIVE_FAILED,
			MESSAGE_TRUE,
			MESSAGE_FALSE,
			MESSAGE_START,
			MESSAGE_START_MOVING,
			MESSAGE_ANIMATE,
			MESSAGE_GOODIE,
			MESSAGE_NEUTRAL,
			MESSAGE_BADDIE,
			MESSAGE_DESTROY_OBJECTS,
			MESSAGE_ANIMATE_PAUSE
		}

		private eEventMessage message;
		private cGameObj pObject;

		//for just a simple message		
		public cEventMessage( eEventMessage m )
		{
			message = m;
		}
		//For messages with gameobject as the extra parameter
		public cEventMessage( eEventMessage m, cGameObj po )
		{
			message = m;
			pObject = po;
		}
		~cEventMessage()
		{
			pObject = null;
		}
		
		public eEventMessage getMessage() { return message; }
		public cGameObj getObject() { return pObject; }
	};
}
