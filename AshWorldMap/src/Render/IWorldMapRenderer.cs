/*
 * Takes prepared sectors, frees them by coordinate or all at once, and reports residency counts.
 */
namespace AshWorldMap.Render
{
    public interface IWorldMapRenderer
    {
        void Commit(PreparedSector sector);
        void Free(SectorCoord coord);
        void Clear();
        bool IsResident(SectorCoord coord);

        int ResidentSectors { get; }
        int ResidentInstances { get; }
        int DrawGroups { get; }
    }
}
