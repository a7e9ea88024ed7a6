/*
 * Shares two static string-to-int maps, each null until some code creates it.
 */
using System.Collections.Generic;

internal class LookupIndex
{
	internal static Dictionary<string, int> NameIndex;

	internal static Dictionary<string, int> AliasIndex;
}
