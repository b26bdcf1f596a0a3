/*
 * Wraps a rate list for XmlSerializer with a fixed type attribute and one TSysKursWaluty element
 * per record; the second constructor stores the given container itself, not a copy.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Data
{
    public class SerializableKontenerWalut
    {
        [XmlAttribute("type")]
        public string type { get; set; }

        [XmlElement("TSysKursWaluty")]
        public List<KursWaluty> AffectedContainer { get; set; }

        public SerializableKontenerWalut()
        {
            type = "TSysListaKursWaluty";
        }

        public SerializableKontenerWalut(KontenerWalut _KontenerWalut)
        {
            type = "TSysListaKursWaluty";
            AffectedContainer = _KontenerWalut;
        }        
    }
}
