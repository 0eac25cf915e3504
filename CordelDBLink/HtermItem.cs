/*
 * Holds one order line, which Cordel.SaveToDb writes field by field into htermitem. Text fields
 * start empty and RabattFaktor starts at 1.0, so an unfilled line stores empty text and a factor
 * of 1. A Dato left at DateTime.MinValue is stored as NULL.
 */
using System;

namespace CordelDBLink
{
    /// <summary>
    /// One line of an order: goods (PT_VARE) or time (PT_TIME).
    /// </summary>
    public class HtermItem
    {
        public const int PT_VARE = 0;
        public const int PT_TIME = 1;

        public int PostType;
        public string VareNr = "";
        public double Antall;
        public double Pris;
        public double RabattFaktor = 1.0;
        public double Selvkost;
        public string Beskrivelse = "";
        public string Enhet = "";
        public string KundeLinjeRef = "";
        public string PunktNr = "";
        public short LagerId;
        public DateTime Dato;
        public int MedarbNr;
        public string Notat = "";

        public HtermItem()
        {
        }

        public HtermItem(int postType)
        {
            PostType = postType;
        }
    }
}
