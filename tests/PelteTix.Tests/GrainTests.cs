/*
 * Checks grain geometry and motor file handling against hand-worked figures. BATES, star and D
 * grains are compared with closed-form areas, ports, webs and volumes before and after a burn
 * step, and slice sums and a 3D burn field are held to the same totals. Motors are saved, read
 * back and built from an imported file. Each test instance swaps the static propellant resolver,
 * propellant adder and activation check for ones bound to its own list and the licence gate.
 * Dispose puts the saved delegates back, revokes the licence and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelteTix.Core;
using PelteTix.Core.OpenMotorImport;
using PelteTix.Core.Render3D;
using Xunit;

namespace PelteTix.Tests;

/// <summary>These tests set process-wide statics (Grain.ResolvePropellant, Grain.UseEroderForSA,
/// Motor.IsActivated, the licence gate), so they run on their own, never beside another class.</summary>
[CollectionDefinition("Grain", DisableParallelization = true)]
public class GrainCollection
{
}

[Collection("Grain")]
public class GrainTests : IDisposable
{
    /// <summary>
    /// Per-instance list that the resolver and adder close over; xUnit builds a new instance per
    /// test, so propellants added in one test are not visible in the next.
    /// </summary>
    private readonly List<Propellant> _propellants = new();
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the delegates that were
    /// in place before the constructor swaps them, which is what Dispose restores.
    /// </summary>
    private readonly Func<string, Propellant> _savedResolver = Grain.ResolvePropellant;
    private readonly Func<bool> _savedActivated = Motor.IsActivated;
    private readonly Action<Propellant> _savedAdd = Motor.AddPropellant;
    /// <summary>
    /// The GUID suffix gives each instance its own folder, and Dispose removes it recursively with
    /// whatever the test wrote.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "peltetix-grain-" + Guid.NewGuid().ToString("N"));

    public GrainTests()
    {
        Directory.CreateDirectory(_dir);
        // FirstOrDefault yields null for a name not in the list, which is the case where setting
        // Grain.Propellant throws, as tested below.
        Grain.ResolvePropellant = name => _propellants.FirstOrDefault(p => p.Name == name);
        Motor.AddPropellant = p => _propellants.Add(p);
        // Saving follows the licence gate, as the application wires it.
        Motor.IsActivated = () => LicenseGate.IsLicensed();
        // KNSB has to be in the list before any grain's Propellant is set to "KNSB", or the setter
        // refuses it.
        _propellants.Add(Knsb());
    }

    public void Dispose()
    {
        Grain.ResolvePropellant = _savedResolver;
        Motor.IsActivated = _savedActivated;
        Motor.AddPropellant = _savedAdd;
        LicenseGate.RevokeLicenseForTesting();
        Directory.Delete(_dir, true);
    }

    private static Propellant Knsb()
    {
        var p = new Propellant { Name = "KNSB", Density = 0.0639, CStar = 3000, SpecificHeatRatio = 1.13, MolarMass = 39.9 };
        p.SetBallisticA(-1, 0.0665);
        p.SetBallisticN(-1, 0.319);
        p.SetCombustionTemp(-1, 2900);
        return p;
    }

    /// <summary>
    /// endsInhibited counts the inhibited end faces: 0, 1 or 2 in the tests below.
    /// </summary>
    private static Grain Bates(double length, double diameter, double core, int endsInhibited) => new()
    {
        GrainType = Constants.GRAIN_BATES, Length = length, Diameter = diameter, CoreDiameter = core, EndsInhibited = endsInhibited,
    };

    [Fact]
    public void Bates_AreaPortAndWebFollowTheClosedForm_BeforeAndAfterABurnStep()
    {
        var g = Bates(5.0, 3.25, 1.25, 0);

        // Worked figures: bore π·1.25·5 ≈ 19.63 plus two annular ends 2·π/4·(10.5625 − 1.5625) ≈
        // 14.14 gives about 33.77, and the web is (3.25 − 1.25)/2 = 1.0.
        Assert.Equal(Math.PI * 1.25 * 5.0 + 2 * Math.PI / 4 * (3.25 * 3.25 - 1.25 * 1.25), g.SurfaceArea, 9);
        Assert.Equal(Math.PI / 4 * 1.25 * 1.25, g.PortCrossSectionArea, 9);
        Assert.Equal(1.0, g.WebThickness, 9);
        Assert.Equal(Math.PI / 4 * (3.25 * 3.25 - 1.25 * 1.25) * 5.0, g.VolumePropellant, 9);

        // 0.25 in later the core is 1.75 across and each burning end has moved in 0.25.
        g.BurnDepth = 0.25;
        // The core widens by 2 × 0.25 to 1.75, and with both ends burning the length shrinks by 2
        // × 0.25 to 4.5.
        Assert.Equal(Math.PI * 1.75 * 4.5 + 2 * Math.PI / 4 * (3.25 * 3.25 - 1.75 * 1.75), g.SurfaceArea, 9);
        Assert.Equal(Math.PI / 4 * 1.75 * 1.75, g.PortCrossSectionArea, 9);
        Assert.Equal(0.75, g.WebThickness, 9);
        // InitialWebThickness keeps the unburnt value while WebThickness falls, and Volume is the
        // outer envelope, which burning does not change.
        Assert.Equal(1.0, g.InitialWebThickness, 9);
        Assert.Equal(Math.PI / 4 * (3.25 * 3.25 - 1.75 * 1.75) * 4.5, g.VolumePropellant, 9);
        Assert.Equal(Math.PI / 4 * 3.25 * 3.25 * 5.0, g.Volume, 9);
    }

    [Fact]
    public void Bates_InhibitedEndsSetTheBurningFacesAndAShortGrainBurnsOutFromItsEnds()
    {
        // One inhibited end: one face burns and only that end regresses.
        var oneEnd = Bates(5.0, 3.25, 1.25, 1);
        oneEnd.BurnDepth = 0.25;
        // With one end inhibited the length loses a single 0.25, giving 4.75, and only one annulus
        // is counted.
        Assert.Equal(Math.PI * 1.75 * 4.75 + Math.PI / 4 * (3.25 * 3.25 - 1.75 * 1.75), oneEnd.SurfaceArea, 9);

        // Both inhibited: the bore alone, full length.
        var noEnds = Bates(5.0, 3.25, 1.25, 2);
        Assert.Equal(Math.PI * 1.25 * 5.0, noEnds.SurfaceArea, 9);

        // 1 in long with both ends burning: gone at 0.5 in, before the 1 in radial web.
        var shortGrain = Bates(1.0, 3.25, 1.25, 0);
        // The axial web 1.0/2 = 0.5 is thinner than the radial web of 1.0, so the smaller one is
        // reported.
        Assert.Equal(0.5, shortGrain.InitialWebThickness, 9);
        shortGrain.BurnDepth = 0.5;
        // At 0.5 the length reaches zero, and area, volume and web come out exactly zero rather
        // than negative.
        Assert.Equal(0, shortGrain.SurfaceArea);
        Assert.Equal(0, shortGrain.VolumePropellant);
        Assert.Equal(0, shortGrain.WebThickness);
    }

    [Fact]
    public void Bates_SlicesAtOneDepthAddUpToTheGrainsSurface()
    {
        // 0.45 in is past the first and last slices (0.4 in each), so the end faces have moved on a slice.
        var g = Bates(4.0, 3.25, 1.25, 0);
        // Ten slices over 4.0 in are 0.4 in each, so the depth 0.45 has consumed both end slices
        // axially.
        g.InitializeSlices(10, 0.45);
        double total = 0;
        for (int i = 0; i < 10; i++)
        {
            Grain.SliceSection s = g.EvaluateSlice(0.45, i, 10);
            total += s.RadialArea + s.AxialArea;
        }
        g.BurnDepth = 0.45;
        // The radial and axial areas summed over all slices must equal the whole-grain surface at
        // the same depth to 9 places.
        Assert.Equal(g.SurfaceArea, total, 9);
        // Slice 0 is consumed from its end face rather than blocked, so it reports no radial area
        // while Blocked stays false.
        Assert.False(g.EvaluateSlice(0.45, 0, 10).Blocked);
        Assert.Equal(0, g.EvaluateSlice(0.45, 0, 10).RadialArea);
    }

    [Fact]
    public void Bates_UnderAnInchAcrossBurnsIn3DFromItsBoreOnly()
    {
        // 0.75 across over a 0.25 core, ends inhibited: the web is 0.25 unless the case wall burns too.
        BurnDepthField field = VoxelGrainMesher.BuildBurnField(Bates(1.5, 0.75, 0.25, 2), VoxelGrainMesher.DisplayBudgetBytes);
        // The tolerance is one lattice spacing, since the voxel field resolves burn depth only to
        // a cell.
        Assert.Equal(0.25, field.WebThickness, field.Lattice.Hx);
    }

    [Fact]
    public void Star_AreaAndPortMatchTheContourItIsBuiltFrom()
    {
        var g = new Grain
        {
            GrainType = Constants.GRAIN_STAR, Length = 4.0, Diameter = 3.0, EndsInhibited = 2,
            StarPoints = 5, StarMajorWidth = 1.6, StarMinorWidth = 0.8,
        };
        // Single throws unless the cross-section yields exactly one Void contour.
        ShapeContour star = GrainCrossSection.Build(g).Single(c => c.Role == ContourRole.Void);
        double perimeter = 0;
        for (int i = 0; i < star.Points.Length; i++)
        {
            ShapePoint a = star.Points[i], b = star.Points[(i + 1) % star.Points.Length];
            perimeter += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        // The sign of the signed area depends on the winding direction, so only its magnitude is
        // used as the port area.
        double port = Math.Abs(star.SignedArea());

        // Both ends are inhibited, so the surface should be the contour perimeter times the 4.0 in
        // length, within 2%.
        Assert.InRange(g.SurfaceArea, perimeter * 4.0 * 0.98, perimeter * 4.0 * 1.02);
        Assert.InRange(g.PortCrossSectionArea, port * 0.99, port * 1.01);
        // Propellant volume is the outer disc π·1.5² minus the port, times the length.
        Assert.InRange(g.VolumePropellant, (Math.PI * 1.5 * 1.5 - port) * 4.0 * 0.99, (Math.PI * 1.5 * 1.5 - port) * 4.0 * 1.01);

        // The port grows as the star burns back.
        g.BurnDepth = 0.2;
        Assert.True(g.PortCrossSectionArea > port * 1.2);
        Assert.True(g.SurfaceAreaReady);
    }

    [Fact]
    public void DGrain_EroderAndClosedFormAgree()
    {
        var g = new Grain { GrainType = Constants.GRAIN_D, Length = 3.0, Diameter = 2.0, Offset = 0.4, EndsInhibited = 0, BurnDepth = 0.3 };
        // UseEroderForSA is process-wide, so the finally block restores it even when an assertion
        // fails.
        bool saved = Grain.UseEroderForSA;
        try
        {
            Grain.UseEroderForSA = false;
            double closedArea = g.SurfaceArea, closedPort = g.PortCrossSectionArea;
            // The flat has moved to x = 0.1: a chord 2·√(1 - 0.01) long over a grain 2.4 in long.
            Assert.Equal(2 * Math.Sqrt(0.99) * 2.4 + 2 * (Math.Acos(-0.1) + 0.1 * Math.Sqrt(0.99)), closedArea, 9);

            // The same grain at the same depth is measured by the eroder path, which must land
            // within 2% of the closed form for both area and port.
            Grain.UseEroderForSA = true;
            Assert.InRange(g.SurfaceArea, closedArea * 0.98, closedArea * 1.02);
            Assert.InRange(g.PortCrossSectionArea, closedPort * 0.98, closedPort * 1.02);
        }
        finally
        {
            Grain.UseEroderForSA = saved;
        }
    }

    [Fact]
    public void Motor_SavesTwoGrainTypesAndReadsThemBack()
    {
        var motor = new Motor { Name = "Two grains", NozzleDia = 0.5, NozzleExitDia = 1.2 };
        Grain bates = Bates(4.5, 3.25, 1.25, 1);
        bates.Propellant = "KNSB";
        var finocyl = new Grain
        {
            GrainType = Constants.GRAIN_FINOCYL, Length = 6.0, Diameter = 3.25, EndsInhibited = 0,
            CoreDiameter = 1.0, Offset = 0.25, FinLength = 0.6, StarPoints = 6,
        };
        finocyl.Propellant = "KNSB";
        motor.AddGrain(bates);
        motor.AddGrain(finocyl);
        var firing = new System.Data.DataTable("Firing");
        // InitTestData prepares the table's columns before the three-value row is added.
        Motor.InitTestData(firing);
        firing.Rows.Add(0.0, 100.0, 10.0);
        motor.AddTestData(firing);
        string path = Path.Combine(_dir, "two.bsx");

        // The licence is granted only around the save and revoked straight after, so the reads and
        // asserts that follow run unlicensed.
        LicenseGate.GrantLicenseForTesting();
        Assert.True(motor.SaveToFile(path));
        LicenseGate.RevokeLicenseForTesting();

        var read = new Motor();
        read.ReadFromFile(path);
        Assert.Equal(2, read.GrainCount);
        Grain a = read.GetGrain(1), b = read.GetGrain(2);
        // Tuple equality needs exact element types, hence the int cast here and the short below.
        Assert.Equal(((int)Constants.GRAIN_BATES, 4.5, 3.25, 1, 1.25, "KNSB"), (a.GrainType, a.Length, a.Diameter, a.EndsInhibited, a.CoreDiameter, a.Propellant));
        Assert.Equal(((int)Constants.GRAIN_FINOCYL, 6.0, 3.25, 0, "KNSB"), (b.GrainType, b.Length, b.Diameter, b.EndsInhibited, b.Propellant));
        Assert.Equal((1.0, 0.25, 0.6, (short)6), (b.CoreDiameter, b.Offset, b.FinLength, b.StarPoints));
        // Volume is compared exactly, not within a tolerance, so the read-back dimensions must
        // reproduce it bit for bit.
        Assert.Equal(motor.PropellantVolume, read.PropellantVolume);

        // Reading the file again replaces the test data instead of adding a second copy.
        read.ReadFromFile(path);
        // Assert.Single fails if the second read appended a copy of the firing table instead of
        // replacing it.
        Assert.Equal("Firing", Assert.Single(read.TestDataCollection).TableName);
    }

    [Fact]
    public void Motor_RefusesToSaveWithoutALicence()
    {
        var motor = new Motor { Name = "Unlicensed", NozzleDia = 0.5, NozzleExitDia = 1.2 };
        Grain g = Bates(4.5, 3.25, 1.25, 0);
        g.Propellant = "KNSB";
        motor.AddGrain(g);
        string path = Path.Combine(_dir, "refused.bsx");

        // The constructor bound IsActivated to the licence gate, so a revoked gate makes
        // SaveToFile return false and create no file.
        LicenseGate.RevokeLicenseForTesting();
        Assert.False(motor.SaveToFile(path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Grain_RefusesAPropellantNotInTheList()
    {
        var g = Bates(4.5, 3.25, 1.25, 0);
        g.Propellant = "KNSB";
        // The resolver returns null for this name, so the setter throws and the earlier value must
        // survive.
        Assert.Throws<InvalidOperationException>(() => g.Propellant = "No such propellant");
        Assert.Equal("KNSB", g.Propellant);
    }

    [Fact]
    public void RicImport_BatesGrainGoesIntoAMotor()
    {
        // The importer reads lengths in metres; the asserts below convert them to inches.
        string ric = string.Join("\n",
            "version: [0, 5, 0]",
            "data:",
            "  config: {ambPressure: 101325, timestep: 0.03}",
            "  nozzle: {throat: 0.0127, exit: 0.0305, efficiency: 0.85, throatLength: 0.003, convAngle: 35, divAngle: 12}",
            "  propellant:",
            "    name: Ric KNSB",
            "    density: 1841",
            "    tabs:",
            "      - {minPressure: 0, maxPressure: 10300000, a: 0.0000101, n: 0.319, k: 1.1361, t: 1600, m: 39.9}",
            "  grains:",
            "    - type: BATES",
            "      properties: {diameter: 0.08255, coreDiameter: 0.03175, length: 0.127, inhibitedEnds: Neither}",
            "");
        string path = Path.Combine(_dir, "small.ric");
        File.WriteAllText(path, ric);

        RicImportResult result = RicImporter.ImportFile(path);
        // The imported propellant joins the list before any grain names it; without this, the
        // Propellant setter would throw.
        _propellants.Add(result.Propellant);
        var motor = new Motor();
        foreach (Grain g in result.Grains)
        {
            g.Propellant = result.Propellant.Name;
            motor.AddGrain(g);
        }

        Assert.Equal(1, motor.GrainCount);
        Grain grain = motor.GetGrain(1);
        Assert.Equal(((int)Constants.GRAIN_BATES, 0, "Ric KNSB"), (grain.GrainType, grain.EndsInhibited, grain.Propellant));
        // At 39.37 in per metre these come to 3.25, 1.25 and 5.0 in, the same BATES as the first
        // test.
        Assert.Equal(0.08255 * 39.37, grain.Diameter, 9);
        Assert.Equal(0.03175 * 39.37, grain.CoreDiameter, 9);
        double d = 0.08255 * 39.37, c = 0.03175 * 39.37, l = 0.127 * 39.37;
        Assert.Equal(Math.PI / 4 * (d * d - c * c) * l, motor.PropellantVolume, 2);
    }
}
