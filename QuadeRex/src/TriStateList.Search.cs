namespace QuadeRex
{
    public partial class TriStateList
    {
        public int IndexOf( bool? item )
        {
            for ( int i = 0; i < Count; i++ )
            {
                if ( this[i] == item )
                    return i;
            }

            return -1;
        }

        public bool Contains( bool? item ) => IndexOf( item ) >= 0;

        readonly partial struct Index
        {
            public bool Equals( Index other ) => this == other;
        }
    }
}
