using System.Data;
using System.Globalization;
using PelteTix.Core;
using Xunit;

namespace PelteTix.Tests;

/// <summary>
/// The simulation changes process-wide state (the licence gate, Motor's static settings and issue sink,
/// Grain.ResolvePropellant), so these tests run on their own, never beside another class.
/// </summary>
[CollectionDefinition("Simulation", DisableParallelization = true)]
public class SimulationCollection
{
}

[Collection("Simulation")]
public class SimulationTests : IDisposable
{
    // A sorbitol-nitrate-like propellant in a two-grain BATES motor: 2 in grains, 0.75 in core, 3.5 in long.
    private const double A = 0.0665, N = 0.319, CStar = 2900, Density = 0.0635, Gamma = 1.13;
    private const double GrainDia = 2.0, CoreDia = 0.75, GrainLen = 3.5, Throat = 0.4, GivenCf = 1.5;

    private readonly List<(string Message, Motor.IssueSeverity Severity)> _issues = new();
    private readonly Action<string, Motor.IssueSeverity> _previousReport = Motor.ReportIssue;
    private readonly Func<string, Propellant> _previousResolver = Grain.ResolvePropellant;
    private readonly bool _previousUseEroder = Grain.UseEroderForSA;

    public SimulationTests()
    {
        Motor.ReportIssue = (message, severity) => _issues.Add((message, severity));
        Motor.Step = 0.01;
        Motor.MaxBurnTimeSeconds = 25;
        Motor.ThrustEndFraction = 0;
        Motor.UseSlicedBurn = false;
        Grain.UseEroderForSA = false;
        LicenseGate.GrantLicenseForTesting();
    }

    public void Dispose()
    {
        LicenseGate.RevokeLicenseForTesting();
        Motor.ReportIssue = _previousReport;
        Grain.ResolvePropellant = _previousResolver;
        Grain.UseEroderForSA = _previousUseEroder;
        Motor.UseSlicedBurn = false;
    }

    private static Motor BatesMotor(double a = A, double n = N)
    {
        var propellant = new Propellant { Name = "Test sorbitol", Density = Density, CStar = CStar, SpecificHeatRatio = Gamma, MolarMass = 39.9 };
        propellant.SetBallisticA(-1, a);
        propellant.SetBallisticN(-1, n);
        Grain.ResolvePropellant = name => name == propellant.Name ? propellant : null;

        // Thrust from a given Cf, so the impulse expected is plain mass · c* · Cf / g.
        var motor = new Motor
        {
            Name = "Test BATES", NozzleDia = Throat, NozzleExitDia = 1.0, NozzleEfficiency = 100, ThrustMethod = 2,
            ThrustCoefGiven = GivenCf, AmbientPressure = 14.7, MotorDiameter = 54, Length = 8, Delays = "0", MFGCode = "EX",
        };
        for (int i = 0; i < 2; i++)
        {
            motor.AddGrain(new Grain
            {
                GrainType = Constants.GRAIN_BATES, Length = GrainLen, Diameter = GrainDia, CoreDiameter = CoreDia,
                EndsInhibited = 0, Propellant = propellant.Name,
            });
        }

        return motor;
    }

