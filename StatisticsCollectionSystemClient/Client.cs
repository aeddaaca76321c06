/*
 * Holds the client name, OGRN and KPP that counter, specifications and DBMS requests carry when
 * serialized to JSON.
 */
namespace StatisticsCollectionSystemClient
{
    public class Client
    {
        public string Name { get; set; }
        public string OGRN { get; set; } = null;
        public string KPP { get; set; } = null;

        public Client(string name, string ogrn, string kpp)
        {
            Name = name;
            OGRN = ogrn;
            KPP = kpp;
        }
    }
}
