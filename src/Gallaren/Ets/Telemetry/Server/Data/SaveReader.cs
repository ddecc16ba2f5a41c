/*
 * Reads the save in one pass, keeping only keys some path names and only the first unit of each
 * starting name, and files every kept unit under its id. A Walker then answers each path by
 * following reference values through that id table and reading the final keys. Values are counted
 * against MaxValues across the whole reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Data
{
	/// <summary>
	/// Pulls the values named by paths out of a game's decrypted save file. One save is read once,
	/// however many paths follow it.
	/// </summary>
	public static class SaveReader
	{
		/// <summary>An array index at or past this - as a damaged file may hold - is appended rather than padded up to.</summary>
		private const int MaxArrayItems = 1048576;

		/// <summary>No answer gets past this many values - the reply, not the save, is what it bounds.</summary>
		private const int MaxValues = 100000;

		/// <summary>One unit's plain values and arrays, kept apart.</summary>
		private class Unit
		{
			public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
			public readonly Dictionary<string, List<string>> Arrays = new Dictionary<string, List<string>>();
		}

		/// <summary>Reads the named paths' values out of a decrypted save.</summary>
		public static JObject Read(TextReader reader, IReadOnlyCollection<SavePath> paths)
		{
			// The keys from all paths are pooled, so a unit keeps any key any path names, not only
			// the keys of its own path.
			var keys = new HashSet<string>(paths.SelectMany(p => p.Steps.Concat(p.Keys)));
			var units = new HashSet<string>(paths.Select(p => p.Unit));
			var byId = new Dictionary<string, Unit>();
			// Unit names already taken, so a later unit with the same name is not used as a start.
			var starts = new Dictionary<string, Unit>();
			Unit unit = null;
			string id = null;
			var inUnit = false;
			var closed = false;
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (line == "}")
				{
					// A lone "}" outside a unit is the file's closing brace; one inside a unit
					// ends that unit.
					closed |= !inUnit;
					inUnit = false;
					unit = null;
				}
				else if (!inUnit)
				{
					// A unit's opening line - "name : id {".
					var split = line.IndexOf(" : ", StringComparison.Ordinal);
					if (split > 0 && line.EndsWith(" {", StringComparison.Ordinal))
					{
						inUnit = true;
						// For "truck : t1 {" the split is at 5, and the id is "t1", the text
						// between " : " and " {".
						id = line.Substring(split + 3, line.Length - split - 5);
						var unitName = line.Substring(0, split);
						if (units.Contains(unitName) && !starts.ContainsKey(unitName))
							starts[unitName] = byId[id] = unit = new Unit();
					}
				}
				else if (line.Length >= 2 && line[0] == ' ')
				{
					// A key a path names - a plain value, or an array item.
					var value = line.IndexOf(": ", StringComparison.Ordinal);
					// With no colon and space, or nothing before them, the line holds no key and
					// is skipped.
					if (value <= 1)
						continue;
					var key = line.Substring(1, value - 1);
					var bracket = key.IndexOf('[');
					// Array items such as "parts[2]" are filed under "parts".
					var lead = bracket < 0 ? key : key.Substring(0, bracket);
					if (!keys.Contains(lead))
						continue;
					// A unit no path starts at is still kept by its id, for references to reach.
					if (unit == null)
						byId[id] = unit = new Unit();
					var raw = line.Substring(value + 2).Trim();
					if (bracket < 0)
						unit.Values[key] = raw;
					else
					{
						if (!unit.Arrays.TryGetValue(lead, out var values))
							unit.Arrays[lead] = values = new List<string>();
						// An index from 0 to MaxArrayItems - 1 lands in place and gaps are padded
						// with nulls, so "parts[2]" in an empty list gives null, null, value;
						// "parts[]" or a bad index is appended.
						if (key.EndsWith("]") && int.TryParse(key.Substring(bracket + 1, key.Length - bracket - 2), out var at) && at >= 0 && at < MaxArrayItems)
						{
							while (values.Count <= at)
								values.Add(null);
							values[at] = raw;
						}
						else
							values.Add(raw);
					}
				}
			}
			// Without the file's own closing brace the save was cut short.
			if (!closed)
				throw new InvalidDataException("The save ends before its closing brace");
			// One walker serves every path, so MaxValues bounds the reply as a whole.
			var walker = new Walker { Units = byId };
			var result = new JObject();
			foreach (var path in paths)
				result[path.Text] = starts.TryGetValue(path.Unit, out var start) ? walker.Walk(start, path, 0) : JValue.CreateNull();
			return result;
		}

		/// <summary>Follows a path's references, then reads the keys of the unit it ends at.</summary>
		private class Walker
		{
			public Dictionary<string, Unit> Units;
			private int _values;

			public JToken Walk(Unit unit, SavePath path, int step)
			{
				if (step == path.Steps.Length)
				{
					if (path.Keys.Length == 1)
						return ValueOf(unit, path.Keys[0]);
					var values = new JObject();
					foreach (var key in path.Keys)
						values[key] = ValueOf(unit, key);
					return values;
				}
				// The step's value is the id, or list of ids, of the next unit.
				return Follow(ValueOf(unit, path.Steps[step]), path, step + 1);
			}

			private JToken Follow(JToken ids, SavePath path, int step)
			{
				// A list of references is followed item by item; items that are no reference stay null.
				if (ids is JArray list)
					return new JArray(list.Select(item => Follow(item, path, step)));
				var key = ids.Type == JTokenType.String ? (string)ids : null;
				// Non-string values and ids with no kept unit give null; a unit holding none of
				// the named keys is never stored, so a reference to it also gives null.
				return key == null || !Units.TryGetValue(key, out var target) ? JValue.CreateNull() : Walk(target, path, step);
			}

			private JToken ValueOf(Unit unit, string key)
			{
				// When a unit has both "parts" and "parts[0]", the array is returned.
				if (unit.Arrays.TryGetValue(key, out var items))
				{
					Count(items.Count);
					return new JArray(items.Select(Raw));
				}
				// A missing key still counts as one value.
				Count(1);
				return unit.Values.TryGetValue(key, out var value) ? Raw(value) : JValue.CreateNull();
			}

			private void Count(int values)
			{
				_values += values;
				// Throws rather than truncating, so the whole Read fails.
				if (_values > MaxValues)
					throw new InvalidDataException("The paths reach more than " + MaxValues + " values");
			}
		}

		/// <summary>A value as the game wrote it - "null" among them, which is none.</summary>
		private static JToken Raw(string value)
		{
			// Null padding left in arrays also comes out as JSON null.
			return value != null && value != "null" ? new JValue(value) : JValue.CreateNull();
		}
	}
}
