using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Batched 3D vegetation: trees, bushes, grass, rocks and river-bank plants.
///
/// Placement is deterministic and async: off-thread we sample the uniform baked terrain grid
/// (BakedTerrain) once per placement kind (spacing + hash jitter), then on the main thread each
/// species' body and leaf meshes are committed as MultiMesh instances with a per-instance tint.
/// </summary>
public sealed class FloraLayer
{
   private const float PlantSpacing = 3.0f;
   private const float RockSpacing = 8.5f;
   private const float GrassSpacing = 1.5f;
   private const float RiparianSpacing = 3.2f;          // denser sampling for the river-hugging layer
   private const float AccentSpacing = PlantSpacing * 3.0f;
   /// <summary>Slope ban: plant/riparian/accent placement rejected on >30° ground.</summary>
   private const float NoFloraSlopeDeg = 30.0f;
   /// <summary>Cells at or above this flow01 are eligible for riparian plants, probability
   /// scaling up to 0.95.</summary>
   private const float RiparianFlowMin = 0.42f;
   /// <summary>Upper end of the riparian ramp; also the relative height where the snow tint starts.</summary>
   private const float RiverFlowCap = 0.62f;
   /// <summary>One placed instance: transform plus tint.</summary>
   private readonly struct PlacedInstance
   {
      public readonly Transform3D Transform;
      public readonly Color Tint;
      public PlacedInstance(Transform3D transform, Color tint) { Transform = transform; Tint = tint; }
   }

   /// <summary>Placement classes — each scatter pass filters by which species it may plant.</summary>
   private enum Kind
   {
      Plant,
      Rock,
      Grass,
      Riparian,
      Accent
   }

   /// <summary>Plant acceptance per biome (index = Biome).</summary>
   private static float[] BuildLushness()
   {
      // Sized 14 to index every Biome value; biomes not set keep 0 and so never take plants or
      // accents.
      float[] c = new float[14];
      c[(int)Biome.Taiga] = 0.98f;
      c[(int)Biome.Tropical] = 0.98f;
      c[(int)Biome.TemperateForest] = 0.80f;
      c[(int)Biome.Tundra] = 0.75f;
      c[(int)Biome.Grassland] = 0.55f;
      c[(int)Biome.SnowForest] = 0.55f;
      c[(int)Biome.Savanna] = 0.50f;
      c[(int)Biome.Steppe] = 0.32f;
      c[(int)Biome.Desert] = 0.25f;
      return c;
   }
   private static readonly float[] Lushness = BuildLushness();

   /// <summary>Whether a species may be placed by the pass of the given kind.</summary>
   private static bool KindMatch(FloraSpecies sp, Kind k) => k switch
   {
      Kind.Accent => sp.AccentWeight > 0f,
      Kind.Riparian => sp.RiparianWeight > 0f,
      Kind.Grass => sp.IsGrass,
      Kind.Rock => sp.IsRock,
      _ => !sp.IsRock && !sp.IsGrass && !sp.AccentOnly
   };

   /// <summary>Rock-family acceptance per biome.</summary>
   private static float RockAccept(Biome b) => b switch
   {
      Biome.Rock => 0.50f,
      Biome.Tundra or Biome.Steppe or Biome.Desert => 0.12f,
      Biome.Savanna => 0.10f,
      Biome.Snow => 0.05f,
      _ => 0.06f
   };

   /// <summary>Grass-family acceptance: open ground + grassland belts read as lawns.</summary>
   private static float GrassAccept(Biome b) => b switch
   {
      Biome.Grassland => 0.85f,
      Biome.TemperateForest or Biome.Savanna => 0.70f,
      Biome.Taiga or Biome.Tropical => 0.55f,
      Biome.Steppe => 0.50f,
      Biome.Tundra or Biome.SnowForest => 0.30f,
      Biome.Desert => 0.12f,
      _ => 0.25f
   };

