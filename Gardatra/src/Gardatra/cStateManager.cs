/*
 * Runs a state machine in which each state is a StateFunc delegate, called with an eStateAction
 * and an int param. gotoState only records a pending state. At the start of the next update, the
 * current state receives ACTION_END; if it returns OK, the pending state becomes current and
 * receives ACTION_START, and then ACTION_UPDATE is sent to it. suspend, resume and draw forward
 * their action to the current state, if there is one. pushState and popState keep earlier states
 * on a stack in pushedStates.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Media;
using IO = System.IO;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;

namespace Gardatra
{
    public class cStateManager<T>
    {
        struct StateInfo
        {
            public StateFunc pFunc;
            public int param;
        }

	    T m_owner;

        StateInfo curState;
        StateInfo nextState;

        List<StateInfo> pushedStates = new List<StateInfo>(); 

        public delegate int StateFunc(eStateAction state, int param);

        public cStateManager(T i_owner) {m_owner = i_owner;}
        ~cStateManager() 
        { 
           m_owner = default(T);
            if (pushedStates != null)
            {
                pushedStates.Clear();
                pushedStates = null;
            }
        }

        bool hasStatePending() { return nextState.pFunc != null; }

	    public void suspend() 
	    {
		    if(curState.pFunc != null)
			    curState.pFunc(eStateAction.ACTION_SUSPEND, curState.param);
	    }
	    public void resume() 
	    {
		    if(curState.pFunc != null)
			    curState.pFunc(eStateAction.ACTION_RESUME, curState.param);
	    }

	    public void draw() 
	    {
		    if(curState.pFunc != null)
			    curState.pFunc(eStateAction.ACTION_DRAW, curState.param);
	    }
	    public void update() 
	    {
		    update_state_system();

		    if(curState.pFunc != null)
			    curState.pFunc(eStateAction.ACTION_UPDATE, curState.param);
	    }

	    void update_state_system() 
	    {
		    if(nextState.pFunc != null) 
            {
			    // Any return other than OK leaves the change pending, so END is sent again on each
			    // update until the state accepts it. END always receives param 0, not the state's
			    // own param.
			    if(curState.pFunc == null || curState.pFunc(eStateAction.ACTION_END, 0) == (byte)eStateReturns.OK) 
                {
				    curState.pFunc = nextState.pFunc;
				    curState.param = nextState.param;
					
				    nextState.pFunc = null;

				    if(curState.pFunc != null)
					    curState.pFunc(eStateAction.ACTION_START, curState.param);
			    }
		    }
	    }

	    public void gotoState(StateFunc pFunc) { gotoState(pFunc, 0); }
	    /// <summary>
	    /// Calling this again before the next update replaces the pending state.
	    /// </summary>
	    public void gotoState(StateFunc pFunc, int param) 
	    {
		    nextState.pFunc = pFunc;
		    nextState.param = param;
	    }

        /// <summary>
        /// This private overload saves the current state. The public overloads below push the given
        /// state without changing the current one.
        /// </summary>
        void pushState() { pushedStates.Add(curState); }

	    public void pushState(StateFunc pFunc) { pushState(pFunc, 0); }
	    public void pushState(StateFunc pFunc, int param) 
	    {
            StateInfo temp;
            temp.pFunc = pFunc;
            temp.param = param;
            pushedStates.Add(temp);
	    }

	    public void popState()
	    {
		    // If the current state accepts END, the top of the stack becomes current and receives
		    // START. An empty stack makes Last() throw InvalidOperationException.
		    if(curState.pFunc == null || curState.pFunc(eStateAction.ACTION_END, 0) == (byte)eStateReturns.OK) 
            {
			    curState = pushedStates.Last();
                pushedStates.Remove(pushedStates.Last());
			    
                curState.pFunc(eStateAction.ACTION_START, curState.param);
		    }
	    }

        public StateFunc getCurState() { return curState.pFunc; }
        public StateFunc getNextState() { return nextState.pFunc; }
    }
}
