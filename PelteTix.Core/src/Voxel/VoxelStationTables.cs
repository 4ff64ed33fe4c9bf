using System;

namespace PelteTix.Core.Voxel
{
	/// <summary>
	/// A grain's burn built from the voxel field: per-station tables by burn depth of port
	/// area, port perimeter and radial and axial fuel area, read by linear interpolation.
	/// </summary>
	public sealed class VoxelStationTables
	{
		/// <summary>Number of stations along the grain's length.</summary>
		public const int StationCount = 100;

		private readonly double mStepSize;
		private readonly double mCaseArea;
		private readonly double[][] mPortArea;       // [station][step], inclusive of step 0
		private readonly double[][] mPortPerimeter;  // [station][step]
		private readonly double[][] mRadialArea;     // [station][step]
		private readonly double[][] mAxialArea;      // [station][step]
		private MouthMemo mMouthMemo; // the last mouth port area computed, by depth

		internal VoxelStationTables(
			double stepSize,
			double caseArea,
			double[][] portArea,
			double[][] portPerimeter,
			double[][] radialArea,
			double[][] axialArea)
		{
			mStepSize = stepSize;
			mCaseArea = caseArea;
			mPortArea = portArea;
			mPortPerimeter = portPerimeter;
			mRadialArea = radialArea;
			mAxialArea = axialArea;
		}

		/// <summary>Port area at a station and burn depth, linearly interpolated.</summary>
		public double PortAreaAt(int station, double depth) => PortLookup(mPortArea, station, depth);

		/// <summary>
		/// Port perimeter at a station and depth, or 0 while the port is not open there.
		/// </summary>
		public double PortPerimeterAt(int station, double depth)
		{
			// The perimeter series is cut to zero where the port is closed, so it cannot show a
			// nonzero value before the port has opened.
			if (!(PortLookup(mPortArea, station, depth) > 0.0)) return 0.0;
			return Lookup(mPortPerimeter, station, depth);
		}

		/// <summary>Radial fuel area of a station at the depth.</summary>
		public double StationRadialArea(int station, double depth) => Lookup(mRadialArea, station, depth);

		/// <summary>Axial fuel area of a station at the depth.</summary>
		public double StationAxialArea(int station, double depth) => Lookup(mAxialArea, station, depth);

		public bool PortOpenAt(int station, double depth) => PortAreaAt(station, depth) > 0.0;

		/// <summary>
		/// The port area at the mouth: the port area of the last station, counted from the aft
		/// end, that is open, not yet at the case area, and has enough fuel area upstream.
		/// The result is memoised by depth.
		/// </summary>
		public double MouthPortArea(double depth)
		{
			var memo = mMouthMemo;
			// Only the latest depth is kept, and it is swapped in as a whole new object, so a
			// concurrent reader sees either the old pair or the new pair, never a mix.
			if (memo != null && memo.Depth.Equals(depth)) return memo.Area;
			double area = ComputeMouthPortArea(depth);
			mMouthMemo = new MouthMemo(depth, area);
			return area;
		}

		private double ComputeMouthPortArea(double depth)
		{
			// Fuel area upstream of each station.
			var upstreamFuel = new double[StationCount];
			double accumulated = 0.0;
			for (int i = 0; i < StationCount; i++)
			{
				// This counts the fuel of stations before this one, not including it. After the
				// loop, accumulated holds the total over all stations.
				upstreamFuel[i] = accumulated;
				accumulated += System.Math.Max(0.0, StationRadialArea(i, depth))
					+ System.Math.Max(0.0, StationAxialArea(i, depth));
			}

			for (int station = StationCount - 1; station >= 0; station--)
			{
				double port = PortAreaAt(station, depth);
				// The 0.1 % margin treats a port within rounding of the case as burnt out.
				if (port >= mCaseArea * 0.999) continue; // burnt out to the case
				if (port <= 0.0) continue;             // not open yet
				// A station needs more than 2 % of the total fuel area before it. With a total of
				// 50, upstream fuel must exceed 1.
				if (upstreamFuel[station] <= accumulated * ForwardFlowFloor) continue;

				return port;
			}
			return 0.0;
		}

		// Share of the total fuel area that must lie upstream of a station for it to count.
		private const double ForwardFlowFloor = 0.02;

		private double PortLookup(double[][] table, int station, double depth)
		{
			if (table == null || station < 0 || station >= StationCount) return 0.0;
			double[] series = table[station];
			if (series == null || series.Length == 0) return 0.0;
			// This returns zero only when the step at or below the depth is closed. A port that
			// opens mid-step therefore reads zero until the depth reaches that step.
			int step = depth <= 0.0 ? 0 : (int)(depth / mStepSize);
			if (step < series.Length && series[step] <= 0.0) return 0.0; // not open at this step
			return Interpolate(series, depth);
		}

		private double Lookup(double[][] table, int station, double depth)
		{
			if (table == null || station < 0 || station >= StationCount) return 0.0;
			return Interpolate(table[station], depth);
		}

		/// <summary>
		/// Linear in the depth between adjacent steps, clamped to the first and last values.
		/// </summary>
		private double Interpolate(double[] series, double depth)
		{
			if (series == null || series.Length == 0) return 0.0;
			if (depth <= 0.0) return series[0];
			double at = depth / mStepSize;
			int last = series.Length - 1;
			// Depths past the table's end hold the last value instead of extrapolating.
			if (at >= last) return series[last];
			int low = (int)at;
			double frac = at - low;
			return series[low] * (1.0 - frac) + series[low + 1] * frac;
		}

		private sealed class MouthMemo
		{
			public readonly double Depth;
			public readonly double Area;

			public MouthMemo(double depth, double area)
			{
				Depth = depth;
				Area = area;
			}
		}
	}
}