   /// <summary>Weight of a species for this pass and biome.</summary>
   private static float KindWeight(FloraSpecies sp, Biome b, Kind kind) => kind switch
   {
      Kind.Accent => sp.AccentWeight * sp.WeightFor(b),
      Kind.Riparian => sp.RiparianWeight,
      _ => sp.WeightFor(b)
   };

   /// <summary>Weighted pick among the species of this kind; -1 when none has weight here.</summary>
   private static int PickSpecies(List<FloraSpecies> species, Biome b, Kind kind, float r)
   {
      float total = 0f;
      for (int i = 0; i < species.Count; i++)
         if (KindMatch(species[i], kind)) total += KindWeight(species[i], b, kind);
      if (total <= 0f) return -1;
      // Roll scales the uniform r into the summed weight; a species with weight 0 never wins
      // because roll <= acc needs acc to grow.
      float roll = r * total;
      float acc = 0f;
      for (int i = 0; i < species.Count; i++)
      {
         if (!KindMatch(species[i], kind)) continue;
         acc += KindWeight(species[i], b, kind);
         if (roll <= acc) return i;
      }
      // Reached only if float rounding leaves roll just above the final running sum.
      return -1;
   }

   /// <summary>Per-instance tint: a base colour (sapling, riparian, neutral rock or per biome)
   /// scaled by a hash brightness jitter, then cooled toward snow on high ground, weakened by
   /// temperature. Rocks never get the snow tint.</summary>
   private static Color Variation(Biome b, bool isRock, float y, float amp, float temp01,
      ulong h, bool riparian = false, bool sapling = false)
   {
      // Brightness multiplier 0.93 to about 1.05.
      float amt = 0.93f + Frac(h, 16) * 0.12f;
      Color baseCol;
      if (sapling)
         baseCol = new Color(0.82f, 1.08f, 0.74f);
      else if (riparian)
         baseCol = new Color(0.86f, 1.00f, 0.90f);
      else if (isRock)
         return new Color(amt, amt, amt);
      else
         baseCol = b switch
         {
            Biome.TemperateForest => new Color(0.92f, 1.00f, 0.90f),
            Biome.Tropical => new Color(0.90f, 1.00f, 0.88f),
            Biome.Taiga => new Color(0.90f, 0.97f, 0.93f),
            Biome.SnowForest => new Color(0.93f, 0.97f, 0.97f),
            Biome.Grassland => new Color(0.96f, 1.00f, 0.89f),
            Biome.Steppe => new Color(1.00f, 0.98f, 0.88f),     // dried-grass brown-gold
            Biome.Savanna => new Color(1.00f, 0.97f, 0.85f),
            Biome.Desert => new Color(1.00f, 0.97f, 0.87f),
            Biome.Tundra => new Color(0.95f, 0.96f, 0.95f),
            _ => new Color(0.97f, 0.97f, 0.97f)                 // near-neutral
         };
      Color c = new Color(baseCol.R * amt, baseCol.G * amt, baseCol.B * amt);

      // Clamping amplitude to at least 1 avoids dividing by zero or by a tiny value on flat
      // terrain.
      float over = Mathf.Max(1f, amp);                      // altitude tint
      // Snow tint starts at 62% of terrain amplitude and is full at 90% (0.62 + 0.28), scaled by
      // coldness; e.g. y/amp 0.76, temp 0.2 gives 0.5 * 0.8 = 0.4, then a 0.2 lerp toward pale
      // blue.
      float snow01 = Mathf.Clamp((y / over - RiverFlowCap) / 0.28f, 0f, 1f)
         * (1f - temp01); // hot belts stay warm-tinted at altitude
      if (snow01 > 0f && !isRock)
      {
         c = c.Lerp(new Color(0.92f, 0.96f, 1.00f), snow01 * 0.5f);
      }
      return c;
   }

   /// <summary>Committed MultiMesh instance nodes, kept so Clear() can QueueFree each one.</summary>
   private readonly List<MultiMeshInstance3D> _instances = new();

