/*
 * Holds one formatted line's text together with its offset inside the text block; set copies both
 * the text and the offset from another line.
 */
using System;

namespace Gardatra
{
    class cFormattedLine
    {
	    private string m_string;
        private cVec2f position;
	    private uint    width;

	    public cFormattedLine(string line, cVec2f pos) 
        { 
            m_string = line;
            position = pos;
        }

	    ~cFormattedLine() { m_string = null; }

	   	public void set(cFormattedLine o)
	   	{
			m_string = o.m_string; 
			position = o.position; 
	   	}

	    public String str() { return m_string; }

	    public cVec2f getPosition() { return position; }
    }
}
