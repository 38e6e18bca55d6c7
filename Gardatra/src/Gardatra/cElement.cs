namespace Gardatra
{
    /*! \brief Base Class for elements in the game
     */
    abstract class cElement
    {
        protected cElement()
        { }
        //! Initialise the underlying controllers.
        public abstract void initialise();
        //! Deinitialise the underlying controllers.
        public abstract void uninitialise();
        //! Load resources
        public abstract void loadResources();
        //! Unload resources
        public abstract void unloadResources();
        //! Tell the underlying controllers to update themselves.
        public abstract void update();
        //! Tell the underlying controllers to draw themselves.
        public abstract void draw(cGfx2D gfx);
        //! Tell the underlying controllers to suspend themselves.
        public abstract void suspend();
        //! Tell the underlying controllers to resume operations.
        public abstract void resume();
    }
}
