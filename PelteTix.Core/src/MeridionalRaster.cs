using System;
using System.Threading;
using SkiaSharp;

namespace PelteTix.Core;

/// <summary>
/// A propellant raster of the meridional half-section of a revolved grain, including the fore and
/// aft end faces.
/// </summary>
/// <remarks>
/// <para>
/// The grid covers the grain from the axis to the outer radius, with a margin of columns ahead of
/// the head face and aft of the aft face. Each cell is inert, propellant or void; the void is the
/// port and whatever reaches it, plus the end margins whose faces are allowed to burn.
/// </para>
/// <para>
/// The erosion over this grid yields per-station port radii, per-station radial and axial burning
/// areas, and per-row burn depths for the section stations, all as functions of burn depth.
/// </para>
/// </remarks>
public sealed class MeridionalRaster
{
    /// <summary>
    /// Density target for the grain cross-section: bounded below by two hundred cells up the radius
    /// and above by a nine-million-cell grid.
    /// </summary>
    private const double TargetPixelsPerInch = 1000;
    /// <summary>
    /// Preview and simulation each have a density target, a total-cell cap and a radial floor; see
    /// ChooseScale for how they combine.
    /// </summary>
    private const long MaxTotalPixels = 9_000_000;
    private const int MinRadialPixels = 200;

    /// <summary>
    /// The coarser density used for <see cref="MeridionalFidelity.Preview"/>.
    /// </summary>
    private const double PreviewTargetPixelsPerInch = 250;
    private const long PreviewMaxTotalPixels = 250_000;
    private const int PreviewMinRadialPixels = 60;

    /// <summary>Columns of void kept between the head face and the grain, and aft of it.</summary>
    private const int AxialMarginPixels = 2;

    private const int BackgroundArgb = unchecked((int)0xFF808080);
    private const int BurntArgb = unchecked((int)0xFFFFFFFF);
    private const int PropellantArgb = unchecked((int)0xFF000000);
    /// <summary>
    /// Stations ahead of the mouth must carry more than 2 % of the total burning area, so a port
    /// opening at the head with almost nothing feeding it is not taken as the mouth.
    /// </summary>
    private const double ForwardFlowFloor = 0.02;

    private readonly double mLength;
    private readonly double mRadius;
    private readonly MeridionalOutline mOutline;
    /// <summary>
    /// 0 = both ends burn, 1 = only the aft face burns, 2 = both ends inhibited.
    /// </summary>
    private readonly int mEndsInhibited;

    private RevolvedErosionResult mErosion;
    private BurnEroder mEroder;
    private byte[] mClass;

    private const byte ClassBackground = 0;
    private const byte ClassPropellant = 1;
    private const byte ClassVoid = 2;

    private double[][] mPortRadius;
    public const int PortStationCount = 100;
    private double[][] mStationRadialArea;
    private double[][] mStationAxialArea;
    public const int StationCount = 100;
    public const int SectionStationCount = 400;
    private double[][] mSectionBurnDepth;
    private MouthMemo mMouthMemo;

    public MeridionalRaster(double length, double diameter, double coreDiameter,
        double coreLength, double coreTipDiameter, int endsInhibited, MeridionalFidelity fidelity = MeridionalFidelity.Simulation)
    {
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
        if (diameter <= 0) throw new ArgumentOutOfRangeException(nameof(diameter));
        if (coreDiameter < 0) throw new ArgumentOutOfRangeException(nameof(coreDiameter));
        if (coreTipDiameter < 0) throw new ArgumentOutOfRangeException(nameof(coreTipDiameter));
        if (coreLength < 0) throw new ArgumentOutOfRangeException(nameof(coreLength));
        if (endsInhibited < 0 || endsInhibited > 2) throw new ArgumentOutOfRangeException(nameof(endsInhibited));

        mLength = length;
        mRadius = diameter / 2;
        mOutline = MeridionalOutline.For(length, diameter, coreDiameter, coreLength, coreTipDiameter);
        mEndsInhibited = endsInhibited;
        Fidelity = fidelity;

        PixelsPerInch = ChooseScale(length, mRadius, fidelity);
        // Rounded to whole cells and never below one, so the grid can be slightly longer or
        // shorter than the grain; for example 3.0004 in at 1000 px/in gives 3000 columns.
        GrainColumns = Math.Max(1, (int)Math.Round(length * PixelsPerInch));
        Rows = Math.Max(1, (int)Math.Round(mRadius * PixelsPerInch));
        // Width adds a margin on both ends; margins take no station.
        Width = GrainColumns + 2 * AxialMarginPixels;
    }

