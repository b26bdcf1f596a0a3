/*
 * Holds twelve interface strings with Polish defaults and can overwrite them from a tlumaczenia
 * element under the root of the init XML. Each field takes the value of the first child with the
 * same name, T1 to T12. The form reads these fields after SetTranslation to set its captions and
 * messages.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Data;

namespace PobieranieForm
{
    public class Translate {
        public string T1 = "Początek zakresu pobierania kursów wykracza poza obecną datę systemową";
        public string T2 = "Koniec zakresu pobierania kursów wykracza poza obecną datę systemową";
        public string T3 = "Błąd";
        public string T4 = "Wystąpił błąd podczas pobierania kursów walut";
        public string T5 = "Wystąpił błąd podczas zapisywania kursów walut do bazy";
        public string T6 = "Pobieranie zakończone";
        public string T7 = "Pobieranie kursów walut...";
        public string T8 = "Okres";
        public string T9 = "Od";
        public string T10 = "Do";
        public string T11 = "Pobierz";
        public string T12 = "Zamknij";

        /// <summary>
        /// A null document, or one without tlumaczenia, leaves every default in place.
        /// </summary>
        public void SetTranslation(XDocument _doc) {

            if (_doc == null)
                return;

            try {
                XElement doc = _doc.Root;

                if (doc.Element("tlumaczenia") == null)
                    return;

                // The fields are filled in order, and First throws when a child is absent, so the
                // run stops there: if T5 is missing, T1 to T4 take the XML values while T5 to T12
                // keep their defaults.
                T1 = (from dat in doc.Element("tlumaczenia").Elements("T1")
                      select dat.Value).First();

                T2 = (from dat in doc.Element("tlumaczenia").Elements("T2")
                      select dat.Value).First();

                T3 = (from dat in doc.Element("tlumaczenia").Elements("T3")
                      select dat.Value).First();

                T4 = (from dat in doc.Element("tlumaczenia").Elements("T4")
                      select dat.Value).First();

                T5 = (from dat in doc.Element("tlumaczenia").Elements("T5")
                      select dat.Value).First();

                T6 = (from dat in doc.Element("tlumaczenia").Elements("T6")
                      select dat.Value).First();

                T7 = (from dat in doc.Element("tlumaczenia").Elements("T7")
                      select dat.Value).First();

                T8 = (from dat in doc.Element("tlumaczenia").Elements("T8")
                      select dat.Value).First();

                T9 = (from dat in doc.Element("tlumaczenia").Elements("T9")
                      select dat.Value).First();

                T10 = (from dat in doc.Element("tlumaczenia").Elements("T10")
                       select dat.Value).First();

                T11 = (from dat in doc.Element("tlumaczenia").Elements("T11")
                       select dat.Value).First();

                T12 = (from dat in doc.Element("tlumaczenia").Elements("T12")
                       select dat.Value).First();
            }
            catch (NullReferenceException nre) {
                TError.Dump(nre);
            }
            catch (Exception e) {
                TError.Dump(e);
            }
        }
    }
}
