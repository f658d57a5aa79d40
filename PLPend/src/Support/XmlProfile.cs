using System;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Xml;
using System.Text;

namespace PLPend.Support
{
    /// <summary>
    /// XmlProfile encapsulates an xml file that holds settings below a named section element.
    /// </summary>
    public class XmlProfile
    {
        /// <summary>
        /// Public so callers can read or replace the document, path or section name directly. Save
        /// writes to whatever filePath holds at that moment.
        /// </summary>
        public XmlDocument   document;      // encapsulated Xml document 
        public string        filePath;      // path of file that is read or written
        public string        rootElement;   // name of the section element below the document element
        /// <summary>
        /// When false, the whole pNames string is matched as one element name directly below the
        /// section element.
        /// </summary>
        public bool          splitPaths;    // true if '/'-separated strings are to read from 
                                            // document as subsections

        public XmlProfile( string pPath, string pRootName, bool pSubs )
        {
            filePath = pPath;
            rootElement = pRootName;
            splitPaths = pSubs;
            document = new XmlDocument();
        }

        /// <summary>
        /// Load the XML profile
        /// </summary>
        public bool Load()
        {
            // Only XmlException is caught. Other exceptions, such as a missing file, propagate to
            // the caller.
            bool _ok = true;

            try
            {
                document.Load(filePath);
            }
            catch( XmlException x )
            {
                MessageBox.Show("Warning - " + x.Message, "XMLNetProfile");
                _ok = false;
            }
            
            return _ok;
        }

        /// <summary>
        /// Save the XML profile at the same location as it was loaded from 
        /// (The file name may have been modified programmatically)
        /// </summary>
        public bool Save()
        {
            XmlTextWriter _wrt = null;
            bool _ok = true;

            try
            {
                // Creates or overwrites the file at filePath. As in Load, only XmlException is
                // caught; the file is closed whatever is thrown.
                _wrt = new XmlTextWriter(filePath, Encoding.UTF8);
                _wrt.Formatting = Formatting.Indented;
                document.WriteContentTo(_wrt);
            }
            catch( XmlException x )
            {
                MessageBox.Show("Warning - " + x.Message, "XMLNetProfile");
                _ok = false;
            }
            finally
            {
                if( _wrt != null )
                    _wrt.Close();
            }

            return _ok;
        }
 
        /// <summary>
        /// Get a boolean value from the profile, but if no element can be found 
        /// return the given default
        /// </summary>
        /// <param name="pNames">the Xpath to be searched for, separated by '/', if necessary</param>
        /// <param name="pDefault">return value if the Xpath cannot be found</param>
        public bool GetBool( string pNames, bool pDefault )
        {
            XmlNode _node = FindNode( pNames );

            // The comparison is exact and case-sensitive against "True". Text such as "true" or
            // "1" reads as false. SetBool writes bool.ToString(), so its values read back
            // correctly.
            return ( _node != null ) ? _node.InnerText == bool.TrueString : pDefault;
        }

        /// <summary>
        /// Get a boolean value from the profile and return false if the it could not be found
        /// </summary>
        public bool GetBoolOrFalse( string pNames )
        {
            return GetBool( pNames, false );
        }

        /// <summary>
        /// Get an integer value from the profile, but if no element can be found 
        /// return the given default
        /// </summary>
        public int GetInt( string pNames, int pDefault )
        {
            XmlNode _node = FindNode( pNames );

            // Convert.ToInt32 throws FormatException on empty or non-numeric text and
            // OverflowException outside the Int32 range. The default covers only a missing
            // element.
            return ( _node != null ) ? Convert.ToInt32( _node.InnerText ) : pDefault;
        }

        /// <summary>
        /// Get an integer value from the profile and return 0 if it cannot be found
        /// </summary>
        public int GetIntOrZero( string pNames )
        {
            XmlNode _node = FindNode( pNames );

            return ( _node != null ) ? Convert.ToInt32( _node.InnerText ) : 0;
        }

        /// <summary>
        /// Get a double value from the profile, but if no element can be found 
        /// return the given default
        /// </summary>
        public double GetDouble( string pNames, double pDefault )
        {
            XmlNode _node = FindNode( pNames );

            // Parsing here and writing in SetDouble both use the current culture, so a value
            // round-trips only while the culture is unchanged. For example, "1,5" and "1.5" do not
            // read the same everywhere.
            return ( _node != null ) ? Convert.ToDouble( _node.InnerText ) : pDefault;
        }

        /// <summary>
        /// Get a double value from the profile and return 0.0 if it cannot be found
        /// </summary>
        public double GetDoubleOrZero( string pNames )
        {
            XmlNode _node = FindNode( pNames );

            return ( _node != null ) ? Convert.ToDouble( _node.InnerText ) : 0.0;
        }

        /// <summary>
        /// Get a string value from the profile, but if no element can be found 
        /// return the given default
        /// </summary>
        public string GetString( string pNames, string pDefault )
        {
            XmlNode _node = FindNode( pNames );

            return ( _node != null ) ? _node.InnerText : pDefault;
        }

