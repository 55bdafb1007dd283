/*
 * Loads one culture's localized strings from an embedded XML resource, validated against an
 * embedded XSD, and serves them by key. The static constructor calls LoadStrings, which returns a
 * name-to-text dictionary, or null if the query fails. Items is then set to that dictionary or to
 * an empty one, so Lookup never sees null. A missing key gives a marker string instead of an
 * exception.
 */
namespace Intel.PerfTune.Metadata
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Xml;
  using System.Xml.Linq;
  using System.Xml.Schema;
  using Intel.PerfTune.Instrumentation;

  // Load/parse L10nString resources from XML file
  class L10nStrings
  {
    private const string DEFAULT_CULTURE = "en-US";
    private const string NS_URN = "urn:schemas-intel-com:Intel-L10nInformation";
    private const string RES_XML = "PerfTuneMetadata.L10nStrings.xml";
    private const string RES_XSD = "PerfTuneMetadata.L10nStrings.xsd";

    private const string ELEM_CULTUREDATA = "cultureData";
    private const string ELEM_CULTURE = "culture";
    private const string ELEM_ITEM = "item";
    private const string ATTR_LANG = "lang";
    private const string ATTR_NAME = "name";

    private static IDictionary<string, string> Items { get; set; }

    static L10nStrings()
    {
      string cultureInfo = DEFAULT_CULTURE;
      IDictionary<string, string> items = L10nStrings.LoadStrings(cultureInfo);
      // The retry with the default culture runs only when a different culture was requested and
      // its load returned null.
      if ((items == null) && (cultureInfo != DEFAULT_CULTURE))
      {
        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceWarn("L10nStrings for \"{0}\" failed.  Falling back on \"{1}\".", cultureInfo, DEFAULT_CULTURE);
        items = L10nStrings.LoadStrings(DEFAULT_CULTURE);
      }
      if (items != null)
      {
        L10nStrings.Items = items;
      }
      else
      {
        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceFatal("Failed to load L10nStrings!");
        // An empty dictionary keeps Lookup working, and every key then returns the marker string.
        L10nStrings.Items = new Dictionary<string, string>();
      }
    }

    // Lookup/load L10n string from parsed XML file
    public static string Lookup(string key)
    {
      string value;
      // A null key makes TryGetValue throw ArgumentNullException.
      if (L10nStrings.Items.TryGetValue(key, out value))
      {
        return value;
      }
      else
      {
        // Log the missing Lookup key and return a marker string
        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("Bad L10nStrings Key: \"{0}\"\r\nStack Trace:\r\n{1}", key, LogTools.GetStackTrace());
        // For example, key "Foo" returns Bad L10n Key: "Foo", so callers get displayable text
        // rather than an exception.
        return String.Format(CultureInfo.InvariantCulture, "Bad L10n Key: \"{0}\"", key);
      }
    }

    // Use XDocument, XmlSchemas, and LINQ to XML Nodes to parse the L10n XML
    // Strings file
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static IDictionary<string, string> LoadStrings(string cultureInfo)
    {
      // Read the L10nStrings XML resource file
      XDocument doc = null;
      var ns = XNamespace.Get(NS_URN);
      // Only the query below is inside the try, so errors while reading either resource or loading
      // the schema are not caught here.
      using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(L10nStrings.RES_XML))
      using (TextReader rdr = new StreamReader(data))
      {
        doc = XDocument.Load(rdr);
      }
      XmlSchemaSet schemas = new XmlSchemaSet();
      // With XmlResolver cleared, the schema reader does not resolve external references.
      using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(L10nStrings.RES_XSD))
      using (XmlReader rdr = new XmlTextReader(data) { XmlResolver = null })
      {
        schemas.Add(null, rdr);
      }

      // Because a handler is supplied, validation problems are only logged, and an invalid
      // document still reaches the query.
      doc.Validate(schemas,  delegate(object senders, ValidationEventArgs args)
            {
              LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("L10nStrings Schema {0}: \"{1}\", Exception: {2}", args.Severity.ToString(), args.Message, LogTools.ExceptionDump(args.Exception));
            });

      // convert <culture> items into a Dictionary<ResourceName, Resource>
      try
      {
        // Walks root, then cultureData, then the culture elements whose lang equals cultureInfo by
        // exact ordinal match ("en-us" does not match), then their item elements, keying on name
        // and storing trimmed text. No matching culture gives an empty dictionary, not null. A
        // duplicate name, or a missing lang or name attribute, throws and is caught below.
        return doc.Root.Elements(ns + ELEM_CULTUREDATA)
          .SelectMany(cultures => cultures.Elements(ns + ELEM_CULTURE),
                      (cultures, culture) => new { cultures, culture })
          .Where(e => e.culture.Attribute(ATTR_LANG).Value == cultureInfo)
          .SelectMany(e => e.culture.Elements(ns + ELEM_ITEM),
                      (e, item) => item)
          .ToDictionary(e => e.Attribute(ATTR_NAME).Value,
                        e => e.Value.Trim());
      }
      catch (Exception ex)
      {
        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("Exception parsing L10nStrings XML: {0}", LogTools.ExceptionDump(ex));
      }
      // Reached only after the query throws.
      return null;
    }
  } // L10nStrings
} // Intel.PerfTune.Metadata
