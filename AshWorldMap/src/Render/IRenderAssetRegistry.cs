/*
 * Looks up meshes by asset id and level, plus LOD profiles.
 */
using Godot;

namespace AshWorldMap.Render
{
    public interface IRenderAssetRegistry
    {
        Mesh GetMesh(int assetId, int lod);
        AssetLodProfile GetLodProfile(int assetId);
    }
}
