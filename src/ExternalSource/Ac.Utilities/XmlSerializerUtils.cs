using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace Ac.Utilities
{
    public static class XmlSerializerUtils
    {
        /// <summary>
        /// The object the text holds; null where it is not of that type.
        /// </summary>
        public static object DeserializeXml(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return Deserialize(reader, type);
            }
        }

        public static object DeserializeXmlFromPath(Type type, string path)
        {
            using (var reader = new StreamReader(path))
            {
                return Deserialize(reader, type);
            }
        }

        private static object Deserialize(TextReader reader, Type type)
        {
            try
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// A reader over the document at the url. Goes through the default proxy while useDefaultProxy is true;
        /// where that proxy refuses (407) it is turned off and the document fetched without one.
        /// </summary>
        public static XmlReader CreateXmlReader(string url, ref bool useDefaultProxy)
        {
            try
            {
                return XmlReader.Create(new StringReader(Download(url, useDefaultProxy)));
            }
            catch (WebException e) when (useDefaultProxy
                && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                useDefaultProxy = false;
                return XmlReader.Create(new StringReader(Download(url, false)));
            }
        }

        private static string Download(string url, bool useDefaultProxy)
        {
            var request = WebRequest.Create(url);
            request.Proxy = useDefaultProxy ? WebRequest.DefaultWebProxy : null;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The text of the first element of that name; null where there is none.
        /// </summary>
        public static string RetrieveXmlElementValue(XmlReader reader, string name)
        {
            return reader.ReadToFollowing(name) ? reader.ReadElementContentAsString() : null;
        }
    }
}
