using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVATIA.DSP.Web
{
	/// <summary>
	/// A JSON object or array that Settings walks through dynamic calls. Reading a member gives a
	/// DynamicJson for objects and arrays and the plain value otherwise; all wrappers of one tree
	/// share it, so changes made through a child show in the parent.
	/// </summary>
	public class DynamicJson
	{
		readonly JContainer _token;

		public DynamicJson() : this(new JObject()) { }

		DynamicJson(JContainer token)
		{
			_token = token;
		}

		/// <summary>
		/// Objects and arrays come back as DynamicJson, anything else as its plain value.
		/// </summary>
		public static dynamic Parse(string json)
		{
			return Wrap(JToken.Parse(json));
		}

		static object Wrap(JToken token)
		{
			if (token == null) return null;
			var container = token as JContainer;
			if (container != null) return new DynamicJson(container);
			return ((JValue)token).Value;
		}

		static JToken Unwrap(object value)
		{
			var json = value as DynamicJson;
			if (json != null) return json._token;
			return value == null ? JValue.CreateNull() : JToken.FromObject(value);
		}

		public object this[string name]
		{
			get
			{
				var obj = _token as JObject;
				return obj == null ? null : Wrap(obj[name]);
			}
			set
			{
				((JObject)_token)[name] = Unwrap(value);
			}
		}

		public bool IsDefined(string name)
		{
			var obj = _token as JObject;
			return obj != null && obj.ContainsKey(name);
		}

		public string GetFirstName()
		{
			var obj = _token as JObject;
			return obj == null ? null : obj.Properties().Select(p => p.Name).FirstOrDefault();
		}

		/// <summary>
		/// Into an array the value is appended; into an object, the value's members are set.
		/// </summary>
		public void Add(object value)
		{
			var array = _token as JArray;
			if (array != null)
			{
				array.Add(Unwrap(value));
				return;
			}
			foreach (var p in ((JObject)Unwrap(value)).Properties().ToList())
				((JObject)_token)[p.Name] = p.Value;
		}

		/// <summary>
		/// The contents become those of value.
		/// </summary>
		public void Replace(object value)
		{
			var items = ((JContainer)Unwrap(value)).Children().ToList();
			_token.RemoveAll();
			foreach (var item in items)
				_token.Add(item);
		}

		public void Delete(string name)
		{
			var obj = _token as JObject;
			if (obj != null) obj.Remove(name);
		}

		/// <summary>
		/// Plain dictionaries (objects) and lists (arrays) all the way down.
		/// </summary>
		public object ToDictionary()
		{
			return ToPlain(_token);
		}

		static object ToPlain(JToken token)
		{
			var obj = token as JObject;
			if (obj != null) return obj.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
			var array = token as JArray;
			if (array != null) return array.Select(ToPlain).ToList();
			return ((JValue)token).Value;
		}

		public override string ToString()
		{
			return _token.ToString(Formatting.None);
		}
	}
}
