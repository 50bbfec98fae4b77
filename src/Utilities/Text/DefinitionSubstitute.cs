using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Text
{
	/// <summary>
	/// Rewrites three-part and two-dot object references from one database name to another.
	/// </summary>
	internal static class DefinitionSubstitute
	{
		private static Dictionary<string, string> ListOfReplacements { get; set; }

		static DefinitionSubstitute()
		{
			// Each template covers one form of reference: bracketed or bare name, with [dbo], dbo
			// or an empty schema. A bare name must follow a character that is neither '[' nor part of
			// a name (captured as p1 and put back), so it does not match inside a longer name.
			ListOfReplacements = new Dictionary<string, string>
				                     {
										 {@"\[DatabaseName\]\.\[dbo\]\.", "[replacement].[dbo]."},
										 {@"\[DatabaseName\]\.dbo\.", "[replacement].dbo."},
										 {@"(?<p1>[^\[\w@#$])DatabaseName\.\[dbo\]\.", "${p1}replacement.[dbo]."},
										 {@"(?<p1>[^\[\w@#$])DatabaseName\.dbo\.", "${p1}replacement.dbo."},
										 {@"\[DatabaseName\]\.\.", "[replacement].."},
										 {@"(?<p1>[^\[\w@#$])DatabaseName\.\.", "${p1}replacement.."},
									 };
		}

		/// <summary>
		/// Every template is combined with every pair, matching case-insensitively. For example,
		/// with {"Src","Dst"}, "[src].dbo.T" becomes "[Dst].dbo.T". Keys are escaped before they go
		/// into the pattern.
		/// </summary>
		public static string SubstituteDatabaseNames(string objectDefinition, IDictionary<string, string> replacementDictionary)
		{
			if (null == objectDefinition) throw new ArgumentNullException("objectDefinition");
			if (null == replacementDictionary) throw new ArgumentNullException("replacementDictionary");

			var searchesToTry =
				from template in ListOfReplacements
				from item in replacementDictionary
				let search = new Regex(template.Key.Replace("DatabaseName", Regex.Escape(item.Key)), RegexOptions.IgnoreCase)
				let stringToReplaceWith = template.Value.Replace("replacement", item.Value)
				select new {search, replaceString = stringToReplaceWith};

			// Replacements are applied one after another, so later ones see the output of earlier
			// ones.
			return searchesToTry.Aggregate(objectDefinition, (current, replacement) => replacement.search.Replace(current, replacement.replaceString));
		}
	}
}