    /// <summary>
    /// The raster of an arbitrary revolved outline. The constructor above derives its outline from
    /// the closed-form family's parameters, but an outline that was read off a drawing has no such
    /// parameters - what it has is a profile, and the profile is all this grid needs.
    /// </summary>
    public MeridionalRaster(MeridionalOutline outline, int endsInhibited, MeridionalFidelity fidelity = MeridionalFidelity.Simulation)
    {
        if (outline == null) throw new ArgumentNullException(nameof(outline));
        if (endsInhibited < 0 || endsInhibited > 2) throw new ArgumentOutOfRangeException(nameof(endsInhibited));

        mLength = outline.Length;
        mRadius = outline.Radius;
        mOutline = outline;
        mEndsInhibited = endsInhibited;
        Fidelity = fidelity;

        PixelsPerInch = ChooseScale(mLength, mRadius, fidelity);
        GrainColumns = Math.Max(1, (int)Math.Round(mLength * PixelsPerInch));
        Rows = Math.Max(1, (int)Math.Round(mRadius * PixelsPerInch));
        Width = GrainColumns + 2 * AxialMarginPixels;
    }

    public double PixelsPerInch { get; }
    public int Width { get; }
    public int Rows { get; }
    public int GrainColumns { get; }

    /// <summary>Which raster this is - see <see cref="MeridionalFidelity"/>.</summary>
    public MeridionalFidelity Fidelity { get; }

    private bool AftFaceBurns => mEndsInhibited < 2;
    private bool HeadFaceBurns => mEndsInhibited == 0;

    /// <summary>
    /// The radius of a row's centre: row 0 is at the outer wall, the last row at the axis.
    /// </summary>
    private double RowCenterRadius(int y)
        => (Rows - y - 0.5) / PixelsPerInch;

    public double[] RowWeights()
    {
        double dy2 = 1.0 / PixelsPerInch;
        var weights = new double[Rows];
        for (int r = 0; r < Rows; r++)
        {
            // Rows[0] is the outer wall and Rows[Rows-1] the bore; each weight is the volume of the
            // ring the cell sweeps out about the axis.
            weights[r] = 2 * Math.PI * RowCenterRadius(r) * dy2 * dy2;
        }
        return weights;
    }

    private double ColumnCenterZ(int x) => (x - AxialMarginPixels + 0.5) / PixelsPerInch;

    /// <summary>
    /// The meridional cross-section of the grain: 0 = inert, 1 = propellant, 2 = void. Void is what
    /// the flood below leaves standing - the port, and any cavity that reaches it - so the faces the
    /// gas can actually escape through are exactly the propellant cells that touch a void cell.
    /// </summary>
    private byte[] Classify()
    {
        var cls = new byte[Width * Rows];
        int gridStart = AxialMarginPixels;
        int gridEnd = AxialMarginPixels + GrainColumns;
        // A burning face gets a void margin, so the flood and erosion see an open face there; an
        // inhibited face gets inert cells, which never burn.
        byte headMarginClass = HeadFaceBurns ? (byte)2 : (byte)0;
        byte aftMarginClass = AftFaceBurns ? (byte)2 : (byte)0;
        for (int y = 0; y < Rows; y++)
        {
            int rowStart = y * Width;
            for (int x = 0; x < gridStart; x++) cls[rowStart + x] = headMarginClass;
            for (int x = gridEnd; x < Width; x++) cls[rowStart + x] = aftMarginClass;
        }

        // Two slots per span; the extra two leave room beyond the outline's point count.
        var spans = new double[mOutline.Z.Length + 2];
        var outerHi = new double[Width];
        for (int x = gridStart; x < gridEnd; x++)
        {
            int spanCount = mOutline.SpansAt(ColumnCenterZ(x), spans);
            for (int s = 0; s < spanCount; s++)
            {
                double lo = spans[2 * s];
                double hi = spans[2 * s + 1];
                // Highest span edge per column bounds the flood, so void outside the grain's outer
                // surface is never created.
                if (hi > outerHi[x]) outerHi[x] = hi;
                for (int y = 0; y < Rows; y++)
                {
                    double r = RowCenterRadius(y);
                    // Half-open, so a span edge that lands on a row centre belongs to exactly one
                    // side.
                    if (r <= hi && r > lo) cls[y * Width + x] = 1;
                }
            }
        }

        FloodVoid(cls, gridStart, gridEnd, outerHi);
        return cls;
    }

