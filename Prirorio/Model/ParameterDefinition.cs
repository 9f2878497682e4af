/*
 * Parameter definitions form a tree. Nodes whose runtime type is exactly DeviceParameterDefinition
 * act as groups: Find, FindBySemantic, FindByTitle and the enumeration methods skip them but still
 * search their children. Each subclass supplies a default value and string parsing, and a failed
 * TryParse still outputs that default. DeviceParameters stores values in a dictionary keyed by
 * parameter id and resolves semantic ids through its Definition tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Prirorio.Model
{
	public class BoolDeviceParameterDefinition : DeviceParameterDefinition
	{
		public BoolDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// bool.TryParse matches "true" and "false" regardless of case. Other text such as "yes"
		/// leaves the default false and returns false.
		/// </summary>
		public override bool TryParse(string str, out object value)
		{
			value = GetDefaultValue();
			var result = bool.TryParse(str, out var x);
			if (result)
				value = x;
			return result;
		}

		public override object GetDefaultValue() => false;
	}
	public class StringDeviceParameterDefinition : DeviceParameterDefinition
	{
		public StringDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// Accepts any input, including null, and always succeeds.
		/// </summary>
		public override bool TryParse(string str, out object value)
		{
			value = str;
			return true;
		}
	}
	public class ButtonDeviceParameterDefinition : DeviceParameterDefinition
	{
		public ButtonDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// Button-style definitions keep the base TryParse, so parsing always fails and outputs -1.
		/// </summary>
		public override object GetDefaultValue() => -1;
	}
	public class UpDownButtonDeviceParameterDefinition : DeviceParameterDefinition
	{
		public UpDownButtonDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		public override object GetDefaultValue() => -1;
	}
	public class MacDeviceParameterDefinition : DeviceParameterDefinition
	{
		public MacDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// Also keeps the base TryParse, so parsing always fails and outputs 0L.
		/// </summary>
		public override object GetDefaultValue() => 0L;
	}
	public class IpDeviceParameterDefinition : DeviceParameterDefinition
	{
		public IpDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		public override object GetDefaultValue() => IPAddress.None;
	}
	public class SmallRWStringDeviceParameterDefinition : DeviceParameterDefinition
	{
		public SmallRWStringDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// Same pass-through parsing as StringDeviceParameterDefinition.
		/// </summary>
		public override bool TryParse(string str, out object value)
		{
			value = str;
			return true;
		}
	}

	public class IntegerDeviceParameterDefinition : DeviceParameterDefinition
	{
		public IntegerDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		/// <summary>
		/// Shown and edited in hexadecimal.
		/// </summary>
		public bool IsHex { get; set; }
		public override object GetDefaultValue() => 0L;
		public override bool TryParse(string str, out object value)
		{
			// With IsHex set, "ff" parses to 255, while "0xff" fails because HexNumber allows no
			// prefix. Otherwise "-12" parses to -12. Parsing uses the invariant culture regardless
			// of the machine's locale.
			var result = long.TryParse(str, IsHex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out var x);
			value = result ? x : GetDefaultValue();
			return result;
		}
	}
	public class FloatDeviceParameterDefinition : DeviceParameterDefinition
	{
		public FloatDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore) : base(id, title, tooltip, isHardCore) { }
		public override object GetDefaultValue() => 0.0;
		public override bool TryParse(string str, out object value)
		{
			// NumberStyles.Float allows a sign, a decimal point and an exponent, so "1.5e3" parses
			// to 1500.0. "1,5" fails and outputs 0.0.
			var result = double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var x);
			value = result ? x : GetDefaultValue();
			return result;
		}
	}
	public class DeviceParameterEnumValue
	{
		public long Id { get; }
		public string Title { get; }

		public DeviceParameterEnumValue(long id, string title)
		{
			Id = id;
			Title = title;
		}

		/// <summary>
		/// What a read-only view shows.
		/// </summary>
		public override string ToString() => Title;
	}

	public class EnumDeviceParameterDefinition : DeviceParameterDefinition
	{
		public List<DeviceParameterEnumValue> Values { get; } = new List<DeviceParameterEnumValue>();
		public EnumDeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore)
			: base(id, title, tooltip, isHardCore) { }

		/// <summary>
		/// The base check already guarantees the same runtime type, so the cast is valid. Values
		/// are compared pairwise in order, so the same entries in a different order are not equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!base.Equals(obj))
				return false;
			var d = (EnumDeviceParameterDefinition)obj;
			if (Values.Count != d.Values.Count)
				return false;
			for (var i = 0; i < d.Values.Count; i++)
			{
				if (Values[i].Id != d.Values[i].Id ||
					Values[i].Title != d.Values[i].Title)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the first entry's Id as a long, or the int -1 when Values is empty.
		/// </summary>
		public override object GetDefaultValue()
		{
			var def = Values.FirstOrDefault();
			if (def == null)
				return -1;
			return def.Id;
		}

		public override bool TryParse(string str, out object value)
		{
			// Matches the title exactly and case-sensitively; with duplicate titles the first
			// wins. The output is the entry's Id, not the entry itself.
			var v = Values.FirstOrDefault(x => x.Title == str);
			if (v == null)
			{
				value = GetDefaultValue();
				return false;
			}
			value = v.Id;
			return true;
		}

		/// <summary>
		/// Accepts an enum entry (outputs its Id) or anything Convert.ChangeType can turn into a
		/// long. For example, "3" gives 3 and 2.6 rounds to 3. A null or unconvertible value is
		/// caught and returns false with a null output.
		/// </summary>
		public override bool CoerceValue(object value, out object newValue)
		{
			if (value is DeviceParameterEnumValue)
			{
				newValue = ((DeviceParameterEnumValue)value).Id;
				return true;
			}

			try
			{
				newValue = (long)Convert.ChangeType(value, typeof(long));
				return true;
			}
			catch
			{
				newValue = null;
				return false;
			}
		}
	}

	[DebuggerDisplay("Id = {Id}, Title = {Title}")]
	public class DeviceParameterDefinition
	{
		public int Id { get; }

		public string Title { get; }

		public int SemanticId { get; set; }

		public string Tooltip { get; }

		public bool IsHardCore { get; }

		public bool IsReadOnly { get; set; }

		public bool ExpandByDefault { get; set; }

		public bool IsPrivate { get; set; }

		public bool Hide { get; set; }

		public List<DeviceParameterDefinition> Children { get; } = new List<DeviceParameterDefinition>();

		public DeviceParameterDefinition(int id, string title, string tooltip, bool isHardCore)
		{
			Id = id;
			Title = title;
			Tooltip = tooltip;
			IsHardCore = isHardCore;
		}

		/// <summary>
		/// Depth-first and pre-order; the first match wins. Group nodes never match, even when
		/// their Id equals the one searched for.
		/// </summary>
		public DeviceParameterDefinition Find(int id)
		{
			if (Id == id && GetType() != typeof(DeviceParameterDefinition))
				return this;
			foreach (var x in Children)
			{
				var v = x.Find(id);
				if (v != null)
					return v;
			}

			return null;
		}

		public void Replace(DeviceParameterDefinition def)
		{
			Replace(null, def);
		}

		/// <summary>
		/// Unlike Find, any node type can match. Only the first match is swapped, together with its
		/// whole subtree. When the match is the node Replace was called on, there is no parent, so
		/// nothing is swapped.
		/// </summary>
		private bool Replace(DeviceParameterDefinition parent, DeviceParameterDefinition def)
		{
			if (Id == def.Id)
			{
				if (parent == null)
					return true;
				var i = parent.Children.IndexOf(this);
				// The call returns true right after the swap, so the parent's foreach over this
				// list stops without advancing past the change.
				parent.Children[i] = def;
				return true;
			}

			foreach (var x in Children)
			{
				if (x.Replace(this, def))
					return true;
			}

			return false;
		}

		/// <summary>
		/// SemanticId defaults to 0, so searching for 0 returns the first typed node that has no
		/// semantic id set.
		/// </summary>
		public DeviceParameterDefinition FindBySemantic(int id)
		{
			if (SemanticId == id && GetType() != typeof(DeviceParameterDefinition))
				return this;
			foreach (var x in Children)
			{
				var v = x.FindBySemantic(id);
				if (v != null)
					return v;
			}

			return null;
		}

		public DeviceParameterDefinition FindByTitle(string title)
		{
			if (Title == title && GetType() != typeof(DeviceParameterDefinition))
				return this;
			foreach (var x in Children)
			{
				var v = x.FindByTitle(title);
				if (v != null)
					return v;
			}

			return null;
		}

		public virtual object GetDefaultValue()
		{
			return null;
		}

		public virtual bool CoerceValue(object value, out object newValue)
		{
			newValue = value;
			return true;
		}

		public virtual bool TryParse(string str, out Object value)
		{
			value = GetDefaultValue();
			return false;
		}

		/// <summary>
		/// Ids of typed nodes in pre-order, filtered by the optional predicate.
		/// </summary>
		public int[] EnumerateIds(Predicate<DeviceParameterDefinition> where = null)
		{
			var definitions = new List<DeviceParameterDefinition>();
			EnumerateDefinitions(definitions, where);
			return definitions.Select(x => x.Id).ToArray();
		}

		public DeviceParameterDefinition[] EnumerateDefinitions(Predicate<DeviceParameterDefinition> where = null)
		{
			var definitions = new List<DeviceParameterDefinition>();
			EnumerateDefinitions(definitions, where);
			return definitions.ToArray();
		}

		/// <summary>
		/// The predicate is applied only to typed nodes; group nodes are never added, but their
		/// children are always walked.
		/// </summary>
		private void EnumerateDefinitions(List<DeviceParameterDefinition> definitions, Predicate<DeviceParameterDefinition> where)
		{
			if (GetType() != typeof(DeviceParameterDefinition))
			{
				if (@where == null || @where(this))
					definitions.Add(this);
			}
			foreach (var x in Children)
			{
				x.EnumerateDefinitions(definitions, where);
			}
		}

		/// <summary>
		/// Hashes only Ids and child counts in pre-order, so this stays consistent with Equals. A
		/// leaf with Id 5 gives values [5, 0] and hash (17*31+5)*31+0 = 16492.
		/// </summary>
		public override int GetHashCode()
		{
			var values = new List<int>();
			CollectHashData(values);
			unchecked
			{
				var hash = 17;
				foreach (var v in values)
				{
					hash = hash * 31 + v;
				}

				return hash;
			}
		}

		private void CollectHashData(List<int> values)
		{
			values.Add(Id);
			values.Add(Children.Count);

			foreach (var child in Children)
			{
				child.CollectHashData(values);
			}
		}

		/// <summary>
		/// Requires the same runtime type and compares Id, Title, IsHardCore, IsReadOnly and the
		/// children, recursively and in order. SemanticId, Tooltip and the visibility flags are not
		/// compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (obj.GetType() != GetType())
				return false;
			var d = (DeviceParameterDefinition)obj;
			if (d.Id != Id ||
				d.Title != Title ||
				d.IsHardCore != IsHardCore ||
				d.IsReadOnly != IsReadOnly)
				return false;
			if (Children.Count != d.Children.Count)
				return false;
			for (var i = 0; i < Children.Count; i++)
			{
				if (!d.Children[i].Equals(Children[i]))
					return false;
			}
			return true;
		}
	}

	public abstract class DeviceParameters : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, object>>
	{
		private readonly System.Collections.Generic.Dictionary<int, object> _values = new System.Collections.Generic.Dictionary<int, object>();
		public readonly DeviceParameterDefinition Definition;

		protected DeviceParameters(DeviceParameterDefinition definition)
		{
			Definition = definition;
		}

		public object this[int id]
		{
			get
			{
				// Throws KeyNotFoundException for an id that has no stored value; TryGetValue and
				// GetValue handle missing ids instead.
				return _values[id];
			}
			set
			{
				_values[id] = value;
			}
		}

		public bool TryGetValue(int id, out object value)
		{
			return _values.TryGetValue(id, out value);
		}

		/// <summary>
		/// Returns default(T) for a missing id; otherwise the stored value is converted, so a
		/// stored long 5 read as int gives 5. A failed conversion throws.
		/// </summary>
		public T GetValue<T>(int id)
		{
			if (!TryGetValue(id, out var value))
				return default(T);
			return (T)Convert.ChangeType(value, typeof(T));
		}

		/// <summary>
		/// Does nothing when no typed definition carries this semantic id.
		/// </summary>
		public void SetBySemantic(int id, object value)
		{
			var def = Definition.FindBySemantic(id);
			if (def != null)
				
				this[def.Id] = value;
		}

		/// <summary>
		/// Returns default(T) when no definition has the semantic id or when no value is stored for
		/// it.
		/// </summary>
		public T GetValueBySemantic<T>(int id)
		{
			var def = Definition.FindBySemantic(id);
			if (def == null || !TryGetValue(def.Id, out var value))
				return default(T);
			return (T)Convert.ChangeType(value, typeof(T));
		}

		public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<int, object>> GetEnumerator()
		{
			// Yields pairs in dictionary order, not in definition-tree order.
			return _values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
