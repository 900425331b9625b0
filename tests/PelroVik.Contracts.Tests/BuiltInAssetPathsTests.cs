/*
 * Checks that the key aux maps to auxiliary.svg, avoiding the name AUX, which is reserved on
 * Windows, while light keeps its own file name.
 */
using PelroVik.Contracts;

namespace PelroVik.Contracts.Tests;

public class BuiltInAssetPathsTests
{
    [Theory]
    [InlineData("aux", "/assets/icons/functions/auxiliary.svg")]
    [InlineData("light", "/assets/icons/functions/light.svg")]
    public void FunctionIconUrlAvoidsTheReservedAuxFileName(string key, string expected)
        => Assert.Equal(expected, BuiltInAssetPaths.FunctionIconUrl(key));
}