   /// <summary>Committed PlacedInstance groups by species index, retained after Commit so SetImpostorCard can
   /// build a card group without re-running Scatter. Null until Commit and after Clear.</summary>
   private Dictionary<int, List<PlacedInstance>> _committedGroups;

   /// <summary>Impostor cards that landed before Commit; flushed in Commit.</summary>
   private readonly Dictionary<int, Mesh> _readyCards = new();

   /// <summary>Built instance groups, published by the scatter Task.</summary>
   private volatile Dictionary<int, List<PlacedInstance>> _pending;

   /// <summary>Bumped by each Begin; a scatter publishes only while its own number is current.</summary>
   private int _gen;
   private readonly object _publishLock = new();

   private bool _visible = true;
   private Node3D _world;
   private FloraLibrary _lib;
   private bool _committed;

   /// <summary>Per-kind instance counts, computed off-thread.</summary>
   private volatile int[] _pendingCounts;

   public int InstanceCount { get; private set; }

   /// <summary>Number of MultiMesh nodes added.</summary>
   public int GroupCount => _instances.Count;

   /// <summary>Species groups that got an impostor card.</summary>
   public int ImpostorGroups { get; private set; }

   public int RiparianCount { get; private set; }
   public int AccentCount { get; private set; }

   /// <summary>True once placement finished and the instances were committed.</summary>
   public bool Ready => _committed;

   /// <summary>Kick off the async scatter. When the flora library or terrain is missing,
   /// nothing is placed and Ready turns true at once.</summary>
   public void Begin(Node3D world, BakedTerrain bt, FloraLibrary lib)
   {
      _world = world; _lib = lib; _committed = false;
      int gen;
      lock (_publishLock) { gen = ++_gen; _pending = null; }
      // Nothing to scatter: Ready turns true right away and Pump does nothing.
      if (lib == null || !lib.Loaded || bt == null) { _committed = true; return; }
      List<FloraSpecies> species = lib.Species;
      Task.Run(() =>
      {
         try
         {
            int[] counts = new int[5];
            Dictionary<int, List<PlacedInstance>> built = Scatter(bt, species, counts);
            // Counts are published before groups: Pump checks only _pending, so Commit may read
            // _pendingCounts once _pending is set.
            lock (_publishLock) { if (gen != _gen) return; _pendingCounts = counts; _pending = built; }
         }
         catch (System.Exception ex)
         {
            WorldMapRenderLog.Log("flora scatter err: " + ex.Message);
            // On failure an empty map is published so Pump still commits and Ready turns true
            // instead of waiting forever.
            lock (_publishLock) if (gen == _gen) _pending = new Dictionary<int, List<PlacedInstance>>();
         }
      });
   }

   /// <summary>Main thread: commit the built instances once the scatter has finished.</summary>
   public void Pump()
   {
      // Commit runs once per Begin; later calls return at once while _committed stays set.
      if (_committed || _pending == null) return;
      Commit(_pending);
      _committed = true;
   }

   /// <summary>Runs the five placement passes (grass, plants, riparian, accents, rocks).</summary>
   private static Dictionary<int, List<PlacedInstance>> Scatter(BakedTerrain bt, List<FloraSpecies> species, int[] kindCounts)
   {
      Dictionary<int, List<PlacedInstance>> g = new();
      float half = bt.Half;
      ScatterPass(bt, species, half, GrassSpacing, 28193u, Kind.Grass, g, kindCounts);
      ScatterPass(bt, species, half, PlantSpacing, 37287u, Kind.Plant, g, kindCounts);
      ScatterPass(bt, species, half, RiparianSpacing, 16284u, Kind.Riparian, g, kindCounts);
      ScatterPass(bt, species, half, AccentSpacing, 11031u, Kind.Accent, g, kindCounts);
      ScatterPass(bt, species, half, RockSpacing, 22483u, Kind.Rock, g, kindCounts);
      return g;
   }