    private static double Parse(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The motor's own burn as a test data table, as if it had been fired.</summary>
    private static DataTable FiringOf(Motor motor)
    {
        Assert.True(motor.DoBurn(false));
        var table = new DataTable("simulated firing");
        Motor.InitTestData(table);
        var data = (double[,])motor.BurnData;
        for (int i = 1; i <= data.GetUpperBound(1); i++)
        {
            table.Rows.Add(data[Constants.DATA_TIME, i], data[Constants.DATA_PRESSURE, i], data[Constants.DATA_THRUST, i]);
        }

        return table;
    }

    /// <summary>A search grid around a = 0.03, n = 0.35, with no refinement.</summary>
    private static Characterization.CharacterizeOptions CoarseSearch => new()
    {
        AStart = 0.02, AEnd = 0.05, AStep = 0.01, NStart = 0.25, NEnd = 0.45, NStep = 0.05, RefinementPasses = 0,
    };

    /// <summary>Hands each report on as it is made, on the thread making it.</summary>
    private sealed class OnReport<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private IEnumerable<string> Criticals() => _issues.Where(i => i.Severity == Motor.IssueSeverity.Critical).Select(i => i.Message);

    [Fact]
    public void BatesMotorMatchesHandCalculation()
    {
        Motor motor = BatesMotor();
        Assert.True(motor.DoBurn(false), string.Join(" / ", Criticals()));

        // By hand: both ends and the core burn, so at depth x the two grains show
        // 2·[π(d+2x)(L-2x) + 2·π/4·(D² - (d+2x)²)], and Pc = (Kn·a·ρ·c*/g)^(1/(1-n)).
        double throatArea = Math.PI / 4 * Throat * Throat;
        double web = (GrainDia - CoreDia) / 2;
        double peak = 0, burnTime = 0, knMax = 0;
        const int Slices = 20000;
        for (int i = 0; i < Slices; i++)
        {
            double x = (i + 0.5) * web / Slices;
            double bore = CoreDia + 2 * x;
            double kn = 2 * (Math.PI * bore * (GrainLen - 2 * x) + 2 * Math.PI / 4 * (GrainDia * GrainDia - bore * bore)) / throatArea;
            double pc = Math.Pow(kn * A * Density * CStar / 32.174, 1 / (1 - N));
            peak = Math.Max(peak, pc);
            knMax = Math.Max(knMax, kn);
            burnTime += web / Slices / (A * Math.Pow(pc, N));
        }

        double mass = 2 * Math.PI / 4 * (GrainDia * GrainDia - CoreDia * CoreDia) * GrainLen * Density;
        double isp = CStar * GivenCf / 32.174;
        Assert.InRange(motor.PropellantMass, 0.99 * mass, 1.01 * mass);
        Assert.InRange(motor.TotalImpulse, 0.97 * motor.PropellantMass * isp, 1.03 * motor.PropellantMass * isp);
        Assert.InRange(motor.MEOP, 0.97 * peak, 1.02 * peak);
        Assert.InRange(motor.KNMax, 0.98 * knMax, 1.02 * knMax);
        // The tail-off of the chamber blowing down adds a little past the web's burn time.
        Assert.InRange(motor.BurnTime, 0.98 * burnTime - 0.02, 1.02 * burnTime + 0.15);
        Assert.Empty(Criticals());
        // After the run the grains are back at their unburnt web.
        Assert.Equal(web, motor.WebThickness, 3);
    }

    [Fact]
    public void ClassAPercentageCountsFromItsLowerBound()
    {
        // The given Cf scaled down so the impulse comes to 2.0 N·s: 60% above class A's lower bound of 1.25 N·s.
        Motor motor = BatesMotor();
        Assert.True(motor.DoBurn(false));
        motor.ThrustCoefGiven = GivenCf * 2.0 / (4.45 * motor.TotalImpulse);
        Assert.True(motor.DoBurn(false));
        Assert.Equal("60% A", motor.GetMotorClass());
    }

    [Fact]
    public void ExitAsWideAsTheThroatIsASonicExit()
    {
        Motor sonic = BatesMotor();
        sonic.ThrustMethod = 1;
        sonic.NozzleExitDia = Throat;
        Assert.True(sonic.DoBurn(false));
        Motor wider = BatesMotor();
        wider.ThrustMethod = 1;
        wider.NozzleExitDia = Throat + 0.00001;
        Assert.True(wider.DoBurn(false));

        // A hair wider rounds to ratio 1; the exit at the throat must give the same thrust, pressure term and all.
        Assert.Equal(wider.TotalImpulse, sonic.TotalImpulse, 0.001 * wider.TotalImpulse);
    }

    [Fact]
    public void SlicedBurnBurnsTheSamePropellant()
    {
        Motor plain = BatesMotor();
        Assert.True(plain.DoBurn(false));

        Motor.UseSlicedBurn = true;
        Motor.BurnSlicesPerGrain = 20;
        Motor.ErosiveModel = ErosiveRateModel.LenoirRobillard;
        Motor sliced = BatesMotor();
        Assert.True(sliced.DoBurn(false), string.Join(" / ", Criticals()));

        // Erosive burning moves the pressure about, but the grain (and so the impulse at a given Cf) is the same.
        Assert.InRange(sliced.TotalImpulse, 0.95 * plain.TotalImpulse, 1.05 * plain.TotalImpulse);
        Assert.True(sliced.MEOP >= 0.99 * plain.MEOP);
        Assert.True(sliced.PeakErosiveAugmentationPercent >= 0);
        Assert.True(sliced.GetBurnDataPoint(Constants.DATA_KN_EFF, 1) >= 0.999999 * sliced.GetBurnDataPoint(Constants.DATA_KN, 1));
    }

    [Fact]
    public void MixedPropellantsTailOffAfterBurnOut()
    {
        Motor.UseSlicedBurn = true;
        Motor.BurnSlicesPerGrain = 20;
        Motor single = BatesMotor();
        Assert.True(single.DoBurn(false));

        // The same motor with its second grain's propellant differing only in name, so the burn averages the two.
        Motor mixed = BatesMotor();
        Propellant twin = BatesMotor().GrainCollection[0].PropellantObj;
        twin.Name = "Twin";
        Grain.ResolvePropellant = name => twin;
        mixed.GrainCollection[1].Propellant = twin.Name;
        Assert.True(mixed.DoBurn(false), string.Join(" / ", Criticals()));
        Assert.Equal(single.BurnTime, mixed.BurnTime, 3);
        Assert.Equal(single.TotalImpulse, mixed.TotalImpulse, 0.001 * single.TotalImpulse);
    }

    [Fact]
    public void CsvAndEngExportsParseBack()
    {
        Motor motor = BatesMotor();
        Assert.True(motor.DoBurn(false));
        string csv = Path.GetTempFileName();
        string eng = Path.GetTempFileName();
        try
        {
            motor.ExportCSV(csv, Constants.UNITS_PSI, Constants.UNITS_LBF);
            string[] lines = File.ReadAllLines(csv);
            string[] header = lines[0].Split(',');
            Assert.Equal(new[] { "Time", "Kn", "Kn Eff" }, header.Take(3));
            Assert.Equal(11 + motor.GrainCount, header.Length);
            List<string[]> rows = lines.Skip(1).Select(l => l.Split(',')).ToList();
            Assert.All(rows, r => Assert.Equal(header.Length, r.Length));
            Assert.Equal(motor.MEOP, rows.Max(r => Parse(r[3])), 0.01 * motor.MEOP);
            Assert.Equal(motor.TotalImpulse, rows.Sum(r => Parse(r[4])) * Motor.Step, 0.001 * motor.TotalImpulse);
            Assert.Equal(motor.BurnTime, Parse(rows[^1][0]), 4);

            string designation = motor.GetDesignation();
            motor.ExportENG(eng, designation);
            List<string> engLines = File.ReadAllLines(eng).Where(l => !l.StartsWith(';')).ToList();
            string[] engHeader = engLines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(designation, engHeader[0]);
            Assert.Equal(7, engHeader.Length);
            Assert.Equal(motor.PropellantMass * 0.45359237, Parse(engHeader[4]), 0.002);
            List<double[]> curve = engLines.Skip(1)
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToArray()).ToList();
            Assert.True(curve.Count > 10);
            Assert.Equal(0, curve[^1][1]);
            double engImpulse = 0;
            for (int i = 1; i < curve.Count; i++)
            {
                Assert.True(curve[i][0] > curve[i - 1][0]);
                engImpulse += (curve[i][1] + curve[i - 1][1]) / 2 * (curve[i][0] - curve[i - 1][0]);
            }

            // The .eng curve is thinned to about 49 points, in newtons.
            Assert.InRange(engImpulse, 0.93 * motor.TotalImpulse * 4.44822, 1.03 * motor.TotalImpulse * 4.44822);
        }
        finally
        {
            File.Delete(csv);
            File.Delete(eng);
        }
    }

