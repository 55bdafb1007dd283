/*
 * Contract for a metadata source: localized-string lookup by key, top-level XML sections by name,
 * categories by path, conversion of item elements to dictionaries, and the default namespace.
 */
namespace Intel.PerfTune.Metadata
{
  using System;
  using System.Collections.Generic;
  using System.Xml.Linq;
  using Intel.PerfTune.RemotingBoundary2;

  [CLSCompliant(false)]
  public interface IMetadataManager
  {
    string L10nLookup(string key);

    IEnumerable<XElement> GetMetadataSection(XName sectionName);

    MetadataCategory GetMetadataCategory(string categoryName);

    // helpers
    IDictionary<string, string> ReadXmlMetadata(XElement elem);
    XNamespace DefaultNamespace { get; }
  }
}
