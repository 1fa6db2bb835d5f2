namespace AshWorldMap.Render
{
    /// <summary>
    /// Explicit values pin each biome to a stable integer, so reordering the members will not
    /// change any stored number.
    /// </summary>
    public enum Biome
    {
        Tundra = 0,
        Taiga = 1,
        SnowForest = 2,
        Steppe = 3,
        Grassland = 4,
        TemperateForest = 5,
        Desert = 6,
        Savanna = 7,
        Tropical = 8,
        Water = 9,
        Beach = 10,
        River = 11,
        Rock = 12,
        Snow = 13,
        // No biome: never a table index.
        None = -1,
        // Kinds that share a slot of the 14-slot weight tables with their nearest biome.
        RiverFloor = River,
        Mangrove = Water,
        Lifegrove = Beach,
    }
}