    [Fact]
    public void EngCurveClosesWithAZeroAfterItsLastSample()
    {
        // With a = 0.05 the thinned curve ends on the last sample with thrust.
        Motor motor = BatesMotor(0.05, 0.35);
        Assert.True(motor.DoBurn(false));
        string eng = Path.GetTempFileName();
        try
        {
            motor.ExportENG(eng, motor.GetDesignation());
            List<double[]> tail = File.ReadAllLines(eng).SkipLast(1).TakeLast(2)
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToArray()).ToList();
            Assert.Equal(0, tail[1][1]);
            Assert.True(tail[1][0] > tail[0][0]);
        }
        finally
        {
            File.Delete(eng);
        }
    }

    [Fact]
    public void CharacterizationRecoversTheBurnLawOfSimulatedTestData()
    {
        // Test data fired by a motor whose propellant has a = 0.03, n = 0.35.
        Motor motor = BatesMotor(0.03, 0.35);
        DataTable table = FiringOf(motor);
        Characterization.CharacterizeResult result = Characterization.Run(motor, table, CStar, Density, CoarseSearch);
        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal(0.03, result.A, 6);
        Assert.Equal(0.35, result.N, 6);

        // The same trace as the motor's selected test data: the burn rate the burn derives from its pressure
        // fits back to the same law, and its impulse is the simulated one.
        motor.AddTestData(table);
        motor.TestDataName = table.TableName;
        Assert.True(motor.DoBurn(true));
        Characterization.BurnRateFitResult fit = Characterization.FitBurnRate(motor, 1);
        Assert.True(fit.Succeeded, fit.FailureMessage);
        Assert.Equal(0.03, fit.A, 3);
        Assert.Equal(0.35, fit.N, 2);
        Assert.Equal(motor.GetDesignation(false), motor.GetDesignation(true));
    }

    [Fact]
    public void CharacterizationUsesTheDensityTypedOverTheLibrarys()
    {
        // Test data fired with density 0.0700, characterized with 0.0700 typed while the library holds 0.0635.
        Motor motor = BatesMotor(0.03, 0.35);
        Propellant propellant = motor.GrainCollection[0].PropellantObj;
        propellant.Density = 0.07;
        DataTable table = FiringOf(motor);
        propellant.Density = Density;
        Characterization.CharacterizeResult result = Characterization.Run(motor, table, CStar, 0.07, CoarseSearch);
        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal(0.03, result.A, 6);
        Assert.Equal(0.35, result.N, 6);
    }

    [Fact]
    public void CharacterizationStoppedDuringABurnKeepsItsBestCandidate()
    {
        Motor motor = BatesMotor(0.03, 0.35);
        DataTable table = FiringOf(motor);
        var options = new Characterization.CharacterizeOptions
        {
            AStart = 0.03, AEnd = 0.03, AStep = 0.01, NStart = 0.35, NEnd = 0.40, NStep = 0.05, RefinementPasses = 0,
        };

        // Stop lands inside the second candidate's burn: after the first is scored the exit is narrowed below
        // the throat, and DoBurn's warning about that, raised once the burn is under way, presses Stop.
        using var stop = new CancellationTokenSource();
        Motor.ReportIssue = (_, severity) => { if (severity == Motor.IssueSeverity.Warning) stop.Cancel(); };
        Characterization.CharacterizeResult result = Characterization.Run(motor, table, CStar, Density, options,
            new OnReport<Characterization.CharacterizeProgress>(_ => motor.NozzleExitDia = 0), stop.Token);

        Assert.True(result.Cancelled);
        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal(1, result.SimulationsRun);
        Assert.Equal(0.03, result.A, 6);
        Assert.Equal(0.35, result.N, 6);
    }

    [Fact]
    public void BurnRateDatumRefusesTextCellsWithACommaDecimal()
    {
        // A 500 psi plateau written as text with comma decimals, which read as thousands separators would
        // make 5000 psi.
        var table = new DataTable("comma decimals");
        table.Columns.Add("Time");
        table.Columns.Add("Pressure");
        for (int i = 0; i <= 10; i++)
        {
            table.Rows.Add($"{i / 10},{i % 10}", i is 0 or 10 ? "0,0" : "500,0");
        }

        BurnRateDatumResult datum = BurnRateDatum.Extract(BatesMotor(), table);
        Assert.False(datum.Succeeded);
        Assert.Equal("The selected test data set has fewer than two rows with a readable time and pressure.", datum.FailureMessage);
    }

    [Fact]
    public void OptimizedExitDiameterGivesAtLeastTheStartingImpulse()
    {
        Motor motor = BatesMotor();
        motor.ThrustMethod = 1;
        motor.NozzleEfficiency = 95;
        motor.NozzleExitDia = 0.55;
        NozzleOptimizer.OptimizeResult result = NozzleOptimizer.Run(motor,
            new NozzleOptimizer.OptimizeOptions { AmbientPressurePsi = 14.7 }, null, CancellationToken.None);
        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal(0.55, motor.NozzleExitDia);
        Assert.True(result.ImpulseGain > 0);

        // The motor was simulated again as it stands, so its impulse is the starting one.
        double startImpulse = motor.TotalImpulse;
        motor.NozzleExitDia = result.BestExitDia;
        Assert.True(motor.DoBurn(false));
        Assert.True(motor.TotalImpulse >= startImpulse);
        Assert.Equal(result.BestImpulse, motor.TotalImpulse, 0.001 * motor.TotalImpulse);
        // Sized for MEOP, the closed form sits at or a little above what the whole pressure curve wants.
        Assert.InRange(result.BestExitDia, 0.7 * result.ClosedFormExitDia, 1.1 * result.ClosedFormExitDia);
        Assert.True(result.ToleranceBand(0.005) > 0);
    }

    [Fact]
    public void MotorsThatCannotBurnAreRefusedWithAReason()
    {
        Motor noThroat = BatesMotor();
        noThroat.NozzleDia = 0;
        Assert.False(noThroat.DoBurn(false));
        Assert.Contains(Criticals(), m => m.Contains("Nozzle throat diameter is required"));

        // Far too slow a propellant for the nozzle: still burning at the time limit.
        _issues.Clear();
        Motor.MaxBurnTimeSeconds = 2;
        Assert.False(BatesMotor(0.001, 0.3).DoBurn(false));
        Assert.Single(Criticals());

        Motor motor = BatesMotor();
        using (var cancelled = new CancellationTokenSource())
        {
            cancelled.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => motor.DoBurn(false, null, cancelled.Token));
        }
        Assert.False(Motor.IsRunning);
        Assert.Equal((GrainDia - CoreDia) / 2, motor.WebThickness, 3);

        _issues.Clear();
        LicenseGate.RevokeLicenseForTesting();
        Assert.False(motor.DoBurn(false));
        Assert.Single(Criticals());
        Assert.Equal(0, motor.TotalImpulse);
    }
}
