/*
 * Reads an XML order message with an Orders root into orders that hold goods items. CheckFormat
 * accepts the document only when Orders holds exactly one MessageInfo with version at least 1.1,
 * status P and type ORDERS. Parse sets fixed import codes and takes the import time from
 * MessageInfo. Then, for every Order element, it builds an order from the OrderHead attributes and
 * one item for each OrderLine found beneath it. Optional attributes are copied only when present,
 * and any failure while parsing becomes FileParserDataException.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using CordelDBLink;
    using System.IO;
    using System.Globalization;

    public class FileParserVvsXml : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            import.IdKode = 346;
            import.Type = 12;

            // This dictionary has no EqualHtermOrdre comparer, so whether two Order elements share
            // one list depends on HtermOrdre's own equality.
            Dictionary<HtermOrdre, List<HtermItem>> ret = new Dictionary<HtermOrdre, List<HtermItem>>();

            try
            {
                stream.Position = 0;
                XmlDocument doc = new XmlDocument();
                XmlReader reader = XmlReader.Create(stream);
                doc.Load(reader);
                // The indexers return the first child element of that name. A missing Orders or
                // MessageInfo gives a NullReferenceException, which the catch below turns into
                // FileParserDataException.
                ParseMessageInfo(doc["Orders"]["MessageInfo"], ref import);

                // GetElementsByTagName searches all descendants, so Order elements are found at
                // any depth under Orders.
                foreach (XmlNode orderNode in doc["Orders"].GetElementsByTagName("Order"))
                {
                    HtermOrdre ordre = new HtermOrdre();
                    ParseOrderHead(orderNode["OrderHead"], ref ordre);
                    if (!ret.ContainsKey(ordre))
                    {
                        ret.Add(ordre, new List<HtermItem>());
                    }

                    // This also collects OrderLine elements anywhere beneath this Order, not only
                    // direct children.
                    foreach (XmlElement orderLine in ((XmlElement)orderNode).GetElementsByTagName("OrderLine"))
                    {
                        HtermItem item = new HtermItem(HtermItem.PT_VARE);
                        ParseOrderLine(orderLine, ref item);
                        ret[ordre].Add(item);
                    }
                }
            }
            catch
            {
                // The bare catch maps every failure, whether XML syntax or a missing required
                // attribute, to one data exception.
                throw new FileParserDataException();
            }

            return ret;
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool success = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(XmlReader.Create(sr));
                // The match must be unique, so zero or several MessageInfo elements reject the
                // file.
                XmlNodeList list = doc["Orders"].GetElementsByTagName("MessageInfo");
                if (list.Count == 1)
                {
                    double messageVersion = 0;
                    // An unparseable version leaves 0 and is rejected, and so does a missing
                    // attribute or Orders root, through the NullReferenceException it throws.
                    double.TryParse(list[0].Attributes["MessageVersion"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out messageVersion);
                    // Any version of 1.1 or higher passes, so "1.2" and "2" pass while "1.0" does
                    // not. The status and type comparisons are case-sensitive.
                    if (messageVersion >= 1.1 && list[0].Attributes["MessageStatus"].Value == "P" && list[0].Attributes["MessageType"].Value == "ORDERS")
                    {
                        success = true;
                    }
                }
            }
            catch (Exception e) when (e is XmlException || e is NullReferenceException)
            {
                // Only these two exception types are caught and logged at debug level; any other
                // exception leaves this method.
                HTServerServer.Settings.logger.Write("FileParserVvsXml: Ikke gyldig format", Logging.Logger.LogLevelDebug);
            }
            
            return success;
        }

        /// <summary>
        /// The message date becomes the import's date and time.
        /// </summary>
        private void ParseMessageInfo(XmlNode messageInfo, ref HtermImport import)
        {
            // The date must include seconds, in the yyyy-MM-ddTHH:mm:ss pattern. A null provider
            // means the current culture, and a value that does not match leaves DateTime.MinValue.
            DateTime.TryParseExact(messageInfo.Attributes["MessageDate"].Value, "yyyy-MM-ddTHH\\:mm\\:ss", null, DateTimeStyles.None, out import.DatoOgTid);
        }

        private void ParseOrderHead(XmlNode orderHead, ref HtermOrdre ordre)
        {
            // Each order gets a new customer, whose fields are filled only from attributes present
            // on OrderHead.
            ordre.Kunde = new HtermKunde();
            if (orderHead.Attributes["CustomerNumber"] != null)
            { int.TryParse(orderHead.Attributes["CustomerNumber"].Value, out ordre.Kunde.KundeNr); }

            if (orderHead.Attributes["OrderDate"] != null)
            { DateTime.TryParseExact(orderHead.Attributes["OrderDate"].Value, "yyyy-MM-dd", null, DateTimeStyles.None, out ordre.AutofaktDate); }
            // StartDate copies the order date even when OrderDate is absent or does not parse, so
            // both then hold the same fallback value.
            ordre.StartDate = ordre.AutofaktDate;

            if (orderHead.Attributes["WantedDeliveryDate"] != null)
            { DateTime.TryParseExact(orderHead.Attributes["WantedDeliveryDate"].Value, "yyyy-MM-dd", null, DateTimeStyles.None, out ordre.EndDate); }

            if (orderHead.Attributes["CustomerOrderReference"] != null)
            { ordre.KundeOrdreRef = orderHead.Attributes["CustomerOrderReference"].Value; }

            if (orderHead.Attributes["CustomerOrderNumber"] != null)
            { ordre.KundeBestillingsNr = orderHead.Attributes["CustomerOrderNumber"].Value; }

            if (orderHead.Attributes["ProjectNumber"] != null)
            { ordre.KundeProsjektNr = orderHead.Attributes["ProjectNumber"].Value; }

            if (orderHead.Attributes["DeliveryRecipient"] != null)
            { ordre.Kunde.Navn = orderHead.Attributes["DeliveryRecipient"].Value; }

            if (orderHead.Attributes["DeliveryAddress1"] != null)
            { ordre.Kunde.Adresse1 = orderHead.Attributes["DeliveryAddress1"].Value; }

            if (orderHead.Attributes["DeliveryAddress2"] != null)
            { ordre.Kunde.Adresse2 = orderHead.Attributes["DeliveryAddress2"].Value; }

            if (orderHead.Attributes["DeliveryPostalCode"] != null)
            { ordre.Kunde.PostNr = orderHead.Attributes["DeliveryPostalCode"].Value; }

            if (orderHead.Attributes["DeliveryPostalName"] != null)
            { ordre.Kunde.PostSted = orderHead.Attributes["DeliveryPostalName"].Value; }

            if (orderHead.Attributes["CustomerOrganisationNumber"] != null)
            { ordre.Kunde.OrgNr = orderHead.Attributes["CustomerOrganisationNumber"].Value; }
        }

        private void ParseOrderLine(XmlNode orderLine, ref HtermItem item)
        {
            // ArticleNumber and Quantity are required: if either is missing, this throws and the
            // whole Parse fails.
            item.VareNr = orderLine.Attributes["ArticleNumber"].Value;
            item.Antall = 0;
            // Quantity uses a decimal point, and text that does not parse leaves 0.
            double.TryParse(orderLine.Attributes["Quantity"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out item.Antall);
            if (orderLine.Attributes["CustomerOrderLineReference"] != null)
            { item.KundeLinjeRef = orderLine.Attributes["CustomerOrderLineReference"].Value; }

            if (orderLine.Attributes["Description"] != null)
            { item.Beskrivelse = orderLine.Attributes["Description"].Value; }

            if (orderLine.Attributes["MeasurementUnit"] != null)
            { item.Enhet = orderLine.Attributes["MeasurementUnit"].Value; }

            if (orderLine.Attributes["UnitPrice"] != null)
            { double.TryParse(orderLine.Attributes["UnitPrice"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out item.Pris); }

            if (orderLine.Attributes["Discount"] != null)
            {
                double.TryParse(orderLine.Attributes["Discount"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out item.RabattFaktor);
                // Discount is a percent turned into a price factor: "15" becomes 1 - 15/100 =
                // 0.85. A discount that does not parse reads as 0, which gives 1.0.
                item.RabattFaktor = 1.0 - (item.RabattFaktor / 100.0);
            }
        }
    }
}
