/*
 * Decides whether a streamable is hidden: it is dropped when it belongs to another module than the
 * chosen one, when its current name fails the inclusion pattern, or when it matches the exclusion
 * pattern. The patterns are public strings that Update compiles into case-insensitive regexes, so
 * Update must run after they change.
 */
using System.Text.RegularExpressions;

namespace StreamingVisualize.Model
{
    public class Filter
    {
		#region Filter properties
		public string	ResourceNamePattern;
		public string	ResourceNameExcludePattern;
		private Regex   InclusionRegex;
		private Regex   ExclusionRegex;
		public Module Module
		{
			get;
			set;
		}
		#endregion

		/// <summary>
		/// Returns true to hide; a null regex skips its test, so with no patterns set nothing is
		/// hidden by name.
		/// </summary>
		public bool IsNameFilteredOut (string name)
		{
			// inclusion
			if (InclusionRegex != null && !InclusionRegex.IsMatch(name))
				return true;

			// exclusion
			if (ExclusionRegex != null && ExclusionRegex.IsMatch(name))
				return true;

			return false;
		}

		public bool IsFilteredOut(Streamable streamable)
		{
			if (Module != null && streamable.Module != Module)
				return true;

			string	name = streamable.CurrentName;

			if (IsNameFilteredOut(name))
				return true;

			return false;
		}

		public void Update()
		{
			// inclusion regex
			if (ResourceNamePattern!=null && ResourceNamePattern.Length>0) 
				InclusionRegex	=	new Regex(ResourceNamePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			else
				InclusionRegex	=	null;

			// exclusion regex
			if (ResourceNameExcludePattern!=null && ResourceNameExcludePattern.Length>0)
				ExclusionRegex	=	new Regex(ResourceNameExcludePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			else
				ExclusionRegex	=	null; 
		}

		public bool IsActive() 
		{ 
			return Module != null || ResourceNamePattern != null || ResourceNameExcludePattern != null; 
		}
    }
}
