/*
 * Deserializes a product configuration XML file into a ProductConfiguration with XmlSerializer,
 * reading through an XmlReader that prohibits DTDs and resolves no external resources.
 */
using EVVOLOR.Base.Interfaces;
using EVVOLOR.Base.Tests;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace EVVOLOR.Core
{
    public class ProductConfigurationReader : IProductConfigurationReader
    {
        /// <summary>
        /// Read the configuration file and generate the in memory object
        /// </summary>
        /// <param name="filename">The configuration filename</param>
        public ProductConfiguration Reader(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ProductConfiguration));
            ProductConfiguration result;
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (FileStream stream = File.OpenRead(filename))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                result = (ProductConfiguration)serializer.Deserialize(reader);
            }
            return result;
        }
    }
}
