/*
 * Provides helpers for the app's signing certificates and for splitting and joining the Google
 * Play key pieces. All lookups use the activity captured when the class is first used.
 */
using Android.App;
using PriviNix.Utilities;
using Android.Content.PM;
using System.Collections.Generic;
using Java.Security;
using Android.Util;
using Java.Nio.Charset;
using static Android.Provider.Telephony;
using System;
using System.Linq;
using GalreBex;
using Plugin.InAppBilling;

namespace PriviNix
{
    public static class SignatureUtils
	{

		static readonly Activity Context;

		static SignatureUtils()
		{
			Context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
		}

		/// <summary>
		/// Yields one Base64 SHA digest for each signing certificate of the package named by
		/// AppSettings.AppID. The digests are computed lazily as the sequence is enumerated.
		/// </summary>
		public static IEnumerable<string> GetSigningKeyHashes()
		{
			PackageInfo packageInfo = Context.PackageManager.GetPackageInfo(AppSettings.AppID, PackageInfoFlags.Signatures);

			foreach (var signature in packageInfo.Signatures)
			{
				MessageDigest md = MessageDigest.GetInstance("SHA");
				md.Update(signature.ToByteArray());
				yield return Base64.EncodeToString(md.Digest(), Base64Flags.Default);
			}
		}

		/// <summary>
		/// Encode string before entering google play credential settings
		/// </summary>
		public static IEnumerable<string> EncodeGooglePlayKey(string key, int numSplits)
		{
			// Cuts the key into numSplits pieces of Length / numSplits characters, with the last
			// piece taking the remainder, and transforms piece j with index j + 1. Example: a
			// 10-character key with 3 splits gives pieces of 3, 3 and 4 characters, transformed
			// with 1, 2 and 3. A numSplits of 0 throws DivideByZeroException on first enumeration.
			int stringSize = key.Length / numSplits;

			for (var j = 0; j < numSplits - 1; ++j)
			{
				var substring = key.Substring(j * stringSize, stringSize);
				yield return InAppBillingSecurity.TransformString(substring, j + 1);
			}
			yield return InAppBillingSecurity.TransformString(key.Substring(((numSplits - 1) * stringSize)), (numSplits));
		}

		/// <summary>
		/// Decode string after getting them from google play credential settings
		/// </summary>
		public static string DecodeGooglePlayKey(IEnumerable<string> splitKeys)
		{
			// Transforms each piece with its 1-based position and concatenates them in order, so
			// the pieces must arrive in the order EncodeGooglePlayKey yielded them. Count and
			// ElementAt re-enumerate the sequence on every step, which re-runs a lazy source.
			var encoded = "";
			for (int i = 0; i < splitKeys.Count(); i++)
			{
				encoded += InAppBillingSecurity.TransformString(splitKeys.ElementAt(i), i + 1);
			}
			return encoded;
		}
	}
}
