/*
 * Supplies the content for one sector given its coordinate.
 */
namespace AshWorldMap.Render
{
    public interface ISectorContentSource
    {
        SectorContent GetSectorContent(SectorCoord coord);
    }
}
