using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D;

// The mesh cache. A mesh is a function of the grain *geometry*, and
// nothing else -- not of the port flows, not of the time. So it belongs
// in the render, keyed by that geometry: a simulation that branches or
// replays rebuilds nothing.

public sealed class GrainMeshCache
{
	/// <summary>
	/// One entry per distinct geometry. It holds at most one mesh and one burn field per byte
	/// budget, and lives until Clear.
	/// </summary>
	readonly Dictionary<GrainMeshKey, Entry> _entries = new();

	sealed class Entry
	{
		public GrainMesh Mesh;
		/// <summary>
		/// Keyed by the exact budgetBytes passed in, so a field built under one budget is never
		/// handed out for another.
		/// </summary>
		public readonly Dictionary<long, BurnDepthField> Fields = new();
	}

	public int Count
	{
		get { return _entries.Count; }
	}

	/// <summary>
	/// Walks every entry on each read, so the cost grows with the number of cached geometries.
	/// </summary>
	public int FieldCount
	{
		get
		{
			int n = 0;
			foreach (KeyValuePair<GrainMeshKey, Entry> kv in _entries)
			{
				n += kv.Value.Fields.Count;
			}
			return n;
		}
	}

	/// <summary>
	/// Drops meshes and fields together. Meshes and fields already returned stay referenced by
	/// their callers.
	/// </summary>
	public void Clear()
	{
		_entries.Clear();
	}

	/// <summary>
	/// A null grain throws. A grain with no key is rebuilt on every call and never stored; any
	/// other grain is built once per key.
	/// </summary>
	public GrainMesh Mesh(Grain grain)
	{
		if (grain == null)
		{
			throw new ArgumentNullException("grain");
		}

		GrainMeshKey key;
		if (!GrainMeshKey.TryFor(grain, out key))
		{
			return BuildMesh(grain);
		}

		Entry entry = EntryFor(key);
		// An entry created first by BurnField has no mesh until Mesh is asked for it. If BuildMesh
		// throws, the entry stays with a null mesh and the next call tries again.
		if (entry.Mesh == null)
		{
			entry.Mesh = BuildMesh(grain);
		}
		return entry.Mesh;
	}

	public BurnDepthField BurnField(Grain grain, long budgetBytes)
	{
		if (grain == null)
		{
			throw new ArgumentNullException("grain");
		}

		// Returns before any key or entry is made, so unburnable types never leave empty entries
		// behind.
		if (!VoxelGrainMesher.CanBurn(grain.GrainType))
		{
			return null;
		}

		GrainMeshKey key;
		if (!GrainMeshKey.TryFor(grain, out key))
		{
			// Without a key the field is built fresh on every call and not cached.
			return VoxelGrainMesher.BuildBurnField(grain, budgetBytes);
		}

		Entry entry = EntryFor(key);
		BurnDepthField field;
		if (entry.Fields.TryGetValue(budgetBytes, out field))
		{
			return field;
		}

		field = VoxelGrainMesher.BuildBurnField(grain, budgetBytes);
		// The same grain asked with two budgets ends up holding two fields.
		entry.Fields[budgetBytes] = field;
		return field;
	}

	/// <summary>
	/// Creates the entry on first touch.
	/// </summary>
	Entry EntryFor(GrainMeshKey key)
	{
		Entry entry;
		if (!_entries.TryGetValue(key, out entry))
		{
			entry = new Entry();
			_entries[key] = entry;
		}
		return entry;
	}

	/// <summary>
	/// The voxel mesher wins for a type that both it and the extruded mesher accept. Every other
	/// type falls through to the revolved mesher.
	/// </summary>
	static GrainMesh BuildMesh(Grain grain)
	{
		if (VoxelGrainMesher.CanMesh(grain.GrainType))
		{
			return VoxelGrainMesher.Build(grain);
		}

		if (GrainCrossSection.IsExtruded(grain.GrainType))
		{
			return ExtrudedGrainMesher.Build(grain);
		}

		return RevolvedGrainMesher.Build(grain);
	}
}

// What a mesh is a function of. Every length is compared exactly
// (double.Equals, so NaN is equal to itself); the two custom profiles
// are held by content hash. Value equality and hashing are
// content-based, so two sessions that describe the same grain share
// one entry.

