namespace AshWorldMap;

/// <summary>
/// The map's dev views: the 3D globe and the flat 2D overlay. Only one of them is open at a time.
/// </summary>
internal static class DevView
{
    internal enum V { Map, Flat }

    /// <summary>Closes every view other than v; the caller opens v itself.</summary>
    internal static void ShowOnly(V v)
    {
        if (v != V.Map && WorldMap3DUI.IsOpen) WorldMap3DUI.Close();
        if (v != V.Flat && WorldMapUI.IsOpen) WorldMapUI.Close();
    }
}
