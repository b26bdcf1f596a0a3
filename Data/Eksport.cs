/*
 * Wraps a currency container in its serializable form and writes it out as one XML document. The
 * document has an Eksport root, and the data sits under a TSysListaKursWaluty element.
 */
using System.IO;
using System.Xml.Serialization;

namespace Data
{
    [XmlRoot("Eksport")]
    public class Eksport
    {
        [XmlElement("TSysListaKursWaluty")]
        public SerializableKontenerWalut SerializableKontenerWalut;


        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build this type when reading
        /// XML back.
        /// </summary>
        public Eksport() { }

        public Eksport(KontenerWalut _KontenerWalut) {
            this.SerializableKontenerWalut = new SerializableKontenerWalut(_KontenerWalut);
        }

        public void SerializeToFile(string _src) {
            XmlSerializer serializer = new XmlSerializer(typeof(Eksport));
            // StreamWriter opens the path for overwrite, and Close in finally releases the file
            // even when serialization throws.
            TextWriter writer_tw = new StreamWriter(_src);                  
            try
            {
                serializer.Serialize(writer_tw, this);
            }
            finally
            {
                writer_tw.Close();
            }
        }
    }
}
