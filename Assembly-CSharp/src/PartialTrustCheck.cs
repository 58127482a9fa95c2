/*
 * Decides once, in the static constructor, whether the assembly that holds ContextHandle permits
 * partially trusted callers, and caches the answer for AllowsPartialTrust to return. Detect scans
 * that assembly's custom attributes: it requires an AllowPartiallyTrustedCallersAttribute, and
 * rejects the assembly if a particular attribute from the security assembly has a property byte
 * other than 2.
 */
using System;
using System.Reflection;
using System.Security;

internal static class PartialTrustCheck
{
    private static readonly bool allowsPartialTrust;

    static PartialTrustCheck()
    {
        allowsPartialTrust = Detect();
    }

    private static bool Detect()
    {
        try
        {
            bool result;
            // Runtimes with a major version below 4 always report false.
            if (Environment.Version.Major < 4)
            {
                result = false;
            }
            else
            {
                Assembly assembly = typeof(ContextHandle).Assembly;
                Assembly securityAssembly = typeof(SecurityCriticalAttribute).Assembly;
                bool hasPartialTrustAttribute = false;
                foreach (object attribute in assembly.GetCustomAttributes(false))
                {
                    if (attribute is AllowPartiallyTrustedCallersAttribute)
                    {
                        hasPartialTrustAttribute = true;
                        continue;
                    }
                    Type type = attribute.GetType();
                    // Both the type name and the property name come from StringDecoder. A match
                    // whose value is not 2 ends the scan with false at once.
                    if (type.Assembly == securityAssembly && StringDecoder.amx(1200099087).Equals(type.FullName, StringComparison.Ordinal) && (byte)type.GetProperty(StringDecoder.amx(1200098554)).GetValue(attribute, null) != 2)
                    {
                        return false;
                    }
                }
                result = hasPartialTrustAttribute;
            }
            return result;
        }
        catch
        {
            // Any reflection failure, such as GetProperty finding nothing and GetValue then
            // failing, counts as not allowed.
            return false;
        }
    }

    public static bool AllowsPartialTrust()
    {
        return allowsPartialTrust;
    }
}
