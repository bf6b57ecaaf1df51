// Stand-in for Valheim's Localization, Utils and StringExtensionMethods (assembly_valheim): no translation tables, $tokens become their plain words.
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    public static Localization instance = new Localization();

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", "$1");
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}