    /// <summary>
    /// Marks the void that connects to the bore or to a free end. Inert cells that are not reached
    /// stay inert.
    /// </summary>
    private void FloodVoid(byte[] cls, int firstColumn, int endColumn, double[] outerHi)
    {
        // Starts at four pushes per row and doubles as needed; the stack is explicit so large
        // grids cannot overflow the call stack.
        var stack = new int[Rows * 4];
        int top = 0;

        void Seed(int x, int y)
        {
            // Only the grain columns are flooded; the margins are already classified.
            if (x < firstColumn || x >= endColumn || y < 0 || y >= Rows) return;
            // Cells outside the outline's outer radius at this column are not part of the grain.
            if (RowCenterRadius(y) > outerHi[x]) return;
            int idx = y * Width + x;
            // Only inert cells are turned to void; propellant stops the flood, and already-void
            // cells are not pushed twice.
            if (cls[idx] != 0) return;
            cls[idx] = 2;
            if (top == stack.Length) Array.Resize(ref stack, stack.Length * 2);
            stack[top++] = idx;
        }

        int boreRow = Rows - 1;
        // Seeding the axis row floods the bore; a cavity sealed off from the axis and the burning
        // ends stays inert and never burns.
        for (int x = firstColumn; x < endColumn; x++) Seed(x, boreRow);
        if (HeadFaceBurns)
            for (int y = 0; y < Rows; y++) Seed(firstColumn, y);
        if (AftFaceBurns)
            for (int y = 0; y < Rows; y++) Seed(endColumn - 1, y);

        while (top > 0)
        {
            int idx = stack[--top];
            int x = idx % Width, y = idx / Width;
            Seed(x - 1, y);
            Seed(x + 1, y);
            Seed(x, y - 1);
            Seed(x, y + 1);
        }
    }

    /// <summary>
    /// The pixels of the model, exactly as they are handed to the erosion. Used for the raster
    /// dump, which is the check that the end faces and the core are really there.
    /// </summary>
    public int[] BuildPixels()
    {
        return Colour(Classify());
    }

    private static int[] Colour(byte[] cls)
    {
        var pixels = new int[cls.Length];
        for (int i = 0; i < cls.Length; i++)
            pixels[i] = cls[i] == 1 ? PropellantArgb : (cls[i] == 2 ? BurntArgb : BackgroundArgb);
        return pixels;
    }

    public SKBitmap BuildBitmap() => BurnEroder.BitmapFromArgb(BuildPixels(), Width, Rows);

    /// <summary>
    /// The full meridional erosion, run once and cached. The per-station tables are built from the
    /// cells' burn steps during the same run.
    /// </summary>
    public RevolvedErosionResult Erosion(IProgress<ProgressReport> progress = null, CancellationToken ct = default)
    {
        if (mErosion != null)
            return mErosion;

        mEroder = new BurnEroder();
        // The class grid and eroder are kept only while the table callback runs, which reads both,
        // and are released afterwards.
        mClass = Classify();
        using var bmp = BurnEroder.BitmapFromArgb(Colour(mClass), Width, Rows);
        mErosion = mEroder.RunRevolvedErosion(bmp, RowWeights(), PixelsPerInch, progress, ct,
            (burnStep, maxStep) => BuildTables(burnStep, maxStep));
        mEroder = null;
        mClass = null;
        return mErosion;
    }

    private void BuildTables(int[] burnStep, int maxStep)
    {
        BuildPortTable(burnStep, maxStep);
        BuildStationAreaTable(burnStep, maxStep);
        BuildSectionTable(burnStep);
    }

