/*
 * Holds a single object-definition name, which the finalizer releases.
 */
namespace Gardatra
{
    class cObjectDef
    {
        ~cObjectDef()
        {
            name = null;
        }
        public string name;
    }
}
