namespace Intel.PerfTune.Metadata
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Xml;
  using System.Xml.Linq;
  using System.Xml.Schema;
  using Intel.PerfTune.Instrumentation;
  using Intel.PerfTune.RemotingBoundary2;
  using Unity;
  using System.Diagnostics.CodeAnalysis;

  [CLSCompliant(false)]
  public class MetadataManager: IMetadataManager
  {
    private const string NS_URN = "urn:schemas-intel-com:Intel-PerfTune-Metadata";
    private const string RES_XML = "PerfTuneMetadata.PerfTuneMetadata.xml";
    private const string RES_XSD = "PerfTuneMetadata.PerfTuneMetadata.xsd";
    private IDictionary<string, MetadataCategory> metadataCategories = null;
    private XDocument metadataDocument = null;
    private XNamespace metadataNamespace = NS_URN;

    public MetadataManager()
    {
    }

    // Called after constructor, so that MetadataManager is "stable" before 
    // rest of system relies on it.  It parses the Metadata XML resource
    [InjectionMethod]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public void Init()
    {
      // Init runs only once: a later call finds the document loaded and keeps the existing
      // document and category list.
      if (this.metadataDocument == null)
      {
        // The metadata XML and its schema are embedded resources of this assembly, looked up by
        // manifest resource name.
        using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(MetadataManager.RES_XML))
        using (TextReader rdr = new StreamReader(data))
        {
          this.metadataDocument = XDocument.Load(rdr);
        }

        XmlSchemaSet schemas = new XmlSchemaSet();
        using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(MetadataManager.RES_XSD))
        using (XmlReader rdr = new XmlTextReader(data) { XmlResolver = null })
        {
          schemas.Add(null, rdr);
        }
        // With a handler supplied, Validate reports problems to the handler instead of throwing,
        // so a document that fails the schema is still loaded and used.
        this.metadataDocument.Validate(schemas, delegate(object senders, ValidationEventArgs args)
        {
          LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("PerfTuneMetadata Schema {0}: \"{1}\", Exception: {2}", args.Severity.ToString(), args.Message, LogTools.ExceptionDump(args.Exception));
        });

        var ns = this.DefaultNamespace;
        // ToDictionary throws on two categories with the same path, and a category without a path
        // attribute throws too. A missing order element casts to a null UInt32.
        this.metadataCategories = this.GetMetadataSection(ns + MetadataNames.ELEM_CATEGORIES)
          .SelectMany((categories) => categories.Elements(ns + MetadataNames.ELEM_CATEGORY),
            (categories, category) => new MetadataCategory(
                category.Attribute(MetadataNames.ATTR_PATH).Value,
                (UInt32?)category.Element(ns + MetadataNames.ELEM_ORDER),
                this.ReadXmlMetadata(category.Element(ns + MetadataNames.ELEM_METADATA))))
          .ToDictionary((e) => e.Path, (e) => e);

        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("{0} categories added to the metadata category list.", this.metadataCategories.Count);

      }
    }

    // Metadata XML uses "l10n keys" instead of real strings.  The L10nStrings 
    // class loads the localized strings resources file.  
    // This function forwards to that class's Lookup function.
    public string L10nLookup(string key)
    {
      return L10nStrings.Lookup(key);
    }

    // Extract metadata section from PerfTuneMetadata.xml file:
    //   categories, systemInformation, componentList, knobConfiguration, 
    //   knobList, monitorConfiguration, monitorList
    public IEnumerable<XElement> GetMetadataSection(XName sectionName)
    {
      // Until Init has loaded the document this returns null rather than an empty sequence, so
      // callers must check before using LINQ on the result.
      if (this.metadataDocument != null)
      {
        return this.metadataDocument.Root.Elements(sectionName);
      }
      LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("Invalid Metadata Section: {0}", sectionName.ToString());
      return null;
    }

    // Return a "category" from metadata category list, which is used to 
    // contain Knobs and Monitors.  The category tag in XML defines the 
    // category path
    public MetadataCategory GetMetadataCategory(string categoryName)
    {
      // Init must have run first, because metadataCategories is null until then.
      if (this.metadataCategories.ContainsKey(categoryName))
      {
        return this.metadataCategories[categoryName];
      }
      LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("Unknown category: {0}", categoryName);
      return null;
    }

    public XNamespace DefaultNamespace
    {
      get { return this.metadataNamespace; }
    }

    // Metadata XML uses <metadata> to store Instance/Property 
    // Name/Value/L10nKey attributes.  This function reads into a dictionary
    // and performs resource lookups for l10nKeys
    public IDictionary<string, string> ReadXmlMetadata(XElement elem)
    {
      if (elem != null)
      {
        // Item names and values are trimmed. The l10nKey attribute must be present and parse as a
        // bool. When it is true, the trimmed text is a key whose localized string becomes the
        // value. Two items with the same name throw.
        return elem.Elements(this.DefaultNamespace + MetadataNames.ELEM_ITEM)
          .ToDictionary((i) => i.Attribute(MetadataNames.ATTR_NAME).Value.Trim(),
                        (i) => bool.Parse(i.Attribute(MetadataNames.ATTR_L10NKEY).Value) ?
                               this.L10nLookup(i.Value.Trim()) :
                               i.Value.Trim());
      }
      else
      {
        // An absent <metadata> element gives an empty dictionary, never null.
        return new Dictionary<string, string>();
      }
    }
  } // MetadataManager
} // namespace Intel.PerfTune.Metadata