public readonly struct GrainMeshKey : IEquatable<GrainMeshKey>
{
	const int GrainTypeCustom = 11;
	const int GrainTypeRevolved = 13;

	readonly int _type;
	readonly int _starPoints;

	// Endwise burning (Sring 2011) is geometry, not state: a mesh is
	// built for a finite length, so inhibiting an end is exactly a
	// different grain.
	readonly int _endsInhibited;
	readonly double _length;
	readonly double _diameter;
	readonly double _coreDiameter;
	readonly double _coreDiameterAft;
	readonly double _coreLength;
	readonly double _coreTipDiameter;
	readonly double _finLength;
	readonly double _finAxialLength;
	readonly double _finWidthFwd;
	readonly double _finWidthAft;
	readonly double _offset;
	readonly double _starMajorWidth;
	readonly double _starMinorWidth;
	readonly long _customShapeHash;
	readonly long _profileHash;

	GrainMeshKey(Grain grain)
	{
		_type = grain.GrainType;
		_starPoints = grain.StarPoints;
		_endsInhibited = grain.EndsInhibited;
		_length = grain.Length;
		_diameter = grain.Diameter;
		_coreDiameter = grain.CoreDiameter;
		_coreDiameterAft = grain.CoreDiameterAft;
		_coreLength = grain.CoreLength;
		_coreTipDiameter = grain.CoreTipDiameter;
		_finLength = grain.FinLength;
		_finAxialLength = grain.FinAxialLength;
		_finWidthFwd = grain.FinWidthFwd;
		_finWidthAft = grain.FinWidthAft;
		_offset = grain.Offset;
		_starMajorWidth = grain.StarMajorWidth;
		_starMinorWidth = grain.StarMinorWidth;
		_customShapeHash = grain.CustomShape == null ? 0L : grain.CustomShape.ContentHash();
		_profileHash = grain.RevolvedProfile == null ? 0L : grain.RevolvedProfile.ContentHash();
	}

	// False for a grain we do not have a mesher for; the caller builds
	// fresh in that case.
	public static bool TryFor(Grain grain, out GrainMeshKey key)
	{
		// key is default on every false return.
		key = default(GrainMeshKey);
		if (grain == null)
		{
			return false;
		}

		int type = grain.GrainType;
		// Types 10 and GrainTypeRevolved are keyable alongside the voxel and extruded types; any
		// other type gets no key.
		bool meshable = VoxelGrainMesher.CanMesh(type) || GrainCrossSection.IsExtruded(type)
			|| type == 10 || type == GrainTypeRevolved;
		if (!meshable)
		{
			return false;
		}

		// A custom or revolved grain missing its shape gets no key and is built fresh on each
		// call.
		if (type == GrainTypeCustom && grain.CustomShape == null)
		{
			return false;
		}

		if (type == GrainTypeRevolved && grain.RevolvedProfile == null)
		{
			return false;
		}

		key = new GrainMeshKey(grain);
		return true;
	}

	public bool Equals(GrainMeshKey other)
	{
		// Must compare exactly the fields set in the constructor and hashed in GetHashCode. A
		// mesh-relevant Grain field left out of any of the three lets different grains share one
		// mesh.
		return _type == other._type
			&& _starPoints == other._starPoints
			&& _endsInhibited == other._endsInhibited
			&& _length.Equals(other._length)
			&& _diameter.Equals(other._diameter)
			&& _coreDiameter.Equals(other._coreDiameter)
			&& _coreDiameterAft.Equals(other._coreDiameterAft)
			&& _coreLength.Equals(other._coreLength)
			&& _coreTipDiameter.Equals(other._coreTipDiameter)
			&& _finLength.Equals(other._finLength)
			&& _finAxialLength.Equals(other._finAxialLength)
			&& _finWidthFwd.Equals(other._finWidthFwd)
			&& _finWidthAft.Equals(other._finWidthAft)
			&& _offset.Equals(other._offset)
			&& _starMajorWidth.Equals(other._starMajorWidth)
			&& _starMinorWidth.Equals(other._starMinorWidth)
			&& _customShapeHash == other._customShapeHash
			&& _profileHash == other._profileHash;
	}

	public override bool Equals(object obj)
	{
		return obj is GrainMeshKey && Equals((GrainMeshKey)obj);
	}

	public override int GetHashCode()
	{
		// unchecked so the multiply-add wraps instead of throwing in a checked build.
		unchecked
		{
			int h = 17;
			h = h * 31 + _type;
			h = h * 31 + _starPoints;
			h = h * 31 + _endsInhibited;
			// Uses double.GetHashCode so the hash agrees with the double.Equals comparison in
			// Equals.
			h = h * 31 + _length.GetHashCode();
			h = h * 31 + _diameter.GetHashCode();
			h = h * 31 + _coreDiameter.GetHashCode();
			h = h * 31 + _coreDiameterAft.GetHashCode();
			h = h * 31 + _coreLength.GetHashCode();
			h = h * 31 + _coreTipDiameter.GetHashCode();
			h = h * 31 + _finLength.GetHashCode();
			h = h * 31 + _finAxialLength.GetHashCode();
			h = h * 31 + _finWidthFwd.GetHashCode();
			h = h * 31 + _finWidthAft.GetHashCode();
			h = h * 31 + _offset.GetHashCode();
			h = h * 31 + _starMajorWidth.GetHashCode();
			h = h * 31 + _starMinorWidth.GetHashCode();
			h = h * 31 + _customShapeHash.GetHashCode();
			h = h * 31 + _profileHash.GetHashCode();
			return h;
		}
	}
}
