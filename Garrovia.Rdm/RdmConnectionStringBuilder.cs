/*
 * Holds the connection settings as keyword/value pairs in the DbConnectionStringBuilder dictionary
 * and exposes each setting as a typed property. Each setting has a list of accepted keyword
 * spellings. The first entry in that list is the canonical key under which the value is stored.
 * The overridden lookup methods and the indexer trim any spelling, match it ignoring case and map
 * it to that key. Typed properties read the stored value, converting text where needed, and fall
 * back to a static default when the key is absent. Writes through the indexer pass through a
 * converter and then the property setter, which validates the value before storing it under the
 * canonical key.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;

namespace Garrovia.Rdm
{
    public sealed class RdmConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Values the properties report when their key has not been stored. Assigning null through
        /// the indexer removes the key, so the property reads these again. Port's -1 can only
        /// appear this way, because the Port setter rejects negative numbers.
        /// </summary>
        private static string defaultHost = null;
        private static int defaultPort = -1;
        private static string defaultDatabase = "";
        private static string defaultOpenMode = "s";
        private static int defaultLockTimeout = 10;
        private static bool defaultAutoCommit = true;
        private static bool defaultReadOnlyTransactions = false;
        private static char defaultDateSeparator = '-';
        private static RdmDateFormat defaultDateFormat = RdmDateFormat.YYYYMMDD;
        private static string defaultDocumentRoot = "";
        private static RdmTfsType defaultTfsType = RdmTfsType.TfsTypeUnspecified;

        /// <summary>
        /// Accepted spellings for each setting, matched after trimming and ignoring case. Index 0
        /// is the key the value is stored under and the one GetCanonicalKey returns, so reordering
        /// an array changes the stored key name. The spelling "timeout" belongs to LockTimeout.
        /// </summary>
        private static string[] myKeysHost = { "Host", "hostname", "host name" };
        private static string[] myKeysPort = { "Port" };
        private static string[] myKeysDatabase = { "Database" };
        private static string[] myKeysOpenMode = { "OpenMode", "open mode" };
        private static string[] myKeysLockTimeout = { "LockTimeout", "lock timeout", "timeout" };
        private static string[] myKeysAutoCommit = { "AutoCommit", "auto commit" };
        private static string[] myKeysReadOnlyTransactions = { "ReadOnlyTransactions", "read only transactions", "read only trmode" };
        private static string[] myKeysDateSeparator = { "DateSeparator", "date separator", "datesep" };
        private static string[] myKeysDateFormat = { "DateFormat", "date format" };
        private static string[] myKeysDocumentRoot = { "DocumentRoot", "docroot", "document root" };
        private static string[] myKeysTfsType = { "TfsType", "Tfs Type" };

        /// <summary>
        /// Links each setting's enum value to its spellings. GetKey and GetCanonicalKey scan every
        /// array here, so a spelling listed under two settings would resolve to whichever one the
        /// scan reaches first.
        /// </summary>
        private static readonly Dictionary<RdmConnectionStringKeys, string[]> myKeysHash =
            new Dictionary<RdmConnectionStringKeys, string[]> {
                { RdmConnectionStringKeys.Host, myKeysHost },
                { RdmConnectionStringKeys.Port, myKeysPort },
                { RdmConnectionStringKeys.Database, myKeysDatabase },
                { RdmConnectionStringKeys.OpenMode, myKeysOpenMode },
                { RdmConnectionStringKeys.LockTimeout, myKeysLockTimeout },
                { RdmConnectionStringKeys.AutoCommit, myKeysAutoCommit },
                { RdmConnectionStringKeys.ReadOnlyTransactions, myKeysReadOnlyTransactions },
                { RdmConnectionStringKeys.DateSeparator, myKeysDateSeparator },
                { RdmConnectionStringKeys.DateFormat, myKeysDateFormat },
                { RdmConnectionStringKeys.DocumentRoot, myKeysDocumentRoot },
                { RdmConnectionStringKeys.TfsType, myKeysTfsType }
            };

        /// <summary>
        /// Starts with no stored keys, so every property reports its default until it is set.
        /// </summary>
        public RdmConnectionStringBuilder()
		{
            Clear();
        }

        public RdmConnectionStringBuilder(string connectionString)
		{
            Clear();
            // Assigned after Clear, so the pairs parsed from the string replace whatever was
            // stored.
            ConnectionString = connectionString;
        }
				
		public string Host
		{
		    get
			{
                // This ContainsKey is the override below, so the lookup goes through
                // GetCanonicalKey. The cast expects text, which both the setter and
                // ConvertToString supply.
                if (ContainsKey(myKeysHost[0]))
				    return (string) base[myKeysHost[0]];
                return defaultHost;
			}
			set
			{
                base[myKeysHost[0]] = value;
			}
		}

		public int Port
		{
		    get
			{
                // The stored value may be an int from the setter or text, and ConvertToInt handles
                // both; for example "5432" parses to 5432.
                if (ContainsKey(myKeysPort[0]))
				    return ConvertToInt (base[myKeysPort[0]]);
                return defaultPort;
			}
			set
			{
				// Zero is accepted; only negative numbers are refused.
				if (value < 0)
                    throw new ArgumentException("Invalid port specified");
                base[myKeysPort[0]] = value;
			}
		}
		
		public string Database
		{
		    get
			{
                if (ContainsKey(myKeysDatabase[0]))
                    return (string)base[myKeysDatabase[0]];
                return defaultDatabase;
			}
			set
			{
                base[myKeysDatabase[0]] = value;
			}
		}
		
		public string OpenMode
		{
			get 
			{
                if (ContainsKey(myKeysOpenMode[0]))
                    return (string)base[myKeysOpenMode[0]];
                return defaultOpenMode;
			}
	        set
            {
                // The mode is lowercased before the check and stored that way, so "XN" is accepted
                // and reads back as "xn".
                string val = value.ToLowerInvariant();
                if (val != "s" && val != "x" && val != "r" && val != "xn")
                    throw new ArgumentException("Invalid open mode ('" + val + "')");
                base[myKeysOpenMode[0]] = val;
			}
		}

		public int LockTimeout
		{
            get
			{
                if (ContainsKey(myKeysLockTimeout[0]))
				    return ConvertToInt (base[myKeysLockTimeout[0]]);
                return defaultLockTimeout;
			}
			set
			{
				// -1 is the lowest accepted timeout, and -2 or anything lower throws.
				if (value < -1)
                    throw new ArgumentException("Invalid lock timeout (" + value + ")");
                base[myKeysLockTimeout[0]] = value;
			}
		}

		public bool AutoCommit
		{
			get
			{
                // The stored value may be a bool or text such as "yes" or "0", and ConvertToBool
                // turns either into a bool.
                if (ContainsKey(myKeysAutoCommit[0]))
					return ConvertToBool (base[myKeysAutoCommit[0]]);
                return defaultAutoCommit;
            }
			set
			{
                base[myKeysAutoCommit[0]] = value;
			}
		}

		public bool ReadOnlyTransactions
		{
			get
			{
                if (ContainsKey(myKeysReadOnlyTransactions[0]))
					return ConvertToBool (base[myKeysReadOnlyTransactions[0]]);
                return defaultReadOnlyTransactions;
			}
			set
			{
                base[myKeysReadOnlyTransactions[0]] = value;
			}
		}

		public char DateSeparator
		{
			get 
			{
                // A stored one-character string is returned as its char. The '-' or '/' rule is
                // enforced only by the setter.
                if (ContainsKey(myKeysDateSeparator[0]))
                    return ConvertToDateSeparator(base[myKeysDateSeparator[0]]);

                return defaultDateSeparator;
			}
			set 
			{
				// Only '-' and '/' are stored; any other character throws here.
				switch (value)
				{
					case '-':
                    case '/':
                        base[myKeysDateSeparator[0]] = value;
						break;
					default:
                        throw new ArgumentException("Invalid date separator ('" + value + "')");
				}
			}
		}

		public RdmDateFormat DateFormat
		{
		    get 
			{
                // A stored enum is returned as is, while stored text must name one of the three
                // formats.
                if (ContainsKey(myKeysDateFormat[0]))
                    return ConvertToDateFormat(base[myKeysDateFormat[0]]);
                
                return defaultDateFormat;
			}
			set
			{
                base[myKeysDateFormat[0]] = value;
            }
		}

		public string DocumentRoot
		{
		    get 
			{
                if (ContainsKey(myKeysDocumentRoot[0]))
				    return (string) base[myKeysDocumentRoot[0]];
                return defaultDocumentRoot;
			}
			set
			{
                base[myKeysDocumentRoot[0]] = value;
			}
		}

		public RdmTfsType TfsType
		{
			get
			{
                // Accepts a stored enum or text handled by ConvertToTfsType; for example "tfst"
                // yields TfsTypeT.
                if (ContainsKey(myKeysTfsType[0]))
				    return ConvertToTfsType (base[myKeysTfsType[0]]);
                return defaultTfsType;
			}
			set
			{
                base[myKeysTfsType[0]] = value;
			}
		}

        /// <summary>
        /// Maps an alias to its canonical key before querying the base dictionary, so
        /// ContainsKey("hostname") is true once Host is set.
        /// </summary>
        public override bool ContainsKey(string keyword)
        {
            return base.ContainsKey(GetCanonicalKey(keyword));
        }

        /// <summary>
        /// Uses the same alias mapping as ContainsKey, as do Remove and TryGetValue below, so any
        /// spelling reaches the single stored entry.
        /// </summary>
        public override bool ShouldSerialize(string keyword)
        {
            return base.ShouldSerialize(GetCanonicalKey(keyword));
        }

        public override bool Remove(string keyword)
        {
            return base.Remove(GetCanonicalKey(keyword));
        }

        public override bool TryGetValue(string keyword, out object value)
        {
            return base.TryGetValue(GetCanonicalKey(keyword), out value);
        }

        /// <summary>
        /// Returns the canonical spelling for a known alias, or the trimmed keyword unchanged when
        /// no setting lists it. For example, " Host Name " gives "Host" and "foo " gives "foo".
        /// Matching uses the current culture and ignores case.
        /// </summary>
        static string GetCanonicalKey(string keyword)
        {
            keyword = keyword.Trim();
            foreach (KeyValuePair<RdmConnectionStringKeys, string[]> p in myKeysHash)
                foreach (string val in p.Value)
                    if (keyword.Equals(val, StringComparison.CurrentCultureIgnoreCase))
                        return p.Value[0];
            return keyword;
        }

        /// <summary>
        /// Scans the same way as GetCanonicalKey but returns the setting itself. It throws
        /// ArgumentException for an unlisted keyword, so the indexer accepts only known spellings.
        /// </summary>
        static RdmConnectionStringKeys GetKey(string keyword)
        {
            if (keyword == null)
                throw new ArgumentNullException("keyword");
            keyword = keyword.Trim();
            foreach (KeyValuePair<RdmConnectionStringKeys, string[]> p in myKeysHash)
                foreach (string val in p.Value)
                    if (keyword.Equals(val, StringComparison.CurrentCultureIgnoreCase))
                        return p.Key;
            throw new ArgumentException("Invalid key ('" + keyword + "') supplied");
        }

        /// <summary>
        /// Reads through the typed properties, so unset keys yield their defaults. An enum value
        /// not handled by the switch returns null.
        /// </summary>
        object GetValue(RdmConnectionStringKeys key)
        {
            switch (key)
            {
                case RdmConnectionStringKeys.Host:
                    return Host;
                case RdmConnectionStringKeys.Port:
                    return Port;
                case RdmConnectionStringKeys.Database:
                    return Database;
                case RdmConnectionStringKeys.OpenMode:
                    return OpenMode;
                case RdmConnectionStringKeys.LockTimeout:
                    return LockTimeout;
                case RdmConnectionStringKeys.AutoCommit:
                    return AutoCommit;
                case RdmConnectionStringKeys.ReadOnlyTransactions:
                    return ReadOnlyTransactions;
                case RdmConnectionStringKeys.DateSeparator:
                    return DateSeparator;
                case RdmConnectionStringKeys.DateFormat:
                    return DateFormat;
                case RdmConnectionStringKeys.DocumentRoot:
                    return DocumentRoot;
                case RdmConnectionStringKeys.TfsType:
                    return TfsType;
            }
            return null;
        }

        /// <summary>
        /// Accepts a bool, one of true/yes/on/1 or false/no/off/0 in any case, or any other
        /// IConvertible; for example int 0 gives false. Unknown words throw ArgumentException.
        /// </summary>
        static bool ConvertToBool(object value)
        {
            if (value is bool)
                return (bool) value;
            string s = value as string;
            if (s != null)
            {
                string lower = s.ToLower(System.Globalization.CultureInfo.CurrentCulture);
                if (lower == "true" || lower == "yes" || lower == "on" || lower == "1")
                    return true;
                else if (lower == "false" || lower == "no" || lower == "off" || lower == "0")
                    return false;
                else
                    throw new ArgumentException("Invalid bool value (" + s + ")");
            }
            try
            {
                // Turns an InvalidCastException from the conversion into ArgumentException, so
                // callers see one exception type for a bad value.
                return (value as IConvertible).ToBoolean(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (InvalidCastException)
            {
                throw new ArgumentException("Invalid bool value", value.ToString ());
            }
        }

        /// <summary>
        /// Accepts only strings and trims surrounding whitespace, so " db1 " becomes "db1". Any
        /// other type throws.
        /// </summary>
        static string ConvertToString(object value)
        {
            string s = value as string;
            if (s != null)
                return s.Trim();
            throw new ArgumentException("Invalid string value", "value");
        }

        /// <summary>
        /// Ints pass through unchanged. Text is parsed with the invariant culture, and other
        /// IConvertible values go through ToInt32.
        /// </summary>
        static int ConvertToInt(object value)
        {
            if (value is int)
                return (int) value;
            int val;
            string s = value as string;
            if (s != null)
            {
                try
                {
                    val = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // Malformed text such as "ten" and out-of-range text such as "3000000000" both
                    // become ArgumentException.
                    throw new ArgumentException("Invalid int value (" + s + ")");
                }
                catch (OverflowException)
                {
                    throw new ArgumentException("Invalid int value (" + s + ")");
                }
            }
            else
            {
                try
                {
                    val = (value as IConvertible).ToInt32(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Invalid int value", value.ToString());
                }
            }
            return val;
        }

        static char ConvertToDateSeparator(object value)
        {
            // Accepts a char or a string of length one, so "--" or "" throws. Whether the
            // character is an allowed separator is not checked here.
            if (value is char)
                return (char) value;
            string s = value as string;
            if (s != null && s.Length == 1)
                return s[0];
            throw new ArgumentException("Invalid char value", value.ToString ());
        }

        /// <summary>
        /// Accepts the enum itself or one of the three format names in any case; anything else
        /// throws.
        /// </summary>
        static RdmDateFormat ConvertToDateFormat(object value)
        {
            if (value is RdmDateFormat)
                return (RdmDateFormat) value;
            string s = value as string;
            if (s != null)
            {
                if (s.Equals("YYYYMMDD", StringComparison.CurrentCultureIgnoreCase))
                    return RdmDateFormat.YYYYMMDD;
                if (s.Equals("MMDDYYYY", StringComparison.CurrentCultureIgnoreCase))
                    return RdmDateFormat.MMDDYYYY;
                if (s.Equals("DDMMYYYY", StringComparison.CurrentCultureIgnoreCase))
                    return RdmDateFormat.DDMMYYYY;
            }
            throw new ArgumentException("Invalid RdmDateFormat (" + value.ToString() + ") value");
        }

        /// <summary>
        /// Tries the short forms first, then any RdmTfsType member name in any case through
        /// Enum.Parse, which also accepts numeric text.
        /// </summary>
        static RdmTfsType ConvertToTfsType(object value)
        {
            if (value is RdmTfsType)
                return (RdmTfsType) value;
            string s = value as string;
            if (s != null)
            {
                if (s.Equals("TFSR", StringComparison.CurrentCultureIgnoreCase))
                    return RdmTfsType.TfsTypeR;
                if (s.Equals("TFST", StringComparison.CurrentCultureIgnoreCase))
                    return RdmTfsType.TfsTypeT;
                if (s.Equals("TFSS", StringComparison.CurrentCultureIgnoreCase))
                    return RdmTfsType.TfsTypeS;
                // A failing Enum.Parse falls through to the shared ArgumentException below, so the
                // message names the offending value.
                try
                {
                    return (RdmTfsType) Enum.Parse(typeof(RdmTfsType), s, true);
                }
                catch (ArgumentException)
                {
                }
            }
            throw new ArgumentException("Invalid RdmTfsType (" + value.ToString() + ") value");
        }

		/// <summary>
		/// Converts the value first and then assigns it through the property, so every value gets
		/// both the type conversion and the setter's checks. For example, "XN" for OpenMode is
		/// stored as "xn", while "-5" for Port parses and is then rejected by the Port setter.
		/// </summary>
		void SetValue(RdmConnectionStringKeys key, object value)
		{
			switch (key)
			{
				case RdmConnectionStringKeys.Host:
					Host = ConvertToString(value);
					break;
                case RdmConnectionStringKeys.Port:
                    Port = ConvertToInt (value);
					break;
                case RdmConnectionStringKeys.Database:
                    Database = ConvertToString (value);
					break;
                case RdmConnectionStringKeys.OpenMode:
                    OpenMode = ConvertToString (value);
					break;
                case RdmConnectionStringKeys.LockTimeout:
                    LockTimeout = ConvertToInt (value);
					break;
                case RdmConnectionStringKeys.AutoCommit:
                    AutoCommit = ConvertToBool (value);
					break;
                case RdmConnectionStringKeys.ReadOnlyTransactions:
                    ReadOnlyTransactions = ConvertToBool (value);
					break;
                case RdmConnectionStringKeys.DateSeparator:
                    DateSeparator = ConvertToDateSeparator (value);
					break;
                case RdmConnectionStringKeys.DateFormat:
                    DateFormat = ConvertToDateFormat (value);
					break;
                case RdmConnectionStringKeys.DocumentRoot:
                    DocumentRoot = ConvertToString (value);
					break;
                case RdmConnectionStringKeys.TfsType:
                    TfsType = ConvertToTfsType (value);
					break;
			}
        }

        /// <summary>
        /// Unknown keywords throw on both get and set. The getter returns typed values with
        /// defaults, so this["timeout"] gives 10 when the timeout is unset.
        /// </summary>
        public override object this[string keyword]
        {
            get { return GetValue(GetKey(keyword)); }
            set
            {
                RdmConnectionStringKeys key = GetKey(keyword);
                // Assigning null removes the setting's canonical entry, so its property falls back
                // to the default.
                if (value != null)
                    SetValue(key, value);
                else
                    Remove (myKeysHash[key][0]);
            }
        }
    }
}
