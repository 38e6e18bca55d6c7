using System.Linq;
namespace Gardatra
{
    /*!
     * An input controller receives input from the input system and executes
     * a command based on what the input is.
     */
    class cInputController : cController
    {
        //! Default Constructor
        public cInputController()
        { }
        //! Destructor
        ~cInputController()
        { }
    }
}
