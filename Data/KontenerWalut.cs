/*
 * Holds exchange-rate records and turns them into a gap-free daily series.
 * UzupelnijOBrakujaceWgDni copies each currency's last known rate into every missing day up to an
 * end date. UsunSpozaZakresu then trims the list to an inclusive range. SerializeToFile writes the
 * result beside the running assembly through Eksport. The filler must run before the trim, because
 * it extends records that lie before the range start.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Reflection;

namespace Data
{
    public class KontenerWalut : List<KursWaluty>
    {
        [XmlIgnore]
        public Hashtable EntryPLN = new Hashtable();

        public KontenerWalut()
            : base()
        {

        }       

        public void UzupelnijOBrakujaceWgDni(DateTime _end)
        {
            List<KursWaluty> ToAdd = new List<KursWaluty>();

            // Sorting first makes each currency's FindAll result date-ordered, which the gap walk
            // below relies on.
            Sort((kw1, kw2) => kw1.data.CompareTo(kw2.data));

            
            
            foreach (string waluta in this.Select(o => o.waluta).Distinct().ToList()) 
            {
                List<KursWaluty> Occurrences = FindAll(o => o.waluta.Equals(waluta));
                KursWaluty LastObject = null;
                foreach (KursWaluty kw in Occurrences)
                {
                    if (LastObject == null)
                    {
                        LastObject = kw;
                        continue;                       
                    }
                    // Example: a Friday rate followed by a Monday rate adds Saturday and Sunday
                    // copies carrying Friday's rate; consecutive or equal dates add nothing.
                    while (LastObject.data.AddDays(1) < kw.data)
                    {
                        KursWaluty ToInsert = new KursWaluty(LastObject);
                        ToInsert.data = ToInsert.data.AddDays(1);
                        ToAdd.Add(ToInsert);
                        LastObject = ToInsert;
                    }
                    LastObject = kw;
                }

                // The currency's last record is then repeated day by day until its date reaches
                // _end.
                if (LastObject != null)
                {
                    while (LastObject.data < _end)
                    {
                        KursWaluty ToInsert = new KursWaluty(LastObject);
                        ToInsert.data = ToInsert.data.AddDays(1);
                        ToAdd.Add(ToInsert);
                        LastObject = ToInsert;
                    }
                }
            }          

            // New records are appended only after every currency is scanned, so the list is no
            // longer date-sorted afterwards.
            foreach (KursWaluty old in ToAdd)
            {
                this.Add(old);
            }
        }

        public void UsunSpozaZakresu(DateTime _start, DateTime _end)
        {
            RemoveAll(s => s.data < _start || s.data > _end);
        }

        public void SerializeToFile(string _name)
        {
            Eksport myEksport = new Eksport(this);
            string s = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            myEksport.SerializeToFile(Path.Combine(s, _name));
        }
    }                 
    
}
