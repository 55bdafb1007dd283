/*
 * Converts boxed numbers between the built-in numeric types and TimeSpan so that values of
 * different types can be compared. It also offers generic helpers to compare arrays and
 * dictionaries, to clone or copy collections and dictionaries, to list or parse enum and parseable
 * types, and to step through an ordered list of supported values. The IComparable overload of
 * ConvertNumericIComparable finds the runtime type, unboxes to exactly that type and hands off to
 * a typed overload, which does the final cast. CompareNumericIComparable and
 * GetClosestIndexPercentageChange both rely on that path. Every copy helper returns null for null
 * input and otherwise fills a new container item by item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Collections.ObjectModel;

namespace Intel.Utilities
{
    public static class TypeHelperFunctions
    {
        /// <summary>
        /// Converts v2 to v1_type and then lets v1 compare itself against the result, so v1 must be
        /// non-null and v1_type should be v1's own runtime type. A boxed primitive's
        /// CompareTo(object) throws ArgumentException when handed another type. If v2 is null the
        /// conversion returns null, and CompareTo treats null as smaller. Example: v1 = 5 (int), v2
        /// = 5.0 (double) converts to int 5 and returns 0.
        /// </summary>
        public static int CompareNumericIComparable(Type v1_type, IComparable v1, IComparable v2)
        {
            return v1.CompareTo(TypeHelperFunctions.ConvertNumericIComparable(v1_type, (IComparable)v2));
        }

        /// <summary>
        /// Utility function to convert a float value to another type
        /// </summary>
        /// <param name="rt">The return type</param>
        /// <param name="value">The value we want to convert.</param>
        /// <returns>The converted value.</returns>
        public static IComparable ConvertNumericIComparable(Type rt, float value)
        {
            // Each branch uses an explicit C# cast, so converting to an integer type truncates
            // toward zero, e.g. 2.7f becomes 2. Out-of-range results follow the compiler's checked
            // or unchecked setting.
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            // A TimeSpan target reads the number as a tick count, so 5.9f becomes 5 ticks.
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            // Reached only when rt is none of the ten numeric types or TimeSpan, for example an
            // enum type, decimal or string.
            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// Same target list and cast rules as the float overload; a double above long.MaxValue
        /// cannot be represented as ticks for TimeSpan.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, double value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// Unlike the float overload, this one takes a signed source, so a negative value cast to
        /// byte, ushort, uint or ulong wraps unless overflow checking is enabled. For example, -1
        /// becomes 255 as a byte.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, sbyte value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// Widening from byte to every signed or wider type keeps the value, and only the sbyte
        /// target can change it: 200 becomes -56 when unchecked.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, byte value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// short to sbyte or byte keeps only the low 8 bits when unchecked, e.g. 300 becomes 44.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, short value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// ushort values above 32767 change sign when cast to short.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, ushort value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// The Boolean path of the IComparable overload also lands here, with 1 or 0.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, int value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// uint values above int.MaxValue change sign when cast to int; float may round large
        /// values.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, uint value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// TimeSpan values reach this overload through their Ticks, so TimeSpan to long returns the
        /// raw tick count.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, long value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            throw new InvalidCastException("Unable to convert a from " + value.GetType().FullName + " to a " + rt.FullName);
        }

        /// <summary>
        /// ulong values above long.MaxValue turn negative when cast to long, and so when used as
        /// TimeSpan ticks.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, ulong value)
        {
            if (rt == typeof(float))
                return (float)value;
            if (rt == typeof(double))
                return (double)value;
            if (rt == typeof(sbyte))
                return (sbyte)value;
            if (rt == typeof(byte))
                return (byte)value;
            if (rt == typeof(short))
                return (short)value;
            if (rt == typeof(ushort))
                return (ushort)value;
            if (rt == typeof(int))
                return (int)value;
            if (rt == typeof(uint))
                return (uint)value;
            if (rt == typeof(long))
                return (long)value;
            if (rt == typeof(ulong))
                return (ulong)value;
            if (rt == typeof(TimeSpan))
                return TimeSpan.FromTicks((long)value);

            // The message text differs from the other overloads, but the exception type and the
            // failing case are the same.
            throw new InvalidCastException("Unable to copy value because " + value.GetType().ToString() + " cannot be unboxed and cast to " + rt.FullName);
        }

        /// <summary>
        /// Entry point for boxed values. The value is unboxed to its exact runtime type, because
        /// unboxing a boxed int as a long throws. The typed overload is then picked by that type.
        /// Null passes through as null.
        /// </summary>
        public static IComparable ConvertNumericIComparable(Type rt, IComparable value)
        {
            if (value == null)
                return null;

            Type vt = value.GetType();
            // Same type returns the original instance without conversion.
            if (vt == rt)
                return value;

            // A boxed enum may be unboxed as its underlying integral type, so the value is then
            // handled as that number. An enum target is replaced by the source's underlying type,
            // not by rt's own underlying type. A non-enum source with an enum target reaches a
            // typed overload, which throws.
            if (vt.IsEnum)
            {
                vt = Enum.GetUnderlyingType(vt);
                if (rt.IsEnum)
                    rt = vt;
            }

            if (vt == typeof(float))
                return ConvertNumericIComparable(rt, (float)value);
            if (vt == typeof(double))
                return ConvertNumericIComparable(rt, (double)value);
            if (vt == typeof(sbyte))
                return ConvertNumericIComparable(rt, (sbyte)value);
            if (vt == typeof(byte))
                return ConvertNumericIComparable(rt, (byte)value);
            if (vt == typeof(short))
                return ConvertNumericIComparable(rt, (short)value);
            if (vt == typeof(ushort))
                return ConvertNumericIComparable(rt, (ushort)value);
            if (vt == typeof(int))
                return ConvertNumericIComparable(rt, (int)value);
            if (vt == typeof(uint))
                return ConvertNumericIComparable(rt, (uint)value);
            if (vt == typeof(long))
                return ConvertNumericIComparable(rt, (long)value);
            if (vt == typeof(ulong))
                return ConvertNumericIComparable(rt, (ulong)value);
            // TimeSpan is reduced to its tick count and sent through the long overload.
            if (vt == typeof(TimeSpan))
                return ConvertNumericIComparable(rt, ((TimeSpan)value).Ticks);
            // true maps to 1 and false to 0 via the int overload, so converting true to double
            // gives 1.0.
            if (vt == typeof(Boolean))
                return ConvertNumericIComparable(rt, (Boolean)value ? 1 : 0);

            // Any other source type, such as decimal or string, is turned into text by its own
            // ToString. That text is then parsed into rt with invariant culture.
            // Convert.ChangeType throws for text it cannot parse or for targets it cannot produce.
            return(IComparable)Convert.ChangeType(value.ToString(), rt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Equal only when the lengths match and each pair at the same index compares as 0. Two
        /// empty arrays are equal. Null arrays or a null element in array1 throw.
        /// </summary>
        public static bool CompareArrays<T>(T[] array1, T[] array2) where T : IComparable
        {
            if (array1.Length != array2.Length)
                return false;

            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i].CompareTo(array2[i]) != 0)
                    return false;
            }
            return true;
        }

        public static bool CompareDictionaries<KT, VT>(IDictionary<KT, VT> d1, IDictionary<KT, VT> d2) where VT : IComparable
        {
            // With equal counts and every d1 key found in d2, the key sets match, provided d2's
            // lookup agrees with d1's keys. Only the values are compared with CompareTo.
            if (d1.Count != d2.Count)
                return false;

            foreach (KT key in d1.Keys)
            {
                if (!d2.ContainsKey(key))
                    return false;

                if (d1[key].CompareTo(d2[key]) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Deep copies each item through ICloneable.Clone into a list presized to the input count.
        /// Null input returns null, not an empty list. The cast throws InvalidCastException if
        /// Clone returns an object that is not a T.
        /// </summary>
        public static List<T> CloneCollection<T>(ICollection<T> list) where T : ICloneable
        {
            List<T> new_list = null;

            if (list != null)
            {
                new_list = new List<T>(list.Count);
                foreach (T item in list)
                {
                    new_list.Add((T)item.Clone());
                }
            }
            return new_list;
        }

        /// <summary>
        /// Same as the single-type clone, but each clone is cast to the base type RT. The LT : RT
        /// constraint covers the item type, yet the clone itself must also be an RT.
        /// </summary>
        public static List<RT> CloneCollection<RT, LT>(ICollection<LT> list) where LT : ICloneable, RT
        {
            List<RT> new_list = null;

            if (list != null)
            {
                new_list = new List<RT>(list.Count);
                foreach (LT item in list)
                {
                    new_list.Add((RT)item.Clone());
                }
            }
            return new_list;
        }

        /// <summary>
        /// Shallow copy: the new list holds the same references as the input, so reference items
        /// are shared while value-type items are copied.
        /// </summary>
        public static List<RT> CopyCollection<RT, LT>(ICollection<LT> list) where LT : RT
        {
            List<RT> new_list = null;

            if (list != null)
            {
                new_list = new List<RT>(list.Count);
                foreach (LT item in list)
                {
                    new_list.Add(item);
                }
            }
            return new_list;
        }

        /// <summary>
        /// Keys are shared and values are cloned. The new dictionary comes from RT's parameterless
        /// constructor, so it uses that type's default key comparer instead of the source's. Add
        /// throws ArgumentException if two source keys are equal under that comparer.
        /// </summary>
        public static RT CopyDictionaryCloneableValues<RT, KT, VT>(IDictionary<KT, VT> dictionary) where RT : Dictionary<KT, VT>, new() where VT : ICloneable
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    // Each key is looked up again in the source to fetch its value before cloning.
                    new_dict.Add(key, (VT)dictionary[key].Clone());
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Both keys and values are structs, so adding them copies each value. Reference fields
        /// inside those structs are still shared.
        /// </summary>
        public static RT CopyDictionary<RT, KT, VT>(IDictionary<KT, VT> dictionary) where RT : Dictionary<KT, VT>, new() where KT : struct where VT : struct
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    new_dict.Add(key, dictionary[key]);
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Copies entries without cloning, so reference-type values end up shared between the two
        /// dictionaries.
        /// </summary>
        public static RT CopyDictionaryByRef<RT, KT, VT>(IDictionary<KT, VT> dictionary) where RT : Dictionary<KT, VT>, new()
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    new_dict.Add(key, dictionary[key]);
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Like the other by-reference copy, but each source value is cast up to the destination
        /// value type DVT. SVT : DVT guarantees the cast succeeds.
        /// </summary>
        public static RT CopyDictionaryByRef<RT, KT, DVT, SVT>(IDictionary<KT, SVT> dictionary) where RT : Dictionary<KT, DVT>, new() where SVT : DVT
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    new_dict.Add(key, (DVT)dictionary[key]);
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Both keys and values are cast to the destination's base types. The key cast can change
        /// how the default comparer of RT treats keys.
        /// </summary>
        public static RT CopyDictionaryByRef<RT, DKT, SKT, DVT, SVT>(IDictionary<SKT, SVT> dictionary) where RT : Dictionary<DKT, DVT>, new() where SKT : DKT where SVT : DVT
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (SKT key in dictionary.Keys)
                {
                    new_dict.Add((DKT)key, (DVT)dictionary[key]);
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Only the keys are cloned; values are shared. A cloned key must hash and compare like the
        /// original or lookups will miss it.
        /// </summary>
        public static RT CopyDictionaryCloneableKeys<RT, KT, VT>(IDictionary<KT, VT> dictionary) where RT : Dictionary<KT, VT>, new() where KT : ICloneable
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    new_dict.Add((KT)key.Clone(), dictionary[key]);
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Clones both halves of every entry. Clone results that are not KT or VT throw
        /// InvalidCastException on the casts.
        /// </summary>
        public static RT CopyDictionaryCloneableKeysValues<RT, KT, VT>(IDictionary<KT, VT> dictionary) where RT : Dictionary<KT, VT>, new() where KT : ICloneable where VT : ICloneable
        {
            RT new_dict = null;

            if (dictionary != null)
            {
                new_dict = new RT();
                foreach (KT key in dictionary.Keys)
                {
                    new_dict.Add((KT)key.Clone(), (VT)dictionary[key].Clone());
                }
            }
            return new_dict;
        }

        /// <summary>
        /// Enum.GetValues returns a T[] for an enum T, so the cast holds. Values come in ascending
        /// order of their underlying numbers. Non-enum T throws InvalidCastException.
        /// </summary>
        public static List<T> GetList<T>()
        {
            if (typeof(T).IsEnum)
            {
                return new List<T>((T[])Enum.GetValues(typeof(T)));
            }
            throw new InvalidCastException("T is not an Enum");
        }

        /// <summary>
        /// Enum types use case-sensitive Enum.Parse, which also accepts numeric text. Any other
        /// type is searched by reflection among its public methods for a static one named Parse
        /// that returns T.
        /// </summary>
        public static T Parse<T>(string value)
        {
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), value);
            }
            foreach (MethodInfo method in typeof(T).GetMethods())
            {
                if (method.IsStatic && method.IsPublic && method.Name == "Parse" && method.ReturnType == typeof(T))
                {
                    // Invoke passes exactly one argument, so the selected Parse must take a single
                    // string. Exceptions thrown inside Parse arrive wrapped in
                    // TargetInvocationException.
                    Object o = method.Invoke(null, new object[] { value });
                    return (T)o;
                }
            }
            // Reached when T has no public static Parse returning T.
            throw new ArgumentException("Typeparam<T> does not implement a public T static Parse(string) method");
        }

        /// <summary>
        /// Starting at index i, steps through supported_values in the direction that moves toward v
        /// * (1 + percentage_change). It returns the last index whose value does not pass that
        /// limit. Elements must be numeric or TimeSpan so they convert to double. Example:
        /// ascending [100, 200, 300, 400], i = 1, change 0.5 gives limit 300 and returns 2. Change
        /// -0.5 gives limit 100 and returns 0.
        /// </summary>
        public static int GetClosestIndexPercentageChange(ReadOnlyCollection<IComparable> supported_values, int i, double percentage_change)
        {
            int closest_index = i;
            // The start value is converted to double so mixed numeric element types can be
            // measured against the limit.
            double v = (double)TypeHelperFunctions.ConvertNumericIComparable(typeof(double), supported_values[i]);
            // A zero change makes limit equal v, so neither branch runs and i is returned.
            double limit = v + v * percentage_change;
            double cv;

            // Determine 'direction' of supported frequencies
            bool direction_is_descending = false;
            // The flag is set when the first element is smaller than the second, using the
            // elements' own CompareTo. A list with one element leaves it false.
            if (supported_values.Count > 1)
            {
                direction_is_descending = (supported_values[0].CompareTo(supported_values[1]) < 0);
            }
                  
            // move one index at a time to find the next lookup value that is (roughly) a specified percentage over 'i'
            if (v > limit)
            {
                // decreasing 
                if (direction_is_descending)
                {
                    // With the flag set, smaller values sit at lower indexes, so a falling limit
                    // walks down from i. It stops at the first value below the limit.
                    for (int ii = i; ii >= 0; ii--)
                    {
                        cv = (double)TypeHelperFunctions.ConvertNumericIComparable(typeof(double), supported_values[ii]);
                        if (cv < limit)
                            break;
                        closest_index = ii;
                    }
                }
                else
                {
                    // Without the flag, a falling limit walks upward, stopping at the first value
                    // below the limit.
                    for (int ii = i; ii < supported_values.Count; ii++)
                    {
                        cv = (double)TypeHelperFunctions.ConvertNumericIComparable(typeof(double), supported_values[ii]);
                        if (cv < limit)
                            break;
                        closest_index = ii;
                    }
                }
            }
            else if (v < limit)
            {
                // increasing
                if (direction_is_descending)
                {
                    // A rising limit with the flag set walks upward. A value exactly equal to the
                    // limit is still accepted as the result.
                    for (int ii = i; ii < supported_values.Count; ii++)
                    {
                        cv = (double)TypeHelperFunctions.ConvertNumericIComparable(typeof(double), supported_values[ii]);
                        if (cv > limit)
                            break;
                        closest_index = ii;
                    }                    
                }
                else
                {
                    // A rising limit without the flag walks down toward index 0.
                    for (int ii = i; ii >= 0; ii--)
                    {
                        cv = (double)TypeHelperFunctions.ConvertNumericIComparable(typeof(double), supported_values[ii]);
                        if (cv > limit)
                            break;
                        closest_index = ii;
                    }
                }
            }

            // When the loop's first step already passes the limit, closest_index stays i.
            return closest_index;
        }
    }
}
