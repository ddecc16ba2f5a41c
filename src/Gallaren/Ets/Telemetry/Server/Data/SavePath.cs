/*
 * Turns path text into a starting unit, the reference keys to follow from it and the keys read at
 * the end, which SaveReader walks through a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Gallaren.Ets.Telemetry.Server.Data
{
	/// <summary>One part of a game's data to read from its save file - chained from a unit to the ones it points at.</summary>
	public class SavePath
	{
		/// <summary>At most this many paths of a list are read.</summary>
		private const int MaxPaths = 32;
		/// <summary>
		/// A unit name, a dot, up to eight names joined by '&gt;', then up to fifteen more keys
		/// after commas on the last name only; anything else fails, spaces included.
		/// </summary>
		private static readonly Regex Syntax = new Regex(@"^(\w+)\.(\w+(?:>\w+){0,7}(?:,\w+){0,15})$", RegexOptions.Compiled);

		/// <summary>The path as written.</summary>
		public string Text { get; private set; }

		/// <summary>The unit the walk starts at.</summary>
		public string Unit { get; private set; }

		/// <summary>The references it follows, nearest the start first.</summary>
		public string[] Steps { get; private set; }

		/// <summary>What is read at the end - one is a plain value, several a unit's values keyed by name.</summary>
		public string[] Keys { get; private set; }

		public static SavePath Parse(string text)
		{
			var match = Syntax.Match(text ?? "");
			if (!match.Success)
				return null;
			// Every hop but the last is a reference; "vehicle>engine>power,wear" gives the steps
			// vehicle and engine and the keys power and wear.
			var hops = match.Groups[2].Value.Split('>');
			return new SavePath
			{
				Text = text,
				Unit = match.Groups[1].Value,
				Steps = hops.Take(hops.Length - 1).ToArray(),
				Keys = hops.Last().Split(','),
			};
		}

		/// <summary>Every path of a ";" separated list - ignoring those that do not parse.</summary>
		public static List<SavePath> ParseList(string text)
		{
			// Null reads as empty; pieces are trimmed and unparsable ones dropped before the first
			// MaxPaths are taken, so a bad piece uses up no slot.
			return (text ?? "").Split(';').Select(p => Parse(p.Trim())).Where(p => p != null).Take(MaxPaths).ToList();
		}
	}
}