   /// <summary>One jittered grid pass over the uniform baked terrain for a single placement kind;
   /// jitter, acceptance, species pick, scale and rotation all come from the cell hash.</summary>
   private static void ScatterPass(BakedTerrain bt, List<FloraSpecies> species, float half,
      float spacing, uint salt, Kind kind,
      Dictionary<int, List<PlacedInstance>> g, int[] kindCounts)
   {
      // Cells per side truncate, so the far edge strip narrower than one spacing is only reached
      // by jitter; e.g. half 100, spacing 3 gives 66 cells covering -100..98.
      int n = Mathf.Max(1, (int)(half * 2f / spacing));
      for (int j = 0; j < n; j++)
      {
         for (int i = 0; i < n; i++)
         {
            // Keying the hash on cell index and salt, not on position, makes the layout repeat
            // exactly for the same terrain size and spacing; each pass's distinct salt
            // decorrelates passes that share a grid.
            ulong h = Hash((uint)i, (uint)j, salt);
            // Jitter, acceptance, species roll, scale, yaw and X tilt each read a different 16-bit
            // window of the same hash (shifts 0, 8, 16, 24, 32, 40, 48); windows at 0 and 8
            // overlap by 8 bits, as do the others.
            float px = Frac(h, 0), pz = Frac(h, 8);
            float x = -half + (i + px) * spacing;
            float z = -half + (j + pz) * spacing;
            // Jitter can push the last column or row past the map edge; such samples are dropped
            // rather than clamped.
            if (x > half || z > half) continue;
            if (bt.WaterAt(x, z)) continue;
            Biome b = bt.BiomeAt(x, z);
            bool isRock = kind == Kind.Rock;
            float accept;
            if (isRock)
            {
               if (b == Biome.Water || b == Biome.River) continue;
               accept = RockAccept(b);
            }
            else if (kind == Kind.Riparian)
            {
               if (b == Biome.Water || b == Biome.River) continue;
               if (b == Biome.Beach || b == Biome.Snow || b == Biome.Rock
                  || b == Biome.Desert || b == Biome.None || bt.SlopeDegAt(x, z) > NoFloraSlopeDeg) continue;
               float fl = bt.Flow01At(x, z);
               if (fl < RiparianFlowMin) continue;
               // Acceptance ramps linearly from 0 at flow 0.42 to 0.95 at 0.62 and above; e.g.
               // flow 0.52 gives 0.5 * 0.95 = 0.475.
               accept = Mathf.Clamp((fl - RiparianFlowMin) / (RiverFlowCap - RiparianFlowMin), 0f, 1f) * 0.95f;
            }
            else if (kind == Kind.Accent)
            {
               if (b == Biome.Water || b == Biome.River) continue;
               if (b == Biome.Beach || b == Biome.Snow || b == Biome.Rock
                  || bt.SlopeDegAt(x, z) > NoFloraSlopeDeg) continue;
               accept = 0.16f;
            }
            else
            {
               if (b == Biome.Water || b == Biome.River || b == Biome.Beach || b == Biome.Snow
                  || b == Biome.Rock || bt.SlopeDegAt(x, z) > NoFloraSlopeDeg) continue; // slope ban
               // Grass and Plant share the same exclusions and slope ban, differing only in the
               // acceptance table.
               accept = kind == Kind.Grass ? GrassAccept(b) : Lushness[(int)b];
            }
            // Frac(h,16) is both the acceptance roll and the tint brightness jitter, so accepted
            // cells only ever use the low part of that jitter range when accept is below 1; e.g.
            // accept 0.25 keeps rolls up to 0.25, giving brightness 0.93 to 0.96.
            if (Frac(h, 16) > accept) continue;
            int si = PickSpecies(species, b, kind, Frac(h, 24));
            if (si < 0) continue;
            FloraSpecies sp = species[si];
            // A second hash with a changed salt feeds the Z tilt and the tint, because the first
            // hash's bits past shift 48 are already used up.
            ulong h2 = Hash((uint)i, (uint)j, salt ^ 0x5BD1u);
            // Accent trees use a fixed 0.20 to 0.38 scale instead of the species range, and the
            // sapling tint.
            bool sapling = kind == Kind.Accent && sp.IsTree; // accent trees are placed as saplings
            float s = sapling ? Mathf.Lerp(0.20f, 0.38f, Frac(h, 32))
               : Mathf.Lerp(sp.MinScale, sp.MaxScale, Frac(h, 32));
            float yaw = Frac(h, 40) * System.MathF.PI * 2f;
            float tiltX = (Frac(h, 48) - 0.5f) * 0.18f;
            float tiltZ = (Frac(h2, 0) - 0.5f) * 0.18f;
            float gy = bt.HeightAt(x, z);
            Basis bas = Basis.FromEuler(new Vector3(tiltX, yaw, tiltZ), EulerOrder.Yxz)
               .Scaled(Vector3.One * s);
            Transform3D t = new(bas, new Vector3(x, gy, z));
            float t01 = bt.Temp01At(x, z);
            Color col = Variation(b, isRock, gy, bt.Amplitude, t01, h2, kind == Kind.Riparian, sapling);
            if (!g.TryGetValue(si, out List<PlacedInstance> w)) g[si] = w = new List<PlacedInstance>();
            w.Add(new PlacedInstance(t, col));
            kindCounts[(int)kind]++;
         }
      }
   }

