/*
 * Represents one exchange-rate record for XmlSerializer. The date lives in a DateTime and is
 * serialized only through data_str, as a yyyy-MM-dd string. Every instance carries the fixed type
 * attribute. The copy constructor duplicates a record for gap filling in KontenerWalut, and
 * ToDecimal6 rescales a rate together with its multiplier before storage.
 */
using System;
using System.Xml.Serialization;

namespace Data
{
    [XmlType("TSysKursWaluty")]
    public class KursWaluty
    {
        private DateTime Fdata;
        private Decimal Fkurs;
        private Int32 Fprzelicznik;
        private String Fwaluta;
        private string Fwaluta_docelowa;
        private string Ftabela_zrodlowa;
        private Int32 Fczy_kwartalny;

        [XmlAttribute("type")]
        public string type { get; set; }

        /// <summary>
        /// Excluded from XML so the date appears once, as the formatted data_str element.
        /// </summary>
        [XmlIgnore]
        public DateTime data
        {
            get
            {
                return Fdata;
            }
            set
            {
                Fdata = value;
            }
        }

        [XmlElement("data")]
        public string data_str
        {
            get
            {
                return Fdata.ToString("yyyy-MM-dd");
            }
            set
            {
                // Reading XML sets the same backing field that data exposes, so both views always
                // agree.
                Fdata = DateTime.Parse(value);
            }
        }


        [XmlElement("kurs")]
        public Decimal kurs
        {
            get
            {
                return Fkurs;
            }
            set
            {
                Fkurs = value;
            }
        }

        [XmlElement("przelicznik")]
        public Int32 przelicznik
        {
            get
            {
                return Fprzelicznik;
            }
            set
            {
                Fprzelicznik = value;
            }
        }

        [XmlElement("waluta")]
        public string waluta
        {
            get
            {
                return Fwaluta;
            }
            set
            {
                Fwaluta = value;
            }
        }

        [XmlElement("waluta_docelowa")]
        public string waluta_docelowa
        {
            get
            {
                return Fwaluta_docelowa;
            }
            set
            {
                Fwaluta_docelowa = value;
            }
        }

        /// <summary>
        /// Numer tabeli!
        /// </summary>
        [XmlElement("tabela")]
        public string tabela_zrodlowa
        {
            get
            {
                return Ftabela_zrodlowa;
            }
            set
            {
                Ftabela_zrodlowa = value;
            }
        }

        [XmlElement("czy_kwartalny")]
        public Int32 czy_kwartalny
        {
            get
            {
                return Fczy_kwartalny;
            }
            set
            {
                Fczy_kwartalny = value;
            }
        }

        public KursWaluty()
        {
            type = "TSysKursWaluty";
        }

        /// <summary>
        /// Copies every field including the date, so callers change data afterwards to avoid
        /// duplicating the original day; type is reset rather than copied.
        /// </summary>
        public KursWaluty(KursWaluty _KursWaluty)
        {
            type = "TSysKursWaluty";
            Fdata = _KursWaluty.Fdata;
            Fkurs = _KursWaluty.Fkurs;
            Fprzelicznik = _KursWaluty.Fprzelicznik;
            Fwaluta = _KursWaluty.Fwaluta;
            Fwaluta_docelowa = _KursWaluty.Fwaluta_docelowa;
            Ftabela_zrodlowa = _KursWaluty.Ftabela_zrodlowa;
            Fczy_kwartalny = _KursWaluty.Fczy_kwartalny;
        }

        /// <summary>
        /// Zaookrąglanie kursu do 6 miejsc po przecinku.
        /// </summary>
        public void ToDecimal6(ref decimal _wart, ref int _przel)
        {
            // Multiplies the rate and the multiplier by 10 while the rate is below 0.1, keeping
            // their ratio. For example, 0.0123 with multiplier 1 becomes 0.123 with multiplier 10.
            while ((int)(_wart * 10) == 0)
            {
                _wart = _wart * 10;
                _przel = _przel * 10;
            }
            // The int cast truncates toward zero instead of rounding, so 0.1234567 becomes
            // 0.123456.
            int k = (int)(_wart * 1000000);
            _wart = (decimal)k / 1000000;
        }
    }
}
