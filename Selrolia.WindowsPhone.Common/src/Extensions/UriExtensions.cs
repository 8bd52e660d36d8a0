/*
 * Query-string and credential helpers for Uri values, including relative ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class UriExtensions
	{
		public static bool HasQuery(this Uri uri)
		{
			var originalString = uri.OriginalString;
			var questionMarkIndex = originalString.LastIndexOf('?');
			// "a?b" gives true, while "a?" gives false because nothing follows the mark.
			return questionMarkIndex != -1 && questionMarkIndex < originalString.Length - 1;
		}

		public static IDictionary<string, string> GetQueryValues(this Uri uri)
		{
			// A relative Uri has no Query, so it is resolved against a placeholder base first;
			// Query keeps its leading '?', so a length below 2 means no pairs.
			var query = uri.ForceAbsolute().Query;
			if (query.Length < 2) return new Dictionary<string, string>();

			var queryString = query.Substring(1);

			return ParseQueryString(queryString);
		}

		public static IDictionary<string, string> ParseQueryString(this string query)
		{
			var pairStrings = query.Split('&');
			// For "a=1&a=2&b", the pairs split into ["a","1"], ["a","2"] and ["b"]; grouping keeps
			// the first a, giving a="1", and b has no '=' so it maps to null.
			return pairStrings.Select(pairString => pairString.Split(new[] {'='}))
				.GroupBy(kvp => Uri.UnescapeDataString(kvp[0]))
				.ToDictionary(group => group.Key,
					group => group.First().Length > 1 ? Uri.UnescapeDataString(group.First()[1]) : null);
		}

		public static Uri ForceAbsolute(this Uri uri)
		{
			return new Uri(new Uri("http://tempuri.org"), uri);
		}

		public static Uri RemoveQuery(this Uri uri)
		{
			if (HasQuery(uri))
			{
				// Cuts at the last '?', so "feed?x=1" becomes "feed".
				var withoutQuery = uri.OriginalString.Substring(0, uri.OriginalString.LastIndexOf('?'));
				uri = new Uri(withoutQuery, UriKind.RelativeOrAbsolute);
			}

			return uri;
		}

		public static Uri SetCredentials(Uri uri, NetworkCredential credential)
		{
			var ub = new UriBuilder(uri);
			if (credential == null)
			{
				ub.UserName = null;
				ub.Password = null;
			}
			else
			{
				ub.UserName = credential.UserName;
				ub.Password = credential.Password;
			}
			return ub.Uri;
		}

		public static Uri ExtractCredentials(Uri uri, out NetworkCredential credential)
		{
			var ub = new UriBuilder(uri);
			// With no user name or password, the Uri is returned unchanged and the credential is
			// null.
			if (String.IsNullOrEmpty(ub.UserName) && String.IsNullOrEmpty(ub.Password))
			{
				credential = null;
				return uri;
			}

			credential = new NetworkCredential(ub.UserName, ub.Password);
			ub.UserName = ub.Password = null;
			return ub.Uri;
		}
	}
}
