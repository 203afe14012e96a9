namespace Melretro.SQLEnterpriseJobManager.Core.Extensions
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    
    public static class XMLExtensions
    {
        /// <summary>
        /// Converts an object to its xml string representation    
        /// </summary>        
        /// <returns></returns>
        public static String ToXmlString<T>(this T input)
        {
            // Uses the runtime type rather than T, so a derived object serializes as itself. A
            // null input throws NullReferenceException here.
            DataContractSerializer serializer = new DataContractSerializer(input.GetType());
            StringBuilder stringBuilder = new StringBuilder();

            using (StringWriter stringWriter = new StringWriter(stringBuilder))
            {
                // Disposing the XmlWriter flushes it, so the builder has to be read after this
                // block ends, not inside it.
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { Indent = true }))
                {
                    serializer.WriteObject(xmlWriter, input);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Validates if the object passed can be serialized to an xml string.
        /// </summary>        
        /// <returns>true if the response is valid, false if it fails</returns>
        /// <remarks>This method validates if the passed input is a valid object and can be converted to a string xml structure</remarks>
        public static bool IsValidStructure<T>(this T input)
        {
            try
            {
                // Any failure, including a null input or an unknown type, yields false. The
                // serialized text is thrown away.
                ToXmlString(input);
            }
            catch (Exception)
            {                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates if the string passed is a valid string structure.                
        /// </summary>
        /// <returns>true if the response is valid, false if it fails</returns>
        /// <remarks>This method validates if the passed string xml is a valid structure and can be converted to an object</remarks>
        public static bool IsValidStructure<T>(this String input)
        {
            try
            {
                // Performs a full deserialization only to check it, so a valid string costs as
                // much as a real parse.
                input.XmlStringToObject<T>();
            }
            catch (Exception)
            { 
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Converts a string xml to an object
        /// </summary>
        /// <returns>An object of the specified type deserialized</returns>
        public static T XmlStringToObject<T>(this String input)
        {
            // A null input makes the StringReader constructor throw ArgumentNullException.
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                        
            using (StringReader stringReader = new StringReader(input))
            {
                using (XmlReader xmlReader = XmlReader.Create(stringReader))
                {
                    // Throws SerializationException if the root element does not match T's data
                    // contract.
                    T result = (T)serializer.ReadObject(xmlReader);
                    return result;
                }
            }
        }
    }
}
