/*
 * Drives the Render library's public calls the way another mod would. It bakes a height field into
 * terrain arrays and samplers, builds the splat material and flora layer from the bake, prepares a
 * caller's sectors into draw groups for the MultiMesh renderer, places agents, and pumps an
 * impostor bake to a card. Several tests finish with Engine.EndFrame before counting children, so
 * nodes freed during the frame are gone when the count is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ascent.Entities;
using AshWorldMap.Render;
using Godot;
using Xunit;

namespace AshWorldMap.Tests
{
    /// <summary>The Render library's public calls, made as a caller (another mod) makes them.</summary>
    public class RenderTests
    {
        /// <summary>
        /// One default config is shared by every bake and by the biome checks that compare against
        /// it.
        /// </summary>
        private static readonly TerrainConfig Cfg = new TerrainConfig();

        /// <summary>
        /// Every bake uses 48f and 24; the checks below place column 0 at x = -48, so the grid
        /// starts at -48 on both axes.
        /// </summary>
        private static BakedTerrain Bake(uint seed) => TerrainBaker.Bake(new HeightField(seed), Cfg, 48f, 24);

        /// <summary>A caller's assets (asset 2 has no mesh) and content, prepared into draw groups.</summary>
        private sealed class Caller : IRenderAssetRegistry, ISectorContentSource
        {
            /// <summary>
            /// One box mesh is shared by every asset-1 group.
            /// </summary>
            private readonly Mesh _box = new BoxMesh();
            /// <summary>
            /// Only asset 1 has a mesh; asset 2 returns null so the renderer's skip path runs.
            /// </summary>
            public Mesh GetMesh(int assetId, int lod) => assetId == 1 ? _box : null;
            public AssetLodProfile GetLodProfile(int assetId) => AssetLodProfile.Default;
            /// <summary>
            /// Each sector holds three items: two of asset 1 and one of asset 2. The second, third
            /// and fourth arguments are X, Y and Z, as the origin (30, 1, 2) checked later shows.
            /// </summary>
            public SectorContent GetSectorContent(SectorCoord c) => new SectorContent(c, new[]
            {
                new ContentItem(1, 4f, 0f, 8f, 0f, 1f), new ContentItem(1, 30f, 1f, 2f, 0f, 1f), new ContentItem(2, 9f, 0f, 9f, 0f, 1f),
            });
            /// <summary>
            /// Groups the items by asset at lod 0 and turns each into an identity-rotation
            /// transform at the item's position, local to the sector.
            /// </summary>
            public PreparedSector Prepare(SectorCoord c)
            {
                var p = new PreparedSector { Coord = c };
                foreach (var g in GetSectorContent(c).Items.GroupBy(i => new InstanceKey(i.AssetId, 0)))
                    p.Groups[g.Key] = g.Select(i => new Transform3D(Basis.Identity, new Vector3(i.X, i.Y, i.Z))).ToArray();
                return p;
            }
        }

        [Fact]
        public void BakeGivesHeightsBiomesWaterFlowSlopeAndSamplers()
        {
            var hf = new HeightField(8u);
            var bt = TerrainBaker.Bake(hf, Cfg, 48f, 24);
            // With col 7 and row 18 the flat index is 18 * N + 7; these interior indices leave
            // room for the ±1 and ±N neighbours used below.
            int n = bt.N, col = 7, row = 18, i = row * n + col;
            float x = -48f + col * bt.Step, z = -48f + row * bt.Step;
            // Arrays and samplers index row*N+col, col along +X, row along +Z.
            Assert.Equal(hf.Height(x, z), bt.H[i]);
            // The sampler is checked to three decimals at an exact grid point, where it must
            // reproduce the stored height.
            Assert.Equal(bt.H[i], bt.HeightAt(x, z), 3);
            Assert.Equal(bt.Biomes[i], bt.BiomeAt(x, z));
            // Slope is the central difference of the smoothed height.
            float gx = (bt.Hs[i + 1] - bt.Hs[i - 1]) / (2f * bt.Step), gz = (bt.Hs[i + n] - bt.Hs[i - n]) / (2f * bt.Step);
            Assert.Equal(Mathf.RadToDeg(Mathf.Atan(Mathf.Sqrt(gx * gx + gz * gz))), bt.SlopeDeg[i], 3);
            // Water is below sea level and is the Water biome; other cells not overridden take the climate.
            Assert.True(bt.Water.Contains(true) && bt.Water.Contains(false));
            for (int k = 0; k < bt.Count; k++)
            {
                Assert.Equal(bt.H[k] < bt.SeaLevel, bt.Water[k]);
                Assert.Equal(bt.Water[k], bt.Biomes[k] == Biome.Water);
                // Only cells whose biome is at or below Tropical in the enum are checked against
                // the climate table; the others are biomes that override the climate.
                if ((int)bt.Biomes[k] <= (int)Biome.Tropical)
                    Assert.Equal(BiomeTable.Climate(bt.Temp01[k], bt.Moist01[k], Cfg), bt.Biomes[k]);
            }
            // The highest cell receives no inflow, so its flow is the least.
            Assert.Equal(bt.Flow01.Min(), bt.Flow01[Array.IndexOf(bt.Hs, bt.Hs.Max())]);
            // A value on a band's lower edge is in that band.
            Assert.Equal(Biome.Grassland, BiomeTable.Climate(Cfg.TempColdEdge, Cfg.MoistDryEdge, Cfg));
            // Baking the same seed again gives the same digest, and a different seed gives a
            // different one.
            Assert.Equal((true, false), (bt.Digest() == Bake(8u).Digest(), bt.Digest() == Bake(9u).Digest()));
        }

        [Fact]
        public void SplatMaterialHoldsEveryShippedBiomeLayerAndCarriesTheBiomes()
        {
            var bt = Bake(8u);
            // The shipped layers (blank placeholders) fill the array, TerrainRender's repeated mud_01 included.
            var mat = TerrainSplat.GetMaterial(bt, Cfg);
            // The material's biome texture array holds 14 layers.
            Assert.Equal(14, mat.GetShaderParameter("biome_arr").As<Texture2DArray>().GetLayers());
            var ctl = mat.GetShaderParameter("control_tex").As<ImageTexture>().GetImage();
            // The control texture stores each cell's biome index in its red channel scaled to 0–1,
            // so multiplying by 255 and rounding recovers the enum value; pixel (col, row) matches
            // array index row * N + col.
            for (int row = 0; row < bt.N; row++)
                for (int col = 0; col < bt.N; col++)
                    Assert.Equal((int)bt.Biomes[row * bt.N + col], Mathf.RoundToInt(ctl.GetPixel(col, row).R * 255f));
        }

        [Fact]
        public void FloraLayerPlacesTheLibraryOnDryGroundThenHidesAndClears()
        {
            Game.Start();
            var lib = new FloraLibrary();
            lib.Load();
            var bt = Bake(8u);
            var world = new Node3D();
            var flora = new FloraLayer();
            flora.Begin(world, bt, lib);
            // Placement runs in the background; the loop pumps up to 500 times with 10 ms sleeps,
            // about five seconds at most, then the test asserts readiness.
            for (int k = 0; k < 500 && !flora.Ready; k++) { flora.Pump(); Thread.Sleep(10); }
            var groups = world.GetChildren().OfType<MultiMeshInstance3D>().ToList();
            Assert.True(flora.Ready && flora.InstanceCount > 0);
            Assert.Equal(flora.GroupCount, groups.Count);
            foreach (var g in groups)
                for (int k = 0; k < g.Multimesh.InstanceCount; k++)
                {
                    var o = g.Multimesh.GetInstanceTransform(k).Origin;
                    // Every placed instance must sit on dry ground, at the baked height of its X
                    // and Z.
                    Assert.False(bt.WaterAt(o.X, o.Z));
                    Assert.Equal(bt.HeightAt(o.X, o.Z), o.Y, 3);
                }
            flora.ToggleVisible();
            Assert.DoesNotContain(groups, g => g.Visible);
            flora.Clear();
            // The child count of zero is read after EndFrame, so the nodes Clear released have
            // been removed by then.
            Engine.EndFrame();
            Assert.Equal((0, 0, 0), (flora.GroupCount, flora.InstanceCount, world.GetChildCount()));
            // No library loaded: nothing to place, ready at once.
            var none = new FloraLayer();
            none.Begin(world, bt, new FloraLibrary());
            // An empty library has nothing to place, so Ready holds without any Pump.
            Assert.True(none.Ready);
        }

        [Fact]
        public void FloraLibraryFillsBiomeWeightsAndTheGrassAtlas()
        {
            Game.Start();
            // The mesh instance's Owner is set to the root because PackedScene.Pack saves only
            // nodes owned by the packed root.
            PackedScene Scene(Mesh m)
            {
                var root = new Node3D();
                var mi = new MeshInstance3D { Mesh = m };
                root.AddChild(mi);
                mi.Owner = root;
                var ps = new PackedScene();
                ps.Pack(root);
                return ps;
            }
            Mesh cross = new BoxMesh();
            var grass = new PlantDec { DecName = "Grass", Renderer = new AtlasRendererProps
            {
                Material = new StandardMaterial3D(),
                MeshesNoAdjacent = new List<PackedScene> { Scene(new BoxMesh()), Scene(new SphereMesh()) },
                MeshesFourAdjacentCross = new List<PackedScene> { Scene(cross) },
            } };
            // The test grass dec is added to the shared database, and the finally block removes it
            // so other tests never see it.
            Dec.Database<PlantDec>.List.Add(grass);
            try
            {
                var lib = new FloraLibrary();
                lib.Load();
                FloraSpecies Sp(string name) => lib.Species.First(s => s.Name == name);
                Assert.Equal((2.5f, 0f), (Sp("OakTree").WeightFor(Biome.TemperateForest), Sp("OakTree").WeightFor(Biome.Desert)));
                // Rocks: 1 on Rock, none on the river floor or in mangrove water, 0.1 on beach, 0.25 elsewhere.
                var rock = Sp("Boulder");
                Assert.Equal((1f, 0f, 0f, 0.1f, 0.25f), (rock.WeightFor(Biome.Rock), rock.WeightFor(Biome.River), rock.WeightFor(Biome.Water),
                    rock.WeightFor(Biome.Beach), rock.WeightFor(Biome.Tundra)));
                // A textured rock massif's material culls back faces, so each facet winds clockwise seen from outside.
                var massif = Sp("prop_rock_a").ImpostorSource[0].Item1.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                // For each triangle, the normal from (b−a)×(c−a) must not point along the vertex
                // sum, which the check uses as the outward direction from the origin. This is the
                // clockwise winding that back-face culling needs.
                for (int k = 0; k < massif.Length; k += 3)
                    Assert.True((massif[k + 1] - massif[k]).Cross(massif[k + 2] - massif[k]).Dot(massif[k] + massif[k + 1] + massif[k + 2]) <= 1e-5f);
                // The skeleton's dorsal rays rise, fall and sweep out to both sides.
                var bones = Sp("skeleton_desert").ImpostorSource[0].Item1.GetAabb();
                Assert.True(bones.Size.Z > 1.1f && bones.End.Y < 0.6f, $"{bones}");
                // With this one grass dec added, the library lists exactly two grass species,
                // named Grass0 and Grass1.
                Assert.Equal(new[] { "Grass0", "Grass1" }, lib.Species.Where(s => s.IsGrass).Select(s => s.Name));
                Assert.Equal((1f, 0f), (Sp("Grass1").WeightFor(Biome.Tropical), Sp("Grass1").WeightFor(Biome.Beach)));
                var atlas = lib.Atlas;
                // The atlas counts follow the dec: two no-adjacent meshes, one four-adjacent
                // cross, and no entry in One.
                Assert.Equal((true, 2, 1, 0), (atlas.Loaded, atlas.No.Length, atlas.Four.Length, atlas.One.Length));
                // AnyMesh returns the very cross mesh instance, the only four-adjacent mesh given.
                Assert.Same(cross, atlas.AnyMesh());
            }
            finally { Dec.Database<PlantDec>.List.Remove(grass); }
        }

        [Fact]
        public void RendererCommitsTheCallersRingAndFreesIt()
        {
            // The sectors are 64 units wide. The point (-1, 70) falls in sector (-1, 1), since
            // -1/64 floors to -1 and 70/64 floors to 1. With ring radius 1 the ring is 3 × 3 = 9
            // sectors.
            var grid = new SectorGrid(64f, 1);
            var ring = new HashSet<SectorCoord>();
            grid.ComputeActiveRing(new Vector3(-1f, 0f, 70f), ring);
            var centre = new SectorCoord(-1, 1);
            Assert.True(ring.Count == 9 && ring.Contains(centre));
            var parent = new Node3D();
            var caller = new Caller();
            IWorldMapRenderer r = new MultiMeshRenderer(parent, caller, grid);
            foreach (var c in ring) r.Commit(caller.Prepare(c));
            // Asset 2 has no mesh: its group is skipped.
            Assert.Equal((9, 18, 9), (r.ResidentSectors, r.ResidentInstances, r.DrawGroups));
            var root = parent.GetChildren().OfType<Node3D>().First(s => s.Name == "Sector_-1_1");
            Assert.Equal(grid.SectorOrigin(centre), root.Position);
            var mm = ((MultiMeshInstance3D)root.GetChild(0)).Multimesh;
            // Instance origins stay in sector-local coordinates; the sector root carries the
            // sector origin.
            Assert.Equal(new Vector3(30f, 1f, 2f), mm.GetInstanceTransform(1).Origin);
            // Committing a resident sector again replaces its content, so the totals do not grow.
            r.Commit(caller.Prepare(centre));
            Assert.Equal((9, 18, 9), (r.ResidentSectors, r.ResidentInstances, r.DrawGroups));
            r.Free(centre);
            // Freeing one sector removes its 2 instances and 1 group: 9, 18, 9 become 8, 16, 8.
            Assert.Equal((false, 8, 16, 8), (r.IsResident(centre), r.ResidentSectors, r.ResidentInstances, r.DrawGroups));
            r.Clear();
            Engine.EndFrame();
            Assert.Equal((0, 0, 0, 0), (r.ResidentSectors, r.ResidentInstances, r.DrawGroups, parent.GetChildCount()));
        }

        [Fact]
        public void AgentLayerSetPlacesAgents()
        {
            var parent = new Node3D();
            // The layer is made with 4 slots and adds its MultiMesh instance as the parent's first
            // child.
            var agents = new AgentLayer(parent, 4);
            var mm = ((MultiMeshInstance3D)parent.GetChild(0)).Multimesh;
            agents.Set(2, new Vector3(5f, 1f, -3f), Mathf.Pi / 2f);
            // Slots 4 and -1 lie outside 0–3; Count reads 3 after slot 2 is set, not more, so
            // those calls placed nothing.
            agents.Set(4, Vector3.Zero, 0f);
            agents.Set(-1, Vector3.Zero, 0f);
            var t = mm.GetInstanceTransform(2);
            // Turned by the yaw; unset slots stay parked far below.
            Assert.Equal((3, new Vector3(5f, 1f, -3f), -10000f), (agents.Count, t.Origin, mm.GetInstanceTransform(0).Origin.Y));
            // A yaw of π/2 about Y turns the basis Z axis onto +X.
            Assert.True(t.Basis.Z.IsEqualApprox(Vector3.Right));
        }

        [Fact]
        public void ImpostorBakerPumpsToACardAndKeepsItsCaches()
        {
            var host = new Node();
            // A unique temporary directory keeps cache files from other runs out of this test, and
            // the finally block deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "ashwm-impostor-" + Guid.NewGuid().ToString("N"));
            string cache = Path.Combine(dir, "box.png"), copy = Path.Combine(dir, "copy.png");
            try
            {
                // A grid of 2 with 16-pixel tiles gives 2 × 2 = 4 tiles and an atlas 2 × 16 = 32
                // pixels wide, the figures checked below.
                var baker = new ImpostorBaker(2, 16) { CachePath = cache };
                baker.Begin(new BoxMesh(), host);
                // Each Pump is followed by EndFrame so rendered frames and queued frees complete;
                // the loop caps at 50 rounds and stops on Done or Failed.
                for (int k = 0; k < 50 && !baker.Done && !baker.Failed; k++) { baker.Pump(); Engine.EndFrame(); }
                var card = (ShaderMaterial)baker.Card.SurfaceGetMaterial(0);
                // Done with every tile, the atlas saved to the cache, the bake viewport freed.
                Assert.Equal((true, 4, 2, 32, 0), (baker.Done, baker.Progress, (int)card.GetShaderParameter("grid"),
                    Image.LoadFromFile(cache).GetWidth(), host.GetChildCount()));
                // A shipped atlas is taken at Begin, no bake, and not copied to the writable cache.
                var shipped = new ImpostorBaker(2, 16) { ReadOnlyCachePath = cache, CachePath = copy };
                shipped.Begin(new BoxMesh(), host);
                Assert.True(shipped.Done && shipped.Card != null && !File.Exists(copy));
                // No usable part: the bake fails.
                var empty = new ImpostorBaker();
                // A null mesh leaves nothing to bake, so Begin marks the bake Failed at once and
                // no card is made.
                empty.Begin((Mesh)null, host);
                Assert.True(empty.Failed && !empty.Done && empty.Card == null);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