    private void BuildPortTable(int[] burnStep, int maxStep)
    {
        var table = new double[StationCount][];
        for (int station = 0; station < StationCount; station++)
        {
            int x = ColumnForStation(station);

            // Walked from the bore up: a row joins the port at the latest step of any row between it
            // and the axis, so the port radius only grows with the step. Rows reached after maxStep
            // are never read.
            var hist = new int[maxStep + 2];
            int perimeter = 0;
            for (int y = 0; y < Rows; y++)
            {
                // y counts from the axis, so row walks from the bore outwards.
                int row = Rows - 1 - y;
                int dist;
                if (mClass[row * Width + x] == 2)
                {
                    dist = 0;
                }
                else
                {
                    int step = burnStep[row * Width + x];
                    // A propellant cell never reached by the front gets the maximum distance,
                    // which ends the walk there.
                    dist = step > 0 ? step : int.MaxValue;
                }

                // Running maximum keeps the port radius monotone in step: a row joins only when
                // every row below it has also burnt.
                if (dist > perimeter) perimeter = dist;
                if (perimeter > maxStep) break;
                hist[perimeter]++;
            }

            var series = new double[maxStep + 1];
            int area = 0;
            for (int s = 0; s <= maxStep; s++)
            {
                area += hist[s];
                // Cumulative row count divided by density gives the radius; example: 150 rows open
                // at 1000 px/in is 0.15 in.
                series[s] = area / PixelsPerInch;
            }

            table[station] = series;
        }
        mPortRadius = table;
    }

    /// <summary>
    /// The grid column a station is read in. Stations order the grain along its axial length,
    /// not along the grid, which carries a margin at each end that belongs to no station.
    /// </summary>
    private int ColumnForStation(int station)
        => ColumnForStation(station, StationCount);

    private int ColumnForStation(int station, int stationCount)
    {
        // Samples the column at the station's centre; example: station 0 of 100 over 3000 columns
        // reads grain column 15.
        int cx = (int)(((station + 0.5) * GrainColumns) / stationCount);
        if (cx < 0) cx = 0;
        if (cx > GrainColumns - 1) cx = GrainColumns - 1;
        return cx + AxialMarginPixels;
    }

    /// <summary>
    /// The station a grid column belongs to.
    /// </summary>
    private int StationForColumn(int x)
    {
        int grainColumn = x - AxialMarginPixels;
        if (grainColumn < 0) grainColumn = 0;
        if (grainColumn > GrainColumns - 1) grainColumn = GrainColumns - 1;

        // Integer division spreads columns evenly; with 3000 columns, columns 0-29 go to station
        // 0.
        int station = grainColumn * StationCount / GrainColumns;
        return station > StationCount - 1 ? StationCount - 1 : station;
    }

    /// <summary>
    /// The stations' burning-area histograms, radial then axial, turned into step series. Each
    /// cell's weight is split between the two by the direction the front reaches that cell from -
    /// decided from its four neighbours' steps - and tallied in the station of its column.
    /// </summary>
    private void BuildStationAreaTable(int[] burnStep, int maxStep)
    {
        var cellWeights = RowWeights();
        int gridEnd = AxialMarginPixels + GrainColumns;
        var radialHist = new double[StationCount][];
        var axialHist = new double[StationCount][];
        for (int station = 0; station < StationCount; station++)
        {
            radialHist[station] = new double[maxStep + 1];
            axialHist[station] = new double[maxStep + 1];
        }

        for (int x = AxialMarginPixels; x < gridEnd; x++)
        {
            int station = StationForColumn(x);
            var radial = radialHist[station];
            var axial = axialHist[station];
            for (int y = 0; y < Rows; y++)
            {
                int step = burnStep[y * Width + x];
                if (step <= 0) continue;

                SplitFrontDirection(burnStep, y, x, step, out double radialFraction);
                double weight = cellWeights[y];
                radial[step] += weight * radialFraction;
                axial[step] += weight * (1 - radialFraction);
            }
        }

        mStationRadialArea = AreaSeries(radialHist, maxStep);
        mStationAxialArea = AreaSeries(axialHist, maxStep);
    }

    private double[][] AreaSeries(double[][] histograms, int maxStep)
    {
        var series = new double[StationCount][];
        for (int station = 0; station < StationCount; station++)
        {
            BurnEroder.AccumulateStepSeries(histograms[station], 0, 0, maxStep,
                mEroder.PerimeterSmoothingWindow, mEroder.TailExclusionMargin,
                out _, out _, out double[] area);
            // Rescaled by density, so the station table holds burning area per unit burn depth.
            for (int s = 0; s <= maxStep; s++) area[s] *= PixelsPerInch;
            series[station] = area;
        }
        return series;
    }

