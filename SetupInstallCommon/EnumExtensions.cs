namespace SetupInstallCommon;

public static class EnumExtensions
{
    /// <summary>
    /// Parses an enum name, ignoring case and surrounding spaces; throws on an unknown name.
    /// </summary>
    public static TEnum GetEnumFromString<TEnum>(this string enumString) where TEnum : struct, Enum
    {
        return Util.GetEnumFromString<TEnum>(enumString);
    }
}
