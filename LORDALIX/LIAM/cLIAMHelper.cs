/*
 * Extension and helper methods that append child XML elements, turn loosely typed values into
 * strings, ints or GUIDs, and split pipe-separated identifiers one item per call. The converters
 * treat DBNull like null, as database fields need. The three get...FromObject converters wrap
 * their work in try/catch and return the fallback on any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security;
using System.Xml;




namespace LORDALIX.LIAM
    {
    public static class cLIAMHelper
        {

        #region AddToXML

        /// <summary>
        /// The new element is created by xNode's owner document and appended to xNode. An empty or
        /// null Text leaves it with no child text node, so it serializes as an empty element.
        /// </summary>
        public static void AddXmlElement(this XmlNode xNode, String Name, String Text)
            {
            XmlElement Element = xNode.OwnerDocument.CreateElement(Name);
            xNode.AppendChild(Element);

            if (!String.IsNullOrEmpty(Text))
                {
                XmlText TextNode = xNode.OwnerDocument.CreateTextNode(Text);
                Element.AppendChild(TextNode);
                }
            }
        #endregion

        #region GetStringFromObject

        /// <summary>
        /// The catch covers a ToString override that throws, which also yields Default.
        /// </summary>
        public static String getStringFromObject(this Object o, string Default = "")
            {
            try
                {
                if (o == null) return Default;
                if (o is System.DBNull) return Default;
                return o.ToString();
                }
            catch 
                {

                }
            return Default;
            }
        #endregion
        #region getIntFromObject(Object o, int Default = 0)

        /// <summary>
        /// Boxed Int32 and long are unboxed directly; anything else goes through its string form.
        /// So a double 3.0 gives "3" and becomes 3, while "4.2" fails TryParse and returns Default.
        /// A long outside the int range is narrowed by the cast, and in a checked context that
        /// throws, is caught and returns Default.
        /// </summary>
        public static int getIntFromObject(this Object o, int Default = 0)
            {
            try
                {
                if (o == null) return Default;
                if (o is System.DBNull) return Default;
                if (o is Int32)
                    {
                    return (int)o;
                    }
                if (o is long)
                    {
                    return (int)(long)o;
                    }
                int r;
                if (Int32.TryParse(o.ToString(), out r)) return r;

                }
            catch 
                {

                }
            return Default;
            }
        #endregion
        #region getGuidFromObject(Object o)

        /// <summary>
        /// Non-Guid values are parsed from their string form in any format Guid.TryParse accepts.
        /// Null, DBNull and unparseable text all give Guid.Empty, so callers can't tell those cases
        /// apart.
        /// </summary>
        public static System.Guid getGuidFromObject(this Object o)
            {
            try
                {
                if (o == null) return Guid.Empty;
                if (o is System.DBNull) return Guid.Empty;
                if (o is System.Guid)
                    {
                    return (Guid)o;
                    }
                Guid r;
                if (Guid.TryParse(o.ToString(), out r)) return r;


                }
            catch 
                {

                }
            return Guid.Empty;
            }
        #endregion

        #region getUidItem(ref string UID)

        /// <summary>
        /// Pops the first '|'-separated item off UID. For "a | b|c" it returns "a" and leaves
        /// "b|c"; the next calls return "b" and then "c". That last call finds no '|', so it
        /// returns the whole remainder without trimming and sets UID to "". A null UID throws
        /// inside the try, so the method returns null and UID becomes "".
        /// </summary>
        public static string getUidItem(ref string UID)
            {
            try
                {
                int n = UID.IndexOf('|');
                if (n >= 0)
                    {
                    String Item = UID.Substring(0, n);
                    UID = UID.Remove(0, n + 1);
                    UID = UID.TrimStart();

                    return Item.Trim();
                    }
                }
            catch
                {

                }
            String itm = UID;
            UID = "";
            return itm;
            }
        #endregion
        }
    }
