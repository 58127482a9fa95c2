using System;

internal static class FeatureDetector
{
	/// <summary>
	/// Runs once per app domain, so the check is cached for later calls.
	/// </summary>
	static FeatureDetector()
	{
		try
		{
			// Type.GetType without an assembly name searches only the calling assembly and
			// mscorlib, so the name of the assembly that holds the type is given.
			FeatureDetector.isAvailable = (Type.GetType("UnityEngine.Advertisements.Advertisement, UnityEngine.Advertisements") != null);
		}
		catch
		{
			FeatureDetector.isAvailable = false;
		}
	}

	public static bool IsAvailable()
	{
		return FeatureDetector.isAvailable;
	}

	private static readonly bool isAvailable;
}
