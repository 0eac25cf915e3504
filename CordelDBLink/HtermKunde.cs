namespace CordelDBLink
{
    /// <summary>
    /// The customer an order is delivered to.
    /// </summary>
    public class HtermKunde
    {
        public int KundeNr;
        public string Navn = "";
        public string Adresse1 = "";
        public string Adresse2 = "";
        public string PostNr = "";
        public string PostSted = "";
        public string OrgNr = "";
    }
}
