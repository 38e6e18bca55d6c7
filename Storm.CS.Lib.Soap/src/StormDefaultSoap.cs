/*
 * Splits a help-page sample request into its Content-Type, SOAPAction and XML body, all parsed
 * once in the constructor and then only read through the properties. Text before the first "<?xml"
 * is the header that the two regular expressions scan; the rest becomes the message.
 */
using System;
using System.Text.RegularExpressions;

namespace Storm.CS.Lib.Soap
{
    /// <summary>
    /// Create this class to generate a simple SOAP Message with default values
    /// </summary>
    public class StormDefaultSoap
    {
        #region Private fields

        string _soapAction;
        string _methodName;
        string _soapMsg;
        string _contentType;

        #endregion

        #region Public proeprities
        public string SoapAction
        {
            get
            {
                return this._soapAction;
            }

        }

        public string MethodName
        {
            get
            {
                return this._methodName;
            }
        }

        public string SoapMsg
        {
            get
            {
                return this._soapMsg;
            }
        }

        public string ContentType
        {
            get
            {
                return this._contentType;
            }
        }
        #endregion

        #region Constructors

        public StormDefaultSoap(string methodName, string fromDefWsdlHelper)
        {
            this._methodName = methodName;
            // A parse failure throws here, so no partly filled object is ever returned.
            this.LoadFrom(fromDefWsdlHelper);
        }
        #endregion

        private void LoadFrom(string fromDefWsdlHelp)
        {
            if (String.IsNullOrEmpty(fromDefWsdlHelp))
                throw new ArgumentNullException("fromDefWsdlHelp", "web service response was null or empty");
            // get the Content-Type, Soap-Action
            int start = fromDefWsdlHelp.IndexOf("<?xml");
            // A start of 0 is rejected too, so header lines must come before the XML.
            if (!(start > 0))
                throw new Exception(String.Format("web service response was invalid. Response is \n\n{0} ", fromDefWsdlHelp));
            string fragment = fromDefWsdlHelp.Substring(0, start);
            this.LoadContentType(fragment);
            this.LoadSoapAction(fragment);
            this.LoadSoapMsg(fromDefWsdlHelp.Replace(fragment, ""));
        }

        private void LoadSoapMsg(string fragment)
        {
            this._soapMsg = fragment;
        }

        private void LoadSoapAction(string fragment)
         {
            string soapAction = "SOAPAction:";
            fragment = fragment.Replace("\r\n", " "); 
             // Line breaks become spaces so a value at a line end still matches; for "SOAPAction:
             // "urn:x"" this yields the value with its quotes kept, and an empty string when
             // nothing matches.
             this._soapAction = Regex.Match(fragment, @"SOAPAction:\s\S+\s+").ToString().Replace(soapAction ,"").Trim();
         }
        private void LoadContentType(string fragment)
        {
            fragment = fragment.Replace("\r\n", " ");
            // Two tokens are taken, so "Content-Type: text/xml; charset=utf-8" yields "text/xml;
            // charset=utf-8".
            this._contentType =Regex.Match(fragment, @"Content-Type:\s\S+\s+\S+").ToString().Replace("Content-Type:" ,"").Trim(); 
        }

    }
}
