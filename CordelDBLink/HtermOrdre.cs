using System;

namespace CordelDBLink
{
    /// <summary>
    /// One order of an import; its items are kept beside it by the parsers.
    /// </summary>
    public class HtermOrdre
    {
        public const int TypeStandard = 0;
        public const int TypeHenteordre = 1;
        public const int TypeBestilling = 2;

        public int OrdreNr;
        public int Type = TypeStandard;
        public int MedarbNr;
        public HtermKunde Kunde;
        public string KundeOrdreRef = "";
        public string KundeBestillingsNr = "";
        public string KundeProsjektNr = "";
        public DateTime AutofaktDate;
        public DateTime StartDate;
        public DateTime EndDate;
    }
}
