/*
 * Parses a line-based transfer file in which each line starts with a four-digit code. The first
 * three lines are a start marker, an import id and a note stored on the import. After them, each
 * block from a 0001 line to a 0002 line yields one order of type TypeHenteordre and one item.
 * Field codes in the block fill in order number, employee, job, store, date, article and quantity.
 * Every order from one file gets the same AutofaktDate, and equal orders share one item list.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    public class FileParserGof : IFileParser
    {
        public const int ImportTypeOrdre = 13;
        public const int ImportTypeBestilling = 29;
        public const int ImportTypeKontantnota = 90;
        public const int ImportTypeLagertelling = 59;
        public const int ImportTypeTilbud = 25;
        public const int ImportTypeHentelager = 297;
        const int StartOverforing = 0;
        const int SluttOverforing = 9999;
        const int StartLinje = 1;
        const int SluttLinje = 2;
        const int ordrenr = 1000;
        const int ansatt = 1001;
        const int jobb = 1002;
        const int lager = 1003;
        const int dato = 1004;
        const int varenr = 2000;
        const int antall = 2001;

        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            // Turns CRLF into LF before splitting, so values such as the article number do not
            // keep a trailing carriage return.
            string[] lines = sr.ReadToEnd().Replace("\r\n", "\n").Split('\n');
            // The first line must parse to 0, as "0000" does. Non-numeric text there makes
            // int.Parse throw its own FormatException.
            if (lines.Length == 0 || int.Parse(lines[0]) != StartOverforing)
            {
                throw new FileParserDataException();
            }
            import = new HtermImport();
            // The id line is stored less 3000: "3013" gives 13, and a line that does not parse
            // gives -3000.
            int.TryParse(lines[1], out import.IdKode);
            import.IdKode -= 3000;
            import.Merknad = lines[2];
            Dictionary<HtermOrdre, List<HtermItem>> ret = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            DateTime importSync = DateTime.Now;
            for (int i = 3; i < lines.Length; i++)
            {
                int start;
                // Lines outside a 0001 to 0002 block are skipped.
                if (int.TryParse(lines[i], out start) && start == StartLinje)
                {
                    HtermOrdre ordre = new HtermOrdre();
                    ordre.AutofaktDate = importSync;
                    ordre.Type = HtermOrdre.TypeHenteordre;
                    HtermItem item = new HtermItem(0);
                    // The block's own 0001 line also enters this loop but matches no case. The
                    // 0002 line stops the loop, and the for loop's increment then steps past it.
                    while (int.TryParse(lines[i].Substring(0, 4), out start) && start != SluttLinje)
                    {
                        string value = "";
                        if (lines[i].Length > 4)
                        {
                            // The value is everything after the code: "1000123" gives code 1000
                            // and value "123".
                            value = lines[i].Substring(4, lines[i].Length - 4);
                        }
                        switch (start)
                        {
                            case ordrenr:
                                ordre.OrdreNr = 0;
                                int.TryParse(value, out ordre.OrdreNr);
                                break;
                            case ansatt:
                                ordre.MedarbNr = 0;
                                int.TryParse(value, out ordre.MedarbNr);
                                break;
                            case jobb:
                                item.PunktNr = value;
                                break;
                            case lager:
                                item.LagerId = 0;
                                short.TryParse(value, out item.LagerId);
                                break;
                            case dato:
                                // Day, month and two-digit year run straight into the time with no
                                // separator. A value that does not match leaves the default date.
                                DateTime.TryParseExact(value, "dd.MM.yyHH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out item.Dato);
                                break;
                            case varenr:
                                item.VareNr = value;
                                break;
                            case antall:
                                item.Antall = 0;
                                // Quantity uses a decimal point, not a comma.
                                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out item.Antall);
                                break;
                        }
                        i++;
                    }
                    if (!ret.ContainsKey(ordre))
                    {
                        ret.Add(ordre, new List<HtermItem>());
                    }
                    ret[ordre].Add(item);
                }
            }
            return ret;
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool success = false;
            if (sr.ReadLine() == "0000")
            {
                success = true;
            }
            return success;
        }
    }
}
