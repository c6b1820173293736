/*
 * Looks up localized routing error messages by resource name in the ExtStrings resource set
 * embedded in this class's own assembly. Parameterless properties return a stored message as it
 * is. Format methods fill a message template's placeholders with their string arguments through
 * string.Format. GetStringForKey turns a numeric RoutingStringKey into a resource name through a
 * table, then looks that name up. The static constructor builds the shared ResourceManager and the
 * key table before any member runs, so callers need no particular call order.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
internal static class RoutingStrings
{
    /// <summary>
    /// Member values are numeric IDs, not positions, and GetStringForKey matches on the value
    /// itself. Each member therefore needs a distinct value and a matching registration in the
    /// static constructor, or its lookup fails.
    /// </summary>
    public enum RoutingStringKey : uint
    {
        InvalidEnhancedStatusCode = 541431420u,
        EmptyIPAddressOrRoutingHostnameSpecified = 1383661548u,
        InvalidEventSubscriptionOperation = 2887112359u,
        InvalidStatusCode = 2460539290u,
        InsufficientSpace = 3662889629u,
        MustBeASCII = 3156354489u,
        InvalidDomain = 3403459873u,
        EmptyHostname = 577952778u,
        FactoryAndAgentTypeMismatch = 1016050714u,
        AlternateDeliveryHostNeeded = 3700515987u,
        RoutingAndAlternateDeliveryHostTypeMismatch = 2442824315u,
        EnhancedStatusCodeBadFormat = 83528851u,
        InvalidAddress = 273415111u,
        InvalidStatusText = 316508728u
    }
    /// <summary>
    /// An ordinal list of twelve names. The Slot members sit at positions 0, 2 and 10, and the
    /// others match resource names read by Format methods below.
    /// </summary>
    private enum StringIndex
    {
        Slot0,
        InvalidRoutingDomainForOverride,
        Slot2,
        InvalidHostnameInRoutingHost,
        InvalidRoutingDomain,
        MultipleGetAgentAsyncContextCalls,
        MultipleAgentAsyncCompletionCalls,
        InvalidHostname,
        InvalidRoutingType,
        PropertyNotAccessibleBeforeEoh,
        Slot10,
        AgentAsyncContextOrphaned
    }
    /// <summary>
    /// Maps each RoutingStringKey value, cast to uint, to the resource name it stands for. It is
    /// filled once in the static constructor and only read afterwards.
    /// </summary>
    private static Dictionary<uint, string> stringIDs;
    /// <summary>
    /// Shared by every member. GetString(name) resolves against the current UI culture and falls
    /// back to the neutral resources.
    /// </summary>
    private static ResourceManager stringResourceManager;
    public static string FormatInvalidCharacterForType(string param0, string param1)
    {
        // The template takes two placeholders, {0} and {1}. If the name is missing from the
        // resources, GetString returns null and string.Format throws ArgumentNullException instead
        // of returning a message.
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidCharacterForType"), param0, param1);
    }
    public static string FormatInvalidHostnameInRoutingHost(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidHostnameInRoutingHost"), param0);
    }
    public static string FormatAgentAsyncContextOrphaned(string param0, string param1, string param2)
    {
        // Three arguments fill {0} to {2}. A template with fewer placeholders ignores the extra
        // arguments, while one that refers to {3} or higher throws FormatException.
        return string.Format(RoutingStrings.stringResourceManager.GetString("AgentAsyncContextOrphaned"), param0, param1, param2);
    }
    public static string FormatInvalidHostname(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidHostname"), param0);
    }
    public static string FormatMultipleGetAgentAsyncContextCalls(string param0, string param1, string param2)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("MultipleGetAgentAsyncContextCalls"), param0, param1, param2);
    }
    public static string FormatInvalidRoutingType(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidRoutingType"), param0);
    }
    public static string FormatMultipleAgentAsyncCompletionCalls(string param0, string param1, string param2)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("MultipleAgentAsyncCompletionCalls"), param0, param1, param2);
    }
    public static string FormatInvalidOorg(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidOorg"), param0);
    }
    public static string FormatPropertyNotAccessibleBeforeEoh(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("PropertyNotAccessibleBeforeEoh"), param0);
    }
    public static string FormatInvalidRoutingDomainForOverride(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidRoutingDomainForOverride"), param0);
    }
    public static string FormatInvalidRoutingDomain(string param0)
    {
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidRoutingDomain"), param0);
    }
    public static string RoutingAndAlternateDeliveryHostTypeMismatch
    {
        get
        {
            // Unlike the Format methods, this returns the stored text without formatting, so any
            // braces in it stay literal.
            return RoutingStrings.stringResourceManager.GetString("RoutingAndAlternateDeliveryHostTypeMismatch");
        }
    }
    public static string FormatInvalidIpAddressInRoutingHost(string param0)
    {
        // The resource name spells IP in capitals while the method name does not. ResourceManager
        // matches names case-sensitively by default, so the string must stay exactly as written.
        return string.Format(RoutingStrings.stringResourceManager.GetString("InvalidIPAddressInRoutingHost"), param0);
    }
    public static string InsufficientSpace
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InsufficientSpace");
        }
    }
    public static string InvalidDomain
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidDomain");
        }
    }
    public static string InvalidEnhancedStatusCode
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidEnhancedStatusCode");
        }
    }
    public static string EmptyIPAddressOrRoutingHostnameSpecified
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("EmptyIPAddressOrRoutingHostnameSpecified");
        }
    }
    public static string InvalidEventSubscriptionOperation
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidEventSubscriptionOperation");
        }
    }
    public static string InvalidStatusCode
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidStatusCode");
        }
    }
    public static string MustBeASCII
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("MustBeASCII");
        }
    }
    public static string EmptyHostname
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("EmptyHostname");
        }
    }
    public static string FactoryAndAgentTypeMismatch
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("FactoryAndAgentTypeMismatch");
        }
    }
    public static string AlternateDeliveryHostNeeded
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("AlternateDeliveryHostNeeded");
        }
    }
    public static string EnhancedStatusCodeBadFormat
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("EnhancedStatusCodeBadFormat");
        }
    }
    public static string InvalidAddress
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidAddress");
        }
    }
    public static string InvalidStatusText
    {
        get
        {
            return RoutingStrings.stringResourceManager.GetString("InvalidStatusText");
        }
    }
    public static string GetStringForKey(RoutingStringKey key)
    {
        // Performs two lookups: the key's numeric value to a resource name, then that name to
        // text. A value never registered in the constructor, such as a key cast from an arbitrary
        // uint like 5, throws KeyNotFoundException from the dictionary indexer.
        return RoutingStrings.stringResourceManager.GetString(RoutingStrings.stringIDs[(uint)key]);
    }
    static RoutingStrings()
    {
        // Capacity 14 matches the fourteen registrations below, so the table never has to grow.
        RoutingStrings.stringIDs = new Dictionary<uint, string>(14);
        // The base name must match the embedded resource's full name. GetTypeInfo().Assembly
        // selects the assembly holding this class, so the resources must be compiled into it.
        RoutingStrings.stringResourceManager = new ResourceManager("Microsoft.Exchange.CtsResources.ExtStrings", typeof(RoutingStrings).GetTypeInfo().Assembly);
        // Add throws on a repeated key. Two enum members sharing a value would make the static
        // constructor fail, and every later use of the class would throw
        // TypeInitializationException.
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidEnhancedStatusCode, "InvalidEnhancedStatusCode");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.EmptyIPAddressOrRoutingHostnameSpecified, "EmptyIPAddressOrRoutingHostnameSpecified");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidEventSubscriptionOperation, "InvalidEventSubscriptionOperation");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidStatusCode, "InvalidStatusCode");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InsufficientSpace, "InsufficientSpace");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.MustBeASCII, "MustBeASCII");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidDomain, "InvalidDomain");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.EmptyHostname, "EmptyHostname");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.FactoryAndAgentTypeMismatch, "FactoryAndAgentTypeMismatch");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.AlternateDeliveryHostNeeded, "AlternateDeliveryHostNeeded");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.RoutingAndAlternateDeliveryHostTypeMismatch, "RoutingAndAlternateDeliveryHostTypeMismatch");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.EnhancedStatusCodeBadFormat, "EnhancedStatusCodeBadFormat");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidAddress, "InvalidAddress");
        RoutingStrings.stringIDs.Add((uint)RoutingStringKey.InvalidStatusText, "InvalidStatusText");
    }
}
