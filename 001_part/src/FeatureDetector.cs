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
			// mscorlib.
			FeatureDetector.isAvailable = (Type.GetType("UnityEngine.Advertisements.Advertisement") != null);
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
