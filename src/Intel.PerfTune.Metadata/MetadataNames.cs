/*
 * String constants for the element, attribute and property names used in the metadata XML. Element
 * names are combined with the manager's default namespace, while attribute names are used
 * unqualified.
 */
namespace Intel.PerfTune.Metadata
{
  public static class MetadataNames
  {
    /// <summary>
    /// Top-level section holding the category elements, from which Init builds its category
    /// dictionary.
    /// </summary>
    public const string ELEM_CATEGORIES = "categories";       // PerfTuneMetadata.categories
    public const string ELEM_CATEGORY = "category";
    public const string ELEM_SYSINFO = "systemInformation";
    public const string ELEM_COMPLIST = "componentList";
    public const string ELEM_COMP = "component";
    public const string ELEM_KNOBCONFIG = "knobConfiguration";
    public const string ELEM_KNOBLIST = "knobList";
    public const string ELEM_KNOB = "knob";
    public const string ELEM_MONITORCONFIG = "monitorConfiguration";
    public const string ELEM_MONITORLIST = "monitorList";
    public const string ELEM_MONITOR = "monitor";
    public const string ELEM_ITEM = "item";
    public const string ELEM_METADATA = "metadata";
    public const string ELEM_ORDER = "order";
    public const string ELEM_LOOKUP = "lookup";
    public const string ELEM_PROPERTIES = "properties";
    
    public const string ATTR_ID = "id";
    public const string ATTR_MONITORID = "monitorId";
    public const string ATTR_NAME = "name";
    public const string ATTR_TYPE = "type";
    /// <summary>
    /// ReadXmlMetadata passes this attribute's value to bool.Parse. A value of "true" (any case)
    /// makes the item text a localization key, "false" keeps it literal, and any other value or a
    /// missing attribute makes the call throw.
    /// </summary>
    public const string ATTR_L10NKEY = "isL10nKey";
    public const string ATTR_CATPATH = "categoryPath";
    /// <summary>
    /// Init uses this value as the category dictionary key, so duplicate paths make Init throw.
    /// </summary>
    public const string ATTR_PATH = "path";

    public const string PROP_NAME = "Name";
    public const string PROP_DESC = "Desc";
    public const string PROP_CLASS = "Class";
    public const string PROP_PROP = "Property";
    public const string PROP_INSTANCE = "Instance";
    public const string PROP_REFORMATTER = "Reformatter";
    public const string PROP_ORDER = "DisplayOrder";

    public const string LOOKUP_INTERNAL = "internal";
    public const string LOOKUP_WMI = "wmi";

  }
}
