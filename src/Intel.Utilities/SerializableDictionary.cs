/*
 * A Dictionary subclass that can be written and read both as XML through IXmlSerializable and as
 * named values through ISerializable. Both formats record the runtime type of every key and value
 * beside it, so entries whose runtime types derive from TKey or TValue round-trip with their real
 * types. A null value is stored only as a type marker and rebuilt through the virtual _AddNull.
 * The base _AddNull does nothing, so such entries are dropped, while the two subclasses at the end
 * override it to add null.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.Serialization;
using System.Security.Permissions;

#endregion

namespace Intel.Utilities
{
    [Serializable]
    [XmlRoot("SerializableDictionary", Namespace = "urn:schemas-intel-com:Intel-Utilities-SerializableDictionary")]
    public class SerializableDictionary<TKey,TValue>
            : Dictionary<TKey, TValue>, IXmlSerializable, ISerializable
    {
        #region Constructors

        /// <summary>
        /// Default Constructor. Sets Parameters To Defaults and Constructs an Empty Dictionary
        /// </summary>
        public SerializableDictionary()
            : base()
        {
        }

        /// <summary>
        /// Initial Capacity Constructor
        /// </summary>
        /// <param name="capacity">Initial size of the dictionary</param>
        public SerializableDictionary(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="dict">Source Dictionary to Copy</param>
        public SerializableDictionary(IDictionary<TKey, TValue> dict)
            : base(dict)
        {
        }
        #endregion

        #region Serialization Implementation

        /// <summary>
        /// Returning null is the usual answer for IXmlSerializable; the XML layout is defined only
        /// by ReadXml and WriteXml.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Hook for restoring an entry whose value was stored as null; the base class leaves the
        /// entry out because TValue may not accept null.
        /// </summary>
        protected virtual void _AddNull(TKey key)
        {
        }


        /// <summary>
        /// Expects the layout WriteXml produces. Each entry is a KeyValuePair element holding
        /// Key.Type, Key, Value.Type and, when the value is not null, Value, with the type names
        /// serialized as strings.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer typeNameSerializer = new XmlSerializer(typeof(String));
            bool wasEmpty = reader.IsEmptyElement;    //Is DocumentElement

            reader.Read();

            // Read has already consumed an empty root element, so the dictionary is left as it is.
            if (wasEmpty == true) return;

            while (reader.NodeType != XmlNodeType.EndElement)                   //Is still the document
            {
                reader.ReadStartElement("KeyValuePair");
                reader.ReadStartElement("Key.Type");
                string kT = (string)typeNameSerializer.Deserialize(reader);
                // Resolves the assembly-qualified name written by WriteXml. A name that does not
                // resolve, or that names a type not assignable to TKey, is rejected before a
                // serializer is built for it.
                Type kType = Type.GetType(kT);
                if (kType == null || !typeof(TKey).IsAssignableFrom(kType))
                    throw new XmlException("Unexpected key type.");
                reader.ReadEndElement();
                XmlSerializer keySerializer = new XmlSerializer(kType);

                reader.ReadStartElement("Key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                // WriteXml marks a null value with an empty Value.Type element, so emptiness must
                // be checked before ReadStartElement consumes it.
                bool vTypeWasEmpty = reader.IsEmptyElement;
                reader.ReadStartElement("Value.Type");
                if (vTypeWasEmpty == false)
                {
                    string vT = (string)typeNameSerializer.Deserialize(reader);
                    if (vT != null)
                    {
                        Type vType = Type.GetType(vT);
                        if (vType == null || !typeof(TValue).IsAssignableFrom(vType))
                            throw new XmlException("Unexpected value type.");
                        reader.ReadEndElement();

                        XmlSerializer valueSerializer = new XmlSerializer(vType);

                        reader.ReadStartElement("Value");
                        TValue value = (TValue)valueSerializer.Deserialize(reader);
                        reader.ReadEndElement();

                        // Add throws ArgumentException if the same key appears twice in the XML or
                        // is already in the dictionary.
                        this.Add(key, value);
                    }
                    else
                    {
                        this._AddNull(key);
                    }
                }
                else
                {
                    this._AddNull(key);
                }

                reader.ReadEndElement();
                // Skips whitespace so that the loop condition sees either the next KeyValuePair or
                // the root end tag.
                reader.MoveToContent();
            }

            // Consumes the root end tag, leaving the reader positioned after this element.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the entries; the caller writes the enclosing root element, as
        /// IXmlSerializable requires.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer typeNameSerializer = new XmlSerializer(typeof(String));

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("KeyValuePair");

                Type kType = key.GetType();
                writer.WriteStartElement("Key.Type");
                typeNameSerializer.Serialize(writer, kType.AssemblyQualifiedName);
                writer.WriteEndElement();

                XmlSerializer keySerializer = new XmlSerializer(kType);
                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                object value = this[key];
                // Boxing the value makes both a null reference and a Nullable without a value
                // compare equal to null here.
                if (value != null)
                {
                    TValue valueObj = this[key];
                    Type vType = valueObj.GetType();

                    writer.WriteStartElement("Value.Type");
                    typeNameSerializer.Serialize(writer, vType.AssemblyQualifiedName);
                    writer.WriteEndElement();

                    XmlSerializer valueSerializer = new XmlSerializer(vType);

                    writer.WriteStartElement("Value");
                    valueSerializer.Serialize(writer, valueObj);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("Value.Type");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        #endregion Serialization Implementation

        #region ISerializable Implementation

        /// <summary>
        /// Rebuilds entries from the named values written by GetObjectData instead of from the base
        /// dictionary's own serialized state; a value type of System.Object marks a null value.
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context)
        {
            int itemCount = info.GetInt32("Count");
            for (int i = 0; i < itemCount; i++)
            {
                string kStateName = "K" + i.ToString();
                string vStateName = "V" + i.ToString();

                Type kType = (Type)info.GetValue(kStateName + ".Type", typeof(Type));
                TKey k = (TKey)info.GetValue(kStateName, kType);

                Type vType = (Type)info.GetValue(vStateName + ".Type", typeof(Type));
                if (vType == typeof(System.Object))
                {
                    this._AddNull(k);
                }
                else
                {
                    TValue v = (TValue)info.GetValue(vStateName, vType);
                    this.Add(k, v);
                }
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            int count = 0;

            // For example, a: null and b: 5 are stored as Count 2, K0.Type String, K0 a, V0.Type
            // Object, then K1.Type String, K1 b, V1.Type Int32, V1 5. The indexes follow the
            // dictionary's enumeration order.
            info.AddValue("Count", this.Keys.Count);

            foreach (TKey k in this.Keys)
            {
                Type keyType = k.GetType();
                string kStateName = "K" + count.ToString();
                info.AddValue(kStateName + ".Type", keyType);
                info.AddValue(kStateName, k);

                string vStateName = "V" + count.ToString();
                if (this[k] == null)
                {
                    info.AddValue(vStateName + ".Type", typeof(Object));
                }
                else
                {
                    Type valType = this[k].GetType();
                    info.AddValue(vStateName + ".Type", valType);
                    info.AddValue(vStateName, this[k]);
                }

                count++;
            }
        }
        #endregion ISerializable Implementation
    }

    [Serializable]
    [XmlRoot("SerializableDictionaryTValueClass", Namespace = "urn:schemas-intel-com:Intel-Utilities-SerializableDictionaryTValueClass")]
    public class SerializableDictionaryTValueClass<TKey, TValue>
           : SerializableDictionary<TKey, TValue> where TValue : class
    {
        #region Constructors

        public SerializableDictionaryTValueClass()
            : base()
        { }

        public SerializableDictionaryTValueClass(int capacity)
            : base(capacity)
        { }

        protected SerializableDictionaryTValueClass(SerializationInfo info, StreamingContext context)
            : base (info, context)
        { }


        #endregion

        /// <summary>
        /// TValue is a reference type here, so a value stored as null is restored as a real null
        /// entry.
        /// </summary>
        protected override void _AddNull(TKey key)
        {
            base.Add(key, null);
        }
    }

    [Serializable]
    [XmlRoot("SerializableDictionaryNullableValue", Namespace = "urn:schemas-intel-com:Intel-Utilities-SerializableDictionaryNullableValue")]
    public class SerializableDictionaryNullableValue<TKey, TValue>
                : SerializableDictionary<TKey, Nullable<TValue>> where TValue : struct
    {
        #region Constructors
        public SerializableDictionaryNullableValue()
            : base()
        { }

        public SerializableDictionaryNullableValue(int capacity)
            : base(capacity)
        { }

        protected SerializableDictionaryNullableValue(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        #endregion

        /// <summary>
        /// Restores a value stored as null as a Nullable without a value.
        /// </summary>
        protected override void _AddNull(TKey key)
        {
            base.Add(key, null);
        }
    }
}