    /// <summary>
    /// How much of the front reaches this cell radially rather than axially, from the differences
    /// of its neighbours' steps. Only reached or void neighbours count; where only one side
    /// qualifies, the gap to this cell stands in for the difference.
    /// </summary>
    private void SplitFrontDirection(int[] burnStep, int y, int x, int step, out double radialFraction)
    {
        double axial = Difference(NeighbourStep(burnStep, y, x - 1, out bool xLow),
            xLow, NeighbourStep(burnStep, y, x + 1, out bool xHigh), xHigh, step);
        double radial = Difference(NeighbourStep(burnStep, y - 1, x, out bool yLow),
            yLow, NeighbourStep(burnStep, y + 1, x, out bool yHigh), yHigh, step);

        double front = axial * axial + radial * radial;
        // With no usable neighbour in either direction the cell's whole weight goes to radial
        // area.
        radialFraction = front > 0 ? radial * radial / front : 1;
    }

    private static double Difference(double low, bool lowOk, double high, bool highOk, int center)
    {
        // Central difference when both neighbours qualify; otherwise a one-sided gap to this cell.
        if (lowOk && highOk) return (high - low) / 2;
        if (lowOk) return center - low;
        if (highOk) return high - center;
        return 0;
    }

    private double NeighbourStep(int[] burnStep, int y, int x, out bool available)
    {
        if (y < 0 || y >= Rows || x < 0 || x >= Width)
        {
            available = false;
            return 0;
        }

        int idx = y * Width + x;
        if (mClass[idx] == 2)
        {
            // Void counts as reached at step zero.
            available = true;
            return 0;
        }

        if (mClass[idx] == 0)
        {
            available = false;
            return 0;
        }

        int n = burnStep[idx];
        // Propellant never reached by the front (step 0) does not count as a neighbour.
        available = n > 0;
        return n;
    }

    public double StationRadialArea(int station, double depth)
    {
        // Every public reader runs the erosion first, since the tables stay null until its
        // callback has run.
        Erosion(); // The cached series are written when the erosion runs.
        return StationArea(mStationRadialArea, station, depth);
    }

    public double StationAxialArea(int station, double depth)
    {
        Erosion();
        return StationArea(mStationAxialArea, station, depth);
    }

    private double StationArea(double[][] table, int station, double depth)
    {
        if (table == null || station < 0 || station >= StationCount) return 0;

        double area = InterpolateAt(table[station], depth);
        return area > 0 ? area : 0;
    }

    public double PortPerimeterAt(int station, double depth)
    {
        Erosion();
        return mPortRadius == null || station < 0 || station >= StationCount
            ? 0
            : 2 * Math.PI * PortRadiusAt(station, depth);
    }

    /// <summary>
    /// The burn depth at each row of every section-station column, from the same front-arrival
    /// steps that drive the erosion.
    /// </summary>
    public double[][] SectionBurnDepths()
    {
        Erosion();
        return mSectionBurnDepth;
    }

    /// <summary>The radius of grid row <paramref name="y"/>'s centre line, in inches.</summary>
    public double RowRadius(int y) => RowCenterRadius(y);

    /// <summary>
    /// The per-row burn depths of the section stations: 0 where the cell is not propellant, and
    /// infinity where the front never reaches it.
    /// </summary>
    private void BuildSectionTable(int[] burnStep)
    {
        var table = new double[SectionStationCount][];
        double dy = 1.0 / PixelsPerInch;
        for (int s = 0; s < SectionStationCount; s++)
        {
            int x = ColumnForStation(s, SectionStationCount);
            var row = new double[Rows];
            for (int y = 0; y < Rows; y++)
            {
                int cell = y * Width + x;
                if (mClass[cell] != 1)
                {
                    row[y] = 0;
                    continue;
                }

                int step = burnStep[cell];
                // Step times cell size gives depth in inches; example: step 40 at 200 px/in is 0.2
                // in.
                row[y] = step > 0 ? step * dy : double.PositiveInfinity;
            }
            table[s] = row;
        }
        mSectionBurnDepth = table;
    }

    /// <summary>
    /// The port's free cross-section area at a station and burn depth.
    /// </summary>
    public double PortAreaAt(int station, double depth)
    {
        Erosion();
        if (mPortRadius == null || station < 0 || station >= StationCount) return 0;

        double radius = PortRadiusAt(station, depth);
        return Math.PI * radius * radius;
    }

    /// <summary>
    /// The area of the port opening into the chamber at a burn depth: the aftmost station whose port
    /// is open, has not yet reached the outer row, and has more than a small share of the burning
    /// area ahead of it.
    /// </summary>
    public double MouthPortArea(double depth)
    {
        Erosion();
        if (mPortRadius == null) return 0;

        // The same depth is often asked for several times in a row.
        if (mMouthMemo is { } memo && memo.Depth.Equals(depth)) return memo.Area;

        double area = ComputeMouthPortArea(depth);
        mMouthMemo = new MouthMemo(depth, area);
        return area;
    }