        /// <summary>
        /// Get a string value from the profile. Return "" if none can be found.
        /// </summary>
        public string GetStringOrEmpty( string pNames )
        {
            // Behaves the same as GetString(pNames, "").
            string _str = "";
            XmlNode _node = FindNode( pNames );

            if( _node != null )
            {
                _str = _node.InnerText;
            }
            return _str;
        }

        /// <summary>
        /// Put a boolean value into the profile
        /// </summary>
        public void SetBool( string pNames, bool pValue )
        {
            WriteNodeValue( pNames, pValue.ToString() );
        }

        /// <summary>
        /// Put an integer into the profile
        /// </summary>
        public void SetInt( string pNames, int pValue )
        {
            WriteNodeValue( pNames, pValue.ToString() );
        }

        /// <summary>
        /// Put a double into the profile
        /// </summary>
        public void SetDouble( string pNames, double pValue )
        {
            WriteNodeValue( pNames, pValue.ToString() );
        }

        /// <summary>
        /// Put a string into the profile
        /// </summary>
        public void SetString( string pNames, string pValue )
        {
            WriteNodeValue( pNames, pValue );
        }

        /// <summary>
        /// Search for an Xpath. If splitPaths is true then it is assumed that the Xpath
        /// is divided up by '/' characters, and that each component must be searched for
        /// successively. Otherwise the complete Xpath is searched for directly, which will mean
        /// that it has to be a single node directly below the section element
        /// </summary>
        public XmlNode FindNode( string pNames )
        {
            // The section element is searched among the children of the document element, whose
            // own name is never checked. Example: with rootElement "Pendant", splitPaths true and
            // pNames "Axis/Speed", this finds <any>/Pendant/Axis/Speed. At each level the first
            // child with that name wins. The match is case-sensitive and includes any prefix.
            XmlNode theN;
            bool _dive;
            XmlNode _node;
            StringCollection _coll = new StringCollection();
            char[] _ch = {'/'};

            // This is null before a successful Load on an empty document, and then the method
            // returns null.
            _node = document.DocumentElement;      // the root node
            _coll.Add( rootElement );

            if( splitPaths )
            {
                // "a//b", or a leading or trailing '/', yields an empty component. No element has
                // an empty name, so the lookup returns null.
                _coll.AddRange( pNames.Split( _ch ) );
            }
            else
            {
                _coll.Add ( pNames );
            }
            foreach( string cur in _coll )
            {
                // Once a component is missing, the remaining components are skipped and null is
                // returned.
                if( _node != null )
                {
                    // get the first child
                    theN = _node.FirstChild;
                    _dive = false;

                    // continue searching at the next sibling until a match is found or
                    // no more siblings 
                    while( theN != null && !_dive )
                    {
                        if( theN.Name == cur )
                            _dive = true;
                        else
                            theN = theN.NextSibling;
                    }

                    // go down to the child (which may be null in which case 
                    // the search stops on the next loop)
                    _node = theN;
                }
            }
            return _node;
        }
        
        /// <summary>
        /// Put a string into the profile in the Xpath defined by pNames written as '/'-separated(if
        /// necessary) components
        /// </summary>
        public void WriteNodeValue( string pNames, string pValue )
        {
            // Missing elements along the path are created and appended as last children. Changes
            // stay in memory until Save is called.
            XmlNode _node, _insert;
            char[] _ch = {'/'};
            StringCollection _coll = new StringCollection();

            // get the root element of the XML document - which is created if it does not exist
            _insert = document.DocumentElement;
            
            if( _insert == null )
            {
                // The "profile" name is used only when the document has no element yet. An
                // existing document element of any name is reused.
                _insert = document.CreateElement("profile");
                document.AppendChild( _insert );
            }

            _coll.Add( rootElement );
            
            // split up the path into its node name components if the subsumption method is used 
            if( splitPaths )
            {
                _coll.AddRange( pNames.Split( _ch ) );
            }
            else
            {
                _coll.Add( pNames );
            }
            // go through the path
            foreach( string cur in _coll )
            {
                // try to get the node for this component
                _node = _insert.FirstChild;
                
                while( _node != null )
                {
                    // As in FindNode, the first child with a matching name is reused, so duplicate
                    // names beyond it are never written.
                    if( _node.Name == cur )
                    {
                        break;
                    }
                    else
                    {
                        _node = _node.NextSibling;
                    }
                }
                
                // if none create a node with this name and append it to the current parent 
                if( _node == null )
                {
                    _node = document.CreateElement( cur );
                    // Because missing elements are created on demand, a later FindNode with the
                    // same pNames and splitPaths finds this node.
                    _insert.AppendChild( _node );
                }

                // now the element at this level becomes the parent one
                _insert = _node;
            }
            // write text value to the lowest level node
            _insert.InnerText = pValue;
        }
    }
}
