/*
 * Maps a function key to its SVG icon file name and URL, renaming "aux" to auxiliary.svg and
 * keeping other keys unchanged.
 */
namespace PelroVik.Contracts;

public static class BuiltInAssetPaths
{
    public static string FunctionIconUrl(string key) =>
        $"/assets/icons/functions/{FunctionIconFileName(key)}";

    public static string FunctionIconFileName(string key) =>
        $"{(key == "aux" ? "auxiliary" : key)}.svg";
}