    private double ComputeMouthPortArea(double depth)
    {
        // Centre radius of the outermost row; a port this wide has burnt through to the wall and
        // is skipped.
        double outerRow = (Rows - 0.5) / PixelsPerInch;

        // The burning area of all stations ahead of each station, and of the whole grain.
        var stationArea = new double[StationCount];
        double total = 0;
        for (int station = 0; station < StationCount; station++)
        {
            // Stored before adding this station, so each entry is the area strictly ahead of it.
            stationArea[station] = total;
            total += StationRadialArea(station, depth) + StationAxialArea(station, depth);
        }

        // Aft first: the aftmost qualifying station is the mouth.
        for (int station = StationCount - 1; station >= 0; station--)
        {
            double radius = PortRadiusAt(station, depth);
            if (radius >= outerRow) continue;

            if (radius <= 0) continue;
            if (stationArea[station] <= total * ForwardFlowFloor) continue;
            return Math.PI * radius * radius;
        }
        return 0;
    }

    /// <summary>Whether the port is open at a station and burn depth.</summary>
    public bool PortOpenAt(int station, double depth) => PortAreaAt(station, depth) > 0;

    /// <summary>The burn depth at which the grain is gone.</summary>
    public double WebThickness => (Erosion().SurfaceAreas.Length - 1) / PixelsPerInch;

    /// <summary>The initial grain volume, cubic inches.</summary>
    public double InitialPropellantVolume => Erosion().PropellantVolumes[0];

    /// <summary>The burning propellant surface area of every face - port and free ends
    /// together - at the given burn depth. See <see cref="RevolvedErosionResult.SurfaceAreas"/>.</summary>
    public double SurfaceAreaAt(double depth) => InterpolateAt(Erosion().SurfaceAreas, depth);

    /// <summary>The remaining propellant volume, cubic inches. See
    /// <see cref="RevolvedErosionResult.PropellantVolumes"/>.</summary>
    public double PropellantVolumeAt(double depth) => InterpolateAt(Erosion().PropellantVolumes, depth);

    private double PortRadiusAt(int station, double depth)
    {
        var series = mPortRadius[station];

        // A closed port at the step below this depth stays closed, without interpolating towards
        // the next step.
        int f = (int)Math.Floor(Math.Max(0, depth) * PixelsPerInch);
        // Without this, a series of 0 then r would interpolate a partly open port between steps.
        if (f < series.Length && series[f] <= 0) return 0;

        return InterpolateAt(series, depth);
    }

    private double InterpolateAt(double[] series, double depth)
    {
        if (depth < 0) depth = 0;
        double pos = depth * PixelsPerInch;
        int maxD = series.Length - 1;
        int fd = (int)Math.Floor(pos);

        // Past the end of the series the grain is gone.
        if (fd > maxD) return 0;

        int i1 = Math.Min(fd + 1, maxD);
        double frac = pos - fd;
        return series[fd] + (series[i1] - series[fd]) * frac;
    }

    private static double ChooseScale(double length, double radius, MeridionalFidelity fidelity)
    {
        bool preview = fidelity == MeridionalFidelity.Preview;
        double targetDensity = preview ? PreviewTargetPixelsPerInch : TargetPixelsPerInch;
        long maxTotalPixels = preview ? PreviewMaxTotalPixels : MaxTotalPixels;
        int minRadialPixels = preview ? PreviewMinRadialPixels : MinRadialPixels;

        double pixelsPerInch = targetDensity;
        double area = length * radius;
        // Example: a 10 in by 2 in half-section at 1000 px/in is 20 million cells, so density
        // drops to sqrt(9e6 / 20), about 671 px/in.
        if (area * pixelsPerInch * pixelsPerInch > maxTotalPixels)
            pixelsPerInch = Math.Sqrt(maxTotalPixels / area);
        // The radial floor may push back over the cell cap, but never above the target density.
        if (radius * pixelsPerInch < minRadialPixels)
            pixelsPerInch = Math.Min(targetDensity, minRadialPixels / radius);
        return pixelsPerInch;
    }

    /// <summary>
    /// The last <see cref="MouthPortArea"/> result, kept because the same depth is often asked for
    /// again.
    /// </summary>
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
