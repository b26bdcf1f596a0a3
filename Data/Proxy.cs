/*
 * Holds a proxy host address and port; the copy constructor takes both values from another Proxy.
 */
namespace Data
{
    class Proxy
    {
        public string Adres { get; set; }

        public int Port { get; set; }

        public Proxy(string _adres, int _port)
        {
            this.Adres = _adres;
            this.Port = _port;
        }

        public Proxy(Proxy _proxy)
        {
            this.Adres = _proxy.Adres;
            this.Port = _proxy.Port;
        }
    }
}