   /// <summary>Assigns an impostor card to a species. Before Commit the card is kept and built
   /// during Commit; afterwards the card group is built at once.</summary>
   public void SetImpostorCard(int speciesIndex, Mesh card)
   {
      if (card == null || _lib == null) return;
      if (speciesIndex < 0 || speciesIndex >= _lib.Species.Count) return;
      _lib.Species[speciesIndex].ImpostorCard = card;
      // The species gets the card either way; only the MultiMesh build waits for Commit.
      if (!_committed)
      {
         // Card landed before Commit: defer, flush in Commit.
         _readyCards[speciesIndex] = card;
         return;
      }
      BuildImpostorGroup(speciesIndex, card);
   }

   /// <summary>Card mode for group si: sets the card's fade band 165→240, adds a sibling
   /// MultiMesh carrying the card with the group's instances, and fades the species' own
   /// materials over the same band.</summary>
   private void BuildImpostorGroup(int si, Mesh card)
   {
      RenderThread.AssertMain("FloraLayer.BuildImpostorGroup");
      if (_world == null || _committedGroups == null) return;
      // A species with no placed instances gets no card node and is not counted in ImpostorGroups.
      if (!_committedGroups.TryGetValue(si, out List<PlacedInstance> inst) || inst.Count == 0) return;
      if (card.GetSurfaceCount() > 0
         && card.SurfaceGetMaterial(0) is ShaderMaterial cardMat)
      {
         // Card fade and mesh fade use the same 165 to 240 band, so one representation takes over
         // as the other fades.
         cardMat.SetShaderParameter("fade_near", 165.0f);
         cardMat.SetShaderParameter("fade_far", 240.0f);
      }

      // The card shares the group's transforms and tints, with no material override so the mesh's
      // own surface material draws it.
      AddSubmesh(_lib.Species[si].Name + "_imp", card, null, inst);
      EnableMeshFade(_lib.Species[si].BodyMat);
      EnableMeshFade(_lib.Species[si].LeafMat);
      ImpostorGroups++;
   }

   /// <summary>Sets the mesh fade band (165→240) on a species material.</summary>
   private static void EnableMeshFade(ShaderMaterial m)
   {
      if (m == null) return;
      m.SetShaderParameter("mesh_fade_near", 165.0f);
      m.SetShaderParameter("mesh_fade_far", 240.0f);
   }

   /// <summary>Toggle visibility of all committed flora nodes.</summary>
   public void ToggleVisible()
   {
      _visible = !_visible;
      for (int i = 0; i < _instances.Count; i++)
         if (GodotObject.IsInstanceValid(_instances[i]))
            _instances[i].Visible = _visible;
   }

