/*
 * Turns WMI property values into display text using the property's CIM type and qualifiers. The
 * constructor reads the Values, ValueMap, BitVals, BitMap and Units qualifiers from a property
 * definition, for integer types only. GetDisplayString then formats a value, joining array
 * elements with commas. Integers are shown as mapped names, as the names of their set bits, or as
 * numbers with optional units; dates are shown as a short date after conversion to UTC.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.SysInfo
{
	class WmiDisplayValue
	{
		/// <summary>
		/// Each qualifier field stays null when its qualifier is absent or the type is not an
		/// integer; GetSingleValue picks its path by which fields are set.
		/// </summary>
		CimType type;
		Array vals;
		Array valmap;
		Array bitvals;
		Array bitmap;
		string units;
		public WmiDisplayValue(PropertyData prop)
		{
			if(prop == null)
			{
				throw new ArgumentNullException("prop");
			}
			this.type = prop.Type;
			switch(this.type)
			{
				case CimType.UInt8:
				case CimType.SInt8:
				case CimType.UInt16:
				case CimType.SInt16:
				case CimType.UInt32:
				case CimType.SInt32:
				case CimType.UInt64:
				case CimType.SInt64:
					foreach(QualifierData qd in prop.Qualifiers)
					{
						switch(qd.Name)
						{
							case "Values":
								this.vals = qd.Value as Array;
								break;
							case "ValueMap":
								this.valmap = qd.Value as Array;
								break;
							case "BitVals":
								this.bitvals = qd.Value as Array;
								break;
							case "BitMap":
								this.bitmap = qd.Value as Array;
								break;
							case "Units":
								this.units = qd.Value.ToString();
								break;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Arrays give one piece per element joined by ", ", and an empty array gives an empty
		/// string; a scalar goes straight to GetSingleValue.
		/// </summary>
		public string GetDisplayString(PropertyData prop)
		{
			const string DELIMITER = ", ";
			object val = prop.Value;
			Array vals = val as Array;
			if(vals != null)
			{
				StringBuilder disp = null;
				foreach(object singleValue in vals)
				{
					// disp stays null until the first element is seen, so the delimiter goes only
					// between elements.
					if(disp != null)
					{
						disp.AppendFormat("{0}{1}", DELIMITER, GetSingleValue(singleValue));
					}
					else
					{
						disp = new StringBuilder(GetSingleValue(singleValue));
					}
				}
				return disp != null ? disp.ToString() : String.Empty;
			}
			else
			{
				return GetSingleValue(val);
			}
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		string GetSingleValue(object val)
		{
			if(val == null)
			{
				return String.Empty;
			}
			string disp = null;
			switch(this.type)
			{
				case CimType.UInt8:
				case CimType.SInt8:
				case CimType.UInt16:
				case CimType.SInt16:
				case CimType.UInt32:
				case CimType.SInt32:
				case CimType.UInt64:
				case CimType.SInt64:
					// Values takes priority over BitVals, and BitVals over the plain number with
					// optional Units.
					if(this.vals != null)
					{
						if(this.valmap != null)
						{
							// ValueMap entries are compared with the value by string form, and the
							// Values entry at the same position is used; e.g. ValueMap {"1","3"}
							// with value 3 picks the second Values entry. With no match, disp
							// stays null.
							string sresult = val.ToString();
							for(int j = 0; j < this.vals.Length; j++)
							{
								string sval = this.valmap.GetValue(j).ToString();
								if(sval == sresult)
								{
									disp = this.vals.GetValue(j).ToString();
									break;
								}
							}
						}
						else
						{
							// Without ValueMap the number itself indexes Values, so 2 selects the
							// third name.
							disp = (string)this.vals.GetValue(Convert.ToInt32(val, CultureInfo.CurrentCulture));
						}
					}
					else if(this.bitvals != null)
					{
						// comp gives the mask tested for position i: the BitMap entry converted to
						// a number when BitMap is present, otherwise 1 shifted left by i.
						Func<int, uint> comp;
						uint valint = Convert.ToUInt32(val, CultureInfo.CurrentCulture);
						if(this.bitmap != null)
						{
							Logger.TraceWarn("WMI Properties with both BitMap and BitVals Qualifiers not yet supported!");
							comp = i => Convert.ToUInt32(this.bitmap.GetValue(i), CultureInfo.CurrentCulture);
						}
						else
						{
							comp = i => ((uint)1 << i);
						}
						// Collects, in order, the names whose mask overlaps the value; e.g. 5 with
						// shift masks selects the first and third names, joined with a comma, and
						// a value with no matching bits gives an empty string.
						var vals = from i in Enumerable.Range(0, this.bitvals.Length)
											where (comp(i) & valint) != (uint)0
											select this.bitvals.GetValue(i).ToString();
						disp = vals.Skip(1).Aggregate(
							vals.FirstOrDefault() ?? String.Empty,
							(o, n) => string.Format(CultureInfo.CurrentCulture, "{0}, {1}", o, n));
					}
					else
					{
						if(this.units != null)
						{
							disp = string.Format(CultureInfo.CurrentCulture, "{0} {1}", val.ToString(), this.units);
						}
						else
						{
							disp = val.ToString();
						}
					}
					break;

				case CimType.DateTime:
					// Parses the WMI datetime string, converts it to UTC and keeps only the date,
					// formatted as the current culture's short date.
					DateTime dt = ManagementDateTimeConverter.ToDateTime(val.ToString());
					dt = dt.ToUniversalTime();
					disp = dt.Date.ToShortDateString();
					break;

				default:
					// Strings and other non-integer types are shown through ToString.
					disp = val.ToString();
					break;
			}
			return disp;
		}
	}
}
