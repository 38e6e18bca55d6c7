/*
 * Holds one class reference for getPtr; delete only drops it, while deletePointer first calls
 * deleteThis when the target is a cGameObj, then drops it.
 */
namespace Gardatra
{
    class cSafePointer<T> where T : class
    {
        private T m_ptr;

        public cSafePointer(T m_v)
        {
            m_ptr = m_v;
        }


        public void delete()
        {
            m_ptr = default(T);
        }

        public T getPtr()
        {
            return m_ptr;
        }

        private void deletePointer()
        {
            if (m_ptr is cGameObj)
                (m_ptr as cGameObj).deleteThis();

            m_ptr = default(T);
        }

        public static void validateEmpty()
        {
        }
    }
}
