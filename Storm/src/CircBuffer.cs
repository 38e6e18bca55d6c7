/*
 * Keeps the last Capacity lines in a fixed ring, each stamped with local time, and reads them back
 * newest first.
 */
namespace Storm
{
    public class CircBuffer
    {
        private readonly string[] _lines;
        private int _index;
        private int _capacity;

        public int Capacity
        {
            get { return _capacity; } 
        }

        public CircBuffer(int capacity)
        {
            _lines = new string[capacity];
            _capacity = capacity;
        }

        public string this[int index]
        {
            get
            {
                if (index >= _lines.Length)
                    return "...";

                // Index 0 is the newest line: with capacity 3 after three adds (slots 1, 2, 0, so
                // _index is 0), index 1 gives -1, which wraps to slot 2.
                int i = _index - index;
                if (i < 0)
                    i = _lines.Length + i;
                if (_lines[i] != null)
                    return _lines[i];

                return "-";
            }
        }

        public void Add(string line)
        {
            // Advancing before writing puts the first line in slot 1.
            ++_index;
            if (_index >= _lines.Length)
                _index = 0;
            _lines[_index] = string.Format("[{0}] {1}", System.DateTime.Now.ToString("HH:mm:ss"), line);
        }
    }
}
