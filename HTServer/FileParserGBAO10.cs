/*
 * Parses GBAO10 files, where each semicolon-separated line yields one order and one item. Parse
 * groups the items under orders that are equal by EqualHtermOrdre, and CheckFormat recognizes the
 * format by a line prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CordelDBLink;
using System.Globalization;

namespace HTServer
{
	class FileParserGBAO10 : IFileParser
	{
		public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
		{
			import = new HtermImport();
			Dictionary<HtermOrdre, List<HtermItem>> ordre = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());

			stream.Position = 0;
			using(StreamReader sr = new StreamReader(stream))
			{
				string line;
				while((line = sr.ReadLine()) != null)
				{
					HtermOrdre tmpOrdre;
					HtermItem tmpItem;
					ParseLine(line, out tmpOrdre, out tmpItem);
					if(!ordre.ContainsKey(tmpOrdre))
					{
						ordre.Add(tmpOrdre, new List<HtermItem>());
					}
					ordre[tmpOrdre].Add(tmpItem);
				}
			}

			return ordre;
		}

		public void ParseLine(string line, out HtermOrdre ordre, out HtermItem item)
		{
			ordre = new HtermOrdre();
			item = new HtermItem();

			try
			{
				// A line needs at least 20 fields because index 19 is read; a shorter line or a
				// bad number is rethrown as FileParserDataException by the outer catch.
				string[] fields = line.Split(';');

				ordre.OrdreNr = Int32.Parse(fields[1]);
				ordre.Kunde = new HtermKunde
				{
					KundeNr = Int32.Parse(fields[2])
				};
				ordre.KundeOrdreRef = fields[7];

				item.VareNr = fields[16];

				try
				{
					// Numeric item numbers below 1000 become time entries: "250" gives PT_TIME,
					// "1000" gives PT_VARE, and a non-numeric value such as "AB12" falls back to
					// PT_VARE.
					if(Int32.Parse(item.VareNr) < 1000)
					{
						item.PostType = HtermItem.PT_TIME;
					} 
					else
					{
						item.PostType = HtermItem.PT_VARE;
					}
				} 
				catch(Exception e) when (e is FormatException || e is OverflowException)
				{
					item.PostType = HtermItem.PT_VARE;
				}

				item.Beskrivelse = fields[17];
				item.Antall = Double.Parse(fields[18],CultureInfo.InvariantCulture);
				item.Pris = Double.Parse(fields[19],CultureInfo.InvariantCulture);

			} 
			catch(Exception) 
			{
				throw new FileParserDataException();
			}
		}

		public bool CheckFormat(StreamReader sr)
		{
			// Returns true if either of the first two lines starts with "GBAO10". Rewinding and
			// dropping the buffer means earlier reads on the shared reader do not affect the
			// result.
			sr.BaseStream.Position = 0;
			sr.DiscardBufferedData();
			bool foundFormat = false;
			for(int i = 0; i < 2; i++)
			{
				string line = sr.ReadLine();
				if(line != null && line.StartsWith("GBAO10"))
				{
					foundFormat = true;
				}
			}

			return foundFormat;
		}

	}
}
