/*
 * Builds a case-insensitive name filter from a query: exact equality, plain substring when it has
 * no wildcards, or a wildcard pattern.
 */
using System.Text.RegularExpressions;

namespace Finder;
internal static class Matching{
 public static Func<string,bool> Predicate(string query,bool exact){
  if(exact)return name=>string.Equals(name,query,StringComparison.OrdinalIgnoreCase);
  if(!query.Contains('*')&&!query.Contains('?'))return name=>name.Contains(query,StringComparison.OrdinalIgnoreCase);
  // The pattern is anchored at both ends, so "a*.txt" matches "abc.txt" but not "abc.txt.bak".
  var pattern="\\A"+Regex.Escape(query).Replace("\\*",".*").Replace("\\?",".")+"\\z"; var rx=new Regex(pattern,RegexOptions.IgnoreCase|RegexOptions.Singleline|RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromSeconds(1)); return name=>rx.IsMatch(name);
 }
}