   /// <summary>Frees all committed flora nodes and resets the counters.</summary>
   public void Clear()
   {
      // Nodes are copied and the list emptied before freeing, so _instances holds no stale nodes
      // afterwards.
      List<MultiMeshInstance3D> old = new(_instances);
      _instances.Clear();
      for (int i = 0; i < old.Count; i++)
         if (GodotObject.IsInstanceValid(old[i]))
            old[i].QueueFree();
      InstanceCount = 0;
      ImpostorGroups = 0;
      RiparianCount = 0;
      AccentCount = 0;
      // Clearing groups stops a late SetImpostorCard from building cards for freed flora.
      _committedGroups = null;
      _readyCards.Clear();
   }

   /// <summary>Main thread: adds body and leaf MultiMeshes per species group, publishes the
   /// counts, then builds any impostor cards that arrived early.</summary>
   private void Commit(Dictionary<int, List<PlacedInstance>> groups)
   {
      RenderThread.AssertMain("FloraLayer.Commit");
      if (_world == null) return;
      int total = 0;
      foreach (KeyValuePair<int, List<PlacedInstance>> kv in groups)
      {
         // Keys are indices into the species list captured in Begin, so the library's list must
         // keep the same order until Commit.
         FloraSpecies sp = _lib.Species[kv.Key];
         List<PlacedInstance> inst = kv.Value;
         if (inst.Count == 0) continue;
         // Body and leaf are separate nodes sharing the same instance list, so GroupCount rises by
         // up to two per species.
         AddSubmesh(sp.Name, sp.BodyMesh, sp.BodyMat, inst);
         AddSubmesh(sp.Name + "_leaf", sp.LeafMesh, sp.LeafMat, inst);
         total += inst.Count;
      }
      InstanceCount = total;
      if (_pendingCounts != null)
      {
         RiparianCount = _pendingCounts[(int)Kind.Riparian];
         AccentCount = _pendingCounts[(int)Kind.Accent];
      }
      // Groups must be stored before flushing early cards, since BuildImpostorGroup returns
      // without them.
      _committedGroups = groups;
      foreach (KeyValuePair<int, Mesh> kv in _readyCards)
         BuildImpostorGroup(kv.Key, kv.Value);
      _readyCards.Clear();
   }

   /// <summary>Adds one MultiMeshInstance3D under the world node for a mesh and its instances.</summary>
   private void AddSubmesh(string name, Mesh mesh, Material mat, List<PlacedInstance> inst)
   {
      // A species with no leaf or body mesh just skips that node.
      if (mesh == null) return;
      MultiMesh mm = new()
      {
         TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
         UseColors = true,
         Mesh = mesh,
         InstanceCount = inst.Count
      };
      for (int i = 0; i < inst.Count; i++)
      {
         mm.SetInstanceTransform(i, inst[i].Transform);
         mm.SetInstanceColor(i, inst[i].Tint);
      }
      // New nodes take the current toggle state, so flora added after hiding stays hidden.
      MultiMeshInstance3D mmi = new() { Multimesh = mm, Name = "Flora_" + name, Visible = _visible };
      if (mat != null) mmi.MaterialOverride = mat;
      _world.AddChild(mmi);
      _instances.Add(mmi);
   }

   private static ulong Hash(uint a, uint b, uint c)
   {
      // Each input is multiplied by its own odd constant before mixing, so swapping i and j gives
      // a different hash.
      ulong x = a * 0x9E3779B97F4A7C15UL ^ b * 0xC2B2AE3D27D4EB4FUL ^ c * 0x165667B19E3779F9UL;
      x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
      x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
      return x ^ (x >> 31);
   }

   /// <summary>
   /// Takes 16 bits from the given shift and maps them to [0, 1); 1 itself is never returned.
   /// </summary>
   private static float Frac(ulong h, int shift) => ((h >> shift) & 0xFFFF) / 65536f;
}
