/*
 * Models a solid-propellant motor built from a stack of grains and a nozzle, reads and writes it
 * as XML, and simulates its burn into a table with one column per time step. LoadFromXml rebuilds
 * the grains and reconciles each propellant in the file with the host's database through
 * HandlePropellant and the static host callbacks. ToXmlDocument writes the same structure back,
 * and AddSnapshot reuses it to capture whole-motor states. DoBurn runs DoPelteTix, which checks
 * the inputs and runs any grain erosion pre-pass; RunBurnSteps then steps chamber pressure, grain
 * regression and throat change every Step, records rows, adds the blow-down tail-off and test-data
 * rows, and finally applies the ambient altitude correction. The static settings, callbacks and
 * IsRunning/DataDirty flags are shared by every Motor in the process, and after each run the
 * grains and throat go back to their unburnt state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace PelteTix.Core
{
    public partial class Motor
    {
        /// <summary>
        /// A new motor has no grains; every other value comes from the field initializers, such as
        /// thrust method 1 and a nozzle efficiency of 95.
        /// </summary>
        public Motor()
        {
        }

        /// <summary>
        /// Sent with each ReportIssue message: the burn and its input checks use Critical for
        /// anything that stops a run, DoBurn uses Warning when it widens the nozzle exit, and
        /// loading and saving use Info.
        /// </summary>
        public enum IssueSeverity
        {
            Info = 0,
            Warning = 1,
            Critical = 2,
        }

        /// <summary>
        /// How a propellant named in a motor file is resolved when the file's values differ from the database
        /// entry of the same name.
        /// </summary>
        public enum PropellantCompareChoice
        {
            /// <summary>
            /// Keeps the database values. HandlePropellantCore treats this, and any value other
            /// than UseFile or SaveAsNew, as keeping the database entry; it still merges the file's
            /// burn-rate points into it and sets LoadDivergedFromFile.
            /// </summary>
            UseDatabase = 0,
            /// <summary>
            /// Overwrites the database entry with the file's values and persists it through
            /// PersistPropellant, so every later motor that uses that name sees the file's values.
            /// </summary>
            UseFile = 1,

            /// <summary>
            /// Builds a separate propellant from the file under the name that AskNewPropellantName
            /// returns; a blank or unchanged name falls back to keeping the database entry.
            /// </summary>
            SaveAsNew = 2,
        }


        /// <summary>
        /// Receives the table of differing fields from BuildPropellantComparisonText and is called
        /// at most once per propellant name per load, because HandlePropellant caches the outcome.
        /// The default answer keeps the database entry, so a host that sets nothing never has its
        /// database overwritten by a file.
        /// </summary>
        public static System.Func<string, Motor.PropellantCompareChoice> AskPropellantCompareChoice { get; set; } = (_ => Motor.PropellantCompareChoice.UseDatabase);

        /// <summary>
        /// After a save-as-new resolution, asks the host for a name for the new propellant (the suggestion is the
        /// file's name). A blank or unchanged name keeps the database entry instead.
        /// </summary>
        public static System.Func<string, string> AskNewPropellantName { get; set; } = (suggested => suggested);

        /// <summary>
        /// The host is told when a propellant it is about to reference gets added to the database as a result of loading a motor file.
        /// </summary>
        public static System.Action<string> NotifyPropellantAdded { get; set; } = (_ => { });

        /// <summary>
        /// Supplies a C* for a propellant that has none after loading. Returning null (the default) leaves it
        /// unset and the propellant is reported as unusable for simulations.
        /// </summary>
        public static System.Func<string, double?> AskMissingCStar { get; set; } = (_ => null);

        /// <summary>
        /// The host adds a propellant that was built from a motor file into its database.
        /// </summary>
        public static System.Action<Propellant> AddPropellant { get; set; } = (_ => { });

        /// <summary>
        /// Must be supplied by the host to persist propellant changes to the underlying propellant database file.
        /// </summary>
        public static System.Action<Propellant> PersistPropellant { get; set; } = (_ => { });

        /// <summary>
        /// Every user-facing message, from load warnings to the reason DoBurn returned false, goes
        /// through this; the default discards them, so a host that leaves it unset sees only the
        /// false return.
        /// </summary>
        public static System.Action<string, Motor.IssueSeverity> ReportIssue { get; set; } = ((_, _) => { });

        /// <summary>
        /// Returns whether this installation may save files. Defaults to true.
        /// </summary>
        public static System.Func<bool> IsActivated { get; set; } = (() => true);

        /// <summary>
        /// Receives diagnostics such as the path being opened and snapshots dropped or written
        /// without their state; the default discards them.
        /// </summary>
        public static System.Action<string> Log { get; set; } = (_ => { });

        /// <summary>
        /// Limit on simulated time. A burn that would need a step past it while propellant remains
        /// fails with a Critical issue; the tail-off and test-only rows just stop at it.
        /// </summary>
        public static int MaxBurnTimeSeconds { get; set; } = 25;
        /// <summary>
        /// Besides being the time between rows, it is the width of every rectangle in the impulse
        /// sums; CheckSimulationInputs rejects zero or negative values.
        /// </summary>
        public static double Step { get; set; } = 0.01;           // data collection frequency in seconds
        /// <summary>
        /// GetSlicedChamberPressure re-creates a grain's slices whenever their count differs from
        /// this, so a change between runs is picked up without further calls.
        /// </summary>
        public static int BurnSlicesPerGrain { get; set; } = 100; // axial slices per grain for the sliced burn
        /// <summary>
        /// Chooses the per-slice burn-rate solver in GetSlicedChamberPressure; the burn and the CSV
        /// export consult it only when UseSlicedBurn is set.
        /// </summary>
        public static ErosiveRateModel ErosiveModel { get; set; } = ErosiveRateModel.LenoirRobillard;

        /// <summary>
        /// True when the most recent load found a file propellant that differs from the database entry that was kept.
        /// Hosts with a save UI can use it to suggest re-saving the motor.
        /// </summary>
        public bool LoadDivergedFromFile { get; private set; }

        /// <summary>
        /// Same value as the initializer of miNozzleEfficiency and the default LoadFromXml applies
        /// when a Nozzle element has no NozzleEfficiency.
        /// </summary>
        public const short DefaultNozzleEfficiency = 95;

        /// <summary>
        /// Set by DoBurn for the length of a run and cleared in its finally block;
        /// PreviewSliceRegressionRatios returns null while it is set, since the preview re-creates
        /// every grain's slices that the burn is using.
        /// </summary>
        public static bool IsRunning { get; set; } = false;
        public static bool AbortRequested { get; set; } = false;
        /// <summary>
        /// DoPelteTix clears this as it starts; anything that sets it while the run is under way
        /// makes DoBurn's do-while loop simulate again, so the results follow the latest edit.
        /// </summary>
        public static bool DataDirty { get; set; } = false;

        /// <summary>
        /// When above zero, both the burn and the tail-off stop as soon as thrust drops below this
        /// fraction of the peak thrust so far; for example 0.05 with a 200 lbf peak ends the curve
        /// under 10 lbf. On the first step the peak is still 0, so it never cuts there.
        /// </summary>
        public static double ThrustEndFraction { get; set; }
        /// <summary>
        /// Switches RunBurnSteps from one burn depth per grain to per-slice depths with erosive
        /// rates, and is required for the slice preview.
        /// </summary>
        public static bool UseSlicedBurn { get; set; }

        /// <summary>
        /// Returns the motor's own list, so adding or removing through it changes the motor exactly
        /// as AddGrain and RemoveGrain do.
        /// </summary>
        public List<Grain> GrainCollection { get { return mcolGrains; } }
        /// <summary>
        /// Both designations are set by DoBurn after each run and are empty strings until the first
        /// one.
        /// </summary>
        public string GetDesignation(bool bTest = false)
        { if(bTest == false) { return msDesignation; } else { return msDesignation_Test; } }

        /// <summary>
        /// Keys are 1-based here and in TestDataCollectionRemove, so key 1 is the first table; an
        /// out-of-range key throws from the list.
        /// </summary>
        public string GetTestDataCollectionTableName(int iKey) { return colTestDataCollection[iKey - 1].TableName; }
        public int TestDataCollectionCount { get { return colTestDataCollection.Count; } }
        public void TestDataCollectionRemove(int iKey) { colTestDataCollection.RemoveAt(iKey - 1); }
        /// <summary>
        /// Always returns true and does not look for a table with the same TableName; RunBurnSteps
        /// uses the first table whose name matches.
        /// </summary>
        public bool AddTestData(DataTable dtData) { colTestDataCollection.Add(dtData); return true; }

        /// <summary>
        /// Builds a new list on every read: adding or removing on it leaves the motor's collection
        /// alone, but the DataTable objects are shared, so editing their rows edits the motor's
        /// test data.
        /// </summary>
        public List<System.Data.DataTable> TestDataCollection
        {
            get
            {
                List<System.Data.DataTable> colReturn = new List<DataTable>();
                foreach (DataTable dtData in colTestDataCollection) { colReturn.Add(dtData); }

                return colReturn;
            }
        }

        /// <summary>
        /// Throat diameter as designed. Erosion during a run accumulates separately in
        /// mdblNozzleErosion, so this value comes through a run unchanged.
        /// </summary>
        private double mdblNozzleDia;
        /// <summary>
        /// Written by the NozzleDia setter and, during a run, by GetEffectiveThroatArea with the
        /// eroded diameter; thrust, test mass flow and the ramp correction read it while it holds
        /// the eroded area.
        /// </summary>
        private double mdblNozzleThroatArea;
        /// <summary>
        /// Ordered from the head end to the nozzle: the burn accumulates mass flow through the list
        /// in this order, and the last grain's port is the one compared with the throat.
        /// </summary>
        private readonly List<Grain> mcolGrains = new();
        private string msName;
        /// <summary>
        /// Name of the latest propellant read during a load; at the end of LoadFromXml grains that
        /// carried none are given this name.
        /// </summary>
        private string msPropellant;
        /// <summary>
        /// Rows are the Constants.DATA_* fields and columns are time steps, column 0 being time 0;
        /// the 1x1 start lets GetUpperBound and GetBurnDataPoint work before any run.
        /// </summary>
        private double[,] mvaData = new double[1, 1]; // init need for redim in calcs
        /// <summary>
        /// Row 0 is not used; row g holds grain g's port mass flux for each time step, in the same
        /// columns as mvaData.
        /// </summary>
        private double[,] mvaMassFlux = new double[1, 1];
        private string msDesignation = "";
        private string msDesignation_Test = "";
        /// <summary>
        /// Each table has the Time, Pressure and Thrust columns that InitTestData creates, in that
        /// order; ToXmlDocument reads the cells by position and relies on it.
        /// </summary>
        private readonly List<DataTable> colTestDataCollection = new();
        private string msTestDataName = "";
        /// <summary>
        /// Each snapshot holds a whole motor serialized without snapshots, so snapshots never nest.
        /// </summary>
        private readonly List<MotorSnapshot> mcolSnapshots = new();

        /// <summary>
        /// Both come from the last run: the highest per-grain flux seen by Record and its 1-based
        /// grain number, 0 when there was no run or no flux.
        /// </summary>
        public int MassFluxPeakGrain { get { return miMassFluxPeakGrain; } }
        public float MassFluxPeak { get { return msglMassFluxPeak; } }

        public string MotorNotes
        {
            get { return msNotes; }
            set { msNotes = value; }
        }

        /// <summary>
        /// Erosion rate of the nozzle throat.
        /// </summary>
        public double NozzleErosionRate
        {
            // Added directly to the throat-diameter rate each step in RunBurnSteps, unlike the
            // coefficient and slag terms, which are doubled; a negative value narrows the throat.
            get { return mdblNozzleErosionRate; }
            set { mdblNozzleErosionRate = value; }
        }

        /// <summary>
        /// Nozzle throat erosion coefficient. Zero disables it.
        /// </summary>
        public double NozzleErosionCoeff
        {
            // Multiplied by chamber pressure and doubled to give a diameter rate; for example 1e-5
            // at 500 psi widens the diameter by 0.01 per second.
            get { return mdblNozzleErosionCoeff; }
            set { mdblNozzleErosionCoeff = value; }
        }

        /// <summary>
        /// Nozzle throat slag-accumulation coefficient. Zero disables it.
        /// </summary>
        public double NozzleSlagCoeff
        {
            // Divided by chamber pressure, doubled and subtracted from the diameter rate, so slag
            // builds fastest at low pressure; the term is skipped while the pressure is zero.
            get { return mdblNozzleSlagCoeff; }
            set { mdblNozzleSlagCoeff = value; }
        }

        /// <summary>
        /// True when the throat changes during the burn (erosion or slag are modeled).
        /// </summary>
        private bool ThroatChangesDuringBurn
        { get { return mdblNozzleErosionRate > 0 || mdblNozzleErosionCoeff > 0 || mdblNozzleSlagCoeff > 0; } }

        public double NozzleThroatLength
        {
            get { return mdblNozzleThroatLength; }
            set { mdblNozzleThroatLength = value; }
        }

        /// <summary>
        /// Read by NozzleConvergenceVolume, which uses 45 degrees instead for any value outside the
        /// open range 0 to 90.
        /// </summary>
        public double NozzleConvergenceAngle
        {
            get { return mdblNozzleConvergenceAngle; }
            set { mdblNozzleConvergenceAngle = value; }
        }

        /// <summary>
        /// Turned into a thrust-loss factor by DivergenceLossFactor, which scales only the momentum
        /// part of the thrust coefficient.
        /// </summary>
        public double NozzleDivergenceAngle
        {
            get { return mdblNozzleDivergenceAngle; }
            set { mdblNozzleDivergenceAngle = value; }
        }

        /// <summary>
        /// The divergence-cone thrust-loss factor for the current NozzleDivergenceAngle (see DivergenceLossFactor).
        /// </summary>
        public double NozzleDivergenceLossFactor
        {
            get { return DivergenceLossFactor(mdblNozzleDivergenceAngle); }
        }

        /// <summary>
        /// Conical-nozzle divergence loss factor (1 + cos a) / 2 for a half-angle a in degrees. An angle of 0 or less,
        /// 90 or more, or NaN counts as no loss (1).
        /// </summary>
        public static double DivergenceLossFactor(double halfAngleDegrees)
        {
            // NaN fails both comparisons, so it needs its own test; at 90 degrees the formula
            // would give one half, so anything from 90 up is treated as no cone.
            if (halfAngleDegrees <= 0 || halfAngleDegrees >= 90 || double.IsNaN(halfAngleDegrees))
            {
                return 1.0;
            }
            // Example: a 15 degree half-angle gives (1 + 0.9659) / 2 = 0.983, about 1.7% of the
            // momentum thrust lost.
            return (1 + Math.Cos(halfAngleDegrees * Math.PI / 180.0)) / 2.0;
        }

        /// <summary>
        /// Motor class letter from total impulse, prefixed by the percentage above the lower bound of that class.
        /// </summary>
        public string GetMotorClass(bool bTest = false)
        {
            string tmpMotorClass = "";
            float tmpTotalImpulse;
            double lendbl;

            // bTest picks the impulse summed from the test data's thrust column; before a run with
            // test data it is 0, which falls into the first branch and gives a percentage of -100
            // in class A.
            if (bTest == false)
            {
                tmpTotalImpulse = (float)msglImpulse;
            }
            else
            {
                tmpTotalImpulse = (float)msglImpulse_Test;
            }

            // Total impulse is held in lbf·s; ×4.45 converts it to N·s. Each class spans double
            // the previous one, starting from A at 1.25..2.5.
            lendbl = tmpTotalImpulse * 4.45;

            // Each upper bound is inclusive, so exactly 2.5 N·s reads as 100% A rather than 0% B;
            // impulses under 1.25 N·s also land here and give a negative percentage.
            if (lendbl <= 2.5)
            {
                // The percentage is how far the impulse sits above the class's lower bound. For
                // example 30 N·s in class E (20..40) gives 50% E.
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 1.25) - 100, 0).ToString() + "% A";
            }
            else if (lendbl <= 5)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 2.5) - 100, 0).ToString() + "% B";
            }
            else if (lendbl <= 10)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 5) - 100, 0).ToString() + "% C";
            }
            else if (lendbl <= 20)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 10) - 100, 0).ToString() + "% D";
            }
            else if (lendbl <= 40)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 20) - 100, 0).ToString() + "% E";
            }
            else if (lendbl <= 80)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 40) - 100, 0).ToString() + "% F";
            }
            else if (lendbl <= 160)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 80) - 100, 0).ToString() + "% G";
            }
            else if (lendbl <= 320)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 160) - 100, 0).ToString() + "% H";
            }
            else if (lendbl <= 640)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 320) - 100, 0).ToString() + "% I";
            }
            else if (lendbl <= 1280)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 640) - 100, 0).ToString() + "% J";
            }
            else if (lendbl <= 2560)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 1280) - 100, 0).ToString() + "% K";
            }
            else if (lendbl <= 5120)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 2560) - 100, 0).ToString() + "% L";
            }
            else if (lendbl <= 10240)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 5120) - 100, 0).ToString() + "% M";
            }
            else if (lendbl <= 20480)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 10240) - 100, 0).ToString() + "% N";
            }
            else if (lendbl <= 40960)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 20480) - 100, 0).ToString() + "% O";
            }
            else if (lendbl <= 81920)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 40960) - 100, 0).ToString() + "% P";
            }
            else if (lendbl <= 163840)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 81920) - 100, 0).ToString() + "% Q";
            }
            else if (lendbl <= 327680)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 163840) - 100, 0).ToString() + "% R";
            }
            else if (lendbl <= 655360)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 327680) - 100, 0).ToString() + "% S";
            }
            else if (lendbl <= 1310720)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 655360) - 100, 0).ToString() + "% T";
            }
            else if (lendbl <= 2621440)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 1310720) - 100, 0).ToString() + "% U";
            }
            else if (lendbl <= 5242880)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 2621440) - 100, 0).ToString() + "% V";
            }
            else if (lendbl <= 10485760)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 5242880) - 100, 0).ToString() + "% W";
            }
            else if (lendbl <= 20971520)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 10485760) - 100, 0).ToString() + "% X";
            }
            else if (lendbl <= 41943040)
            {
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 20971520) - 100, 0).ToString() + "% Y";
            }
            else if (lendbl <= 83886080)
            {
                // Above 83,886,080 N·s no branch matches and the result stays empty, so the
                // one-letter class that DoBurn takes with Right is empty too.
                tmpMotorClass = Math.Round((100 * tmpTotalImpulse * 4.45 / 41943040) - 100, 0).ToString() + "% Z";
            }

            // The percentages come from Math.Round with its default to-even rule, so an exact half
            // rounds to the nearest even whole number.
            return tmpMotorClass;
        }

        public float CoreLDRatio
        {
            get
            {
                // The sum of grain lengths stands for the core length; the loop below weights each
                // core diameter by its grain's share of that length.
                float sglTotalL = 0;
                float sglRetVal;
                foreach (Grain oGrain in mcolGrains)
                {
                    sglTotalL = sglTotalL + (float)oGrain.Length;
                }

                sglRetVal = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    // Example: two 4-inch grains with cores of 1.0 and 0.5 give a weighted
                    // diameter of 0.75, and 8 / 0.75 rounds to 10.7.
                    sglRetVal = sglRetVal + (float)((double)oGrain.CoreDiameter * (double)oGrain.Length / (double)sglTotalL);
                }

                // where core length is total grain length
                // if we have a taper, need to compute "average" diameter
                return (float)Math.Round((sglTotalL / sglRetVal), 1);
            }
        }

        /// <summary>
        /// Total impulse of the last run in the units GetMotorClass converts with 4.45, as
        /// recomputed by ApplyAmbientAltitudeRamp when a ramp is set.
        /// </summary>
        public float TotalImpulse { get { return (float)msglImpulse; } }
        public float MEOP { get { return msglMEOP; } }
        public float BurnTime { get { return msglBurnTime; } }
        /// <summary>
        /// Hands out the table array itself; a new run replaces the array, so a reference taken
        /// earlier keeps showing the old results.
        /// </summary>
        public Array BurnData { get { return mvaData; } }

        public double GetBurnDataPoint(int x, int y)
        {
            // Any index outside the current table returns 0 instead of throwing, so callers may
            // ask for rows or fields the last run did not produce.
            if (x <= mvaData.GetUpperBound(0) && x >= mvaData.GetLowerBound(0) &&
                y <= mvaData.GetUpperBound(1) && y >= mvaData.GetLowerBound(1))
            {
                return mvaData[x, y];
            }

            return 0;
        }

        /// <summary>
        /// These return what DoMultiProp last set: values weighted by surface area across grains at
        /// one moment of the last run, not averages over the burn.
        /// </summary>
        public float AvgBallisticA { get { return a; } }
        public float AvgBallisticN { get { return n; } }
        public float AvgSpecHeatRatio { get { return SpecHeatRatio; } }
        public float AvgDensity { get { return Density; } }

        /// <summary>
        /// Used instead of the computed coefficient when ThrustMethod is 2 (see ThrustCoefAt in
        /// RunBurnSteps).
        /// </summary>
        private double mdblThrustCoefGiven;

        public double ThrustCoefGiven
        {
            get { return mdblThrustCoefGiven; }
            set { mdblThrustCoefGiven = value; }
        }

        /// <summary>
        /// Defaults to 1, and LoadFromXml turns a stored 0 into 1; in the code here only the value
        /// 2 changes behaviour.
        /// </summary>
        private short miThrustMethod = 1;

        public short ThrustMethod
        {
            get { return miThrustMethod; }
            set { miThrustMethod = value; }
        }

        /// <summary>
        /// A percentage that DeliveredCfAtPressure applies to the momentum term only; the vacuum
        /// pressure term and the ambient term are not scaled.
        /// </summary>
        private short miNozzleEfficiency = 95;

        public short NozzleEfficiency
        {
            get { return miNozzleEfficiency; }
            set { miNozzleEfficiency = value; }
        }

        /// <summary>
        /// Stored ambient pressure; 0 means unset, and the getter replaces it with 14.7 on first
        /// read.
        /// </summary>
        private double mdblAmbientPressure;
        /// <summary>
        /// When set, ambient pressure follows the pressure Atmosphere gives for an altitude moving
        /// from the start altitude to the end altitude over the burn, instead of the stored value.
        /// </summary>
        private bool mbAmbientAltitudeRamp;
        private double mdblAmbientStartAltitudeFt;
        private double mdblAmbientEndAltitudeFt;

        public double AmbientPressure
        {
            get
            {
                // With the ramp on, the stored value is ignored and the start altitude's pressure
                // is returned; RunBurnSteps therefore computes every thrust point with the start
                // pressure, and ApplyAmbientAltitudeRamp corrects them afterwards.
                if (mbAmbientAltitudeRamp)
                {
                    return Atmosphere.PressurePsiAtAltitudeFt(mdblAmbientStartAltitudeFt);
                }

                // The getter writes 14.7 back into the field, so a motor that has been read once
                // serializes 14.7 instead of 0.
                if (mdblAmbientPressure == 0)
                {
                    mdblAmbientPressure = 14.7;
                }

                return mdblAmbientPressure;
            }
            set { mdblAmbientPressure = value; }
        }

        public bool AmbientAltitudeRamp
        {
            get { return mbAmbientAltitudeRamp; }
            set { mbAmbientAltitudeRamp = value; }
        }

        public double AmbientStartAltitudeFt
        {
            get { return mdblAmbientStartAltitudeFt; }
            set { mdblAmbientStartAltitudeFt = value; }
        }

        public double AmbientEndAltitudeFt
        {
            get { return mdblAmbientEndAltitudeFt; }
            set { mdblAmbientEndAltitudeFt = value; }
        }

        public double AmbientEndPressure
        {
            get { return mbAmbientAltitudeRamp ? Atmosphere.PressurePsiAtAltitudeFt(mdblAmbientEndAltitudeFt) : AmbientPressure; }
        }

        /// <summary>
        /// Interpolates the altitude, not the pressure, and converts afterwards: with 0 ft and
        /// 10,000 ft, a fraction of 0.5 returns the pressure at 5,000 ft.
        /// </summary>
        public double AmbientPressureAtBurnFraction(double dblFraction)
        {
            if (!mbAmbientAltitudeRamp)
            {
                return AmbientPressure;
            }

            // NaN and negative fractions become 0 and fractions above 1 become 1, so test-data
            // rows after the simulated burn time use the end altitude.
            if (double.IsNaN(dblFraction) || dblFraction < 0)
            {
                dblFraction = 0;
            }
            if (dblFraction > 1)
            {
                dblFraction = 1;
            }

            return Atmosphere.PressurePsiAtAltitudeFt(mdblAmbientStartAltitudeFt + ((mdblAmbientEndAltitudeFt - mdblAmbientStartAltitudeFt) * dblFraction));
        }

        public double NozzleExpansionRatio
        {
            get
            {
                // Recomputed on every read because throat erosion changes it during a run;
                // UpdateVacCoef compares successive reads to decide whether to solve the nozzle
                // again.
                CalcNozzleExpansionRatio();
                return mdblNozzleExpansionRatio;
            }
        }

        /// <summary>
        /// After a run this is the thrust coefficient of the row with the highest chamber pressure,
        /// copied from dblCfAtMeop.
        /// </summary>
        public float ThrustCoefficient
        {
            get { return (float)mdblCf; }
            set { mdblCf = value; }
        }

        /// <summary>
        /// Stored as given; ExportENG writes it rounded without conversion, whereas Length is
        /// multiplied by 25.4 there.
        /// </summary>
        public double MotorDiameter
        {
            get { return mdblDiameterMM; }
            set { mdblDiameterMM = value; }
        }

        public double Length
        {
            get { return mdblLength; }
            set { mdblLength = value; }
        }

        /// <summary>
        /// Free text; ExportENG replaces its commas with hyphens so the space-separated header
        /// keeps its field count.
        /// </summary>
        public string Delays
        {
            get { return msDelays; }
            set { msDelays = value; }
        }

        /// <summary>
        /// ExportENG adds it to the propellant mass for the total-mass field of the header.
        /// </summary>
        public double HardwareWeight
        {
            get { return mdblHardwareWeight; }
            set { mdblHardwareWeight = value; }
        }

        public string MFGCode
        {
            get { return msMFGCode; }
            set { msMFGCode = value; }
        }

        /// <summary>
        /// Cached result of CalcNozzleExpansionRatio, refreshed by the NozzleDia and NozzleExitDia
        /// setters and by every read of NozzleExpansionRatio.
        /// </summary>
        private double mdblNozzleExpansionRatio;
        private double mdblNozzleExitDia;
        /// <summary>
        /// Circle area from the exit diameter; Record stores the larger of this and the throat area
        /// for each row, for the ambient ramp correction.
        /// </summary>
        private double mdblNozzleExitArea;
        /// <summary>
        /// Highest chamber pressure recorded in the last run.
        /// </summary>
        private float msglMEOP;
        /// <summary>
        /// The Kn statistics are gathered in Record only for rows with Kn above 0, so tail-off
        /// rows, which record Kn 0, do not drag the minimum to zero.
        /// </summary>
        private double mdblKNMax;
        /// <summary>
        /// Set to double.MaxValue by ClearBurnResults; KNMin reports 0 while it still holds that
        /// value.
        /// </summary>
        private double mdblKNMin;
        private double mdblKNSum;
        private long mlKNSamples;
        /// <summary>
        /// Largest fractional erosive speed-up of any radial slice face in the last sliced run;
        /// 0.25 means a slice burned 25% faster than the base rate.
        /// </summary>
        private double mdblPeakErosiveAugmentation;
        /// <summary>
        /// Heat ratio used for the nozzle solution, copied from SpecHeatRatio in UpdateVacCoef; it
        /// keeps its last value between runs.
        /// </summary>
        private double mdblGamma;
        /// <summary>
        /// The three vacuum coefficient fields are written together by SetVacCoef, this one being
        /// the sum; TestThrustFromPressure treats 0 as a nozzle not yet solved.
        /// </summary>
        private double mdblCfVAC;
        private double mdblCfVacMomentum;
        private double mdblCfVacPressure;
        /// <summary>
        /// Cf of the row with the highest chamber pressure after a run; ClearBurnResults sets it
        /// back to 0.
        /// </summary>
        private double mdblCf;
        private float msglThrustMax;
        /// <summary>
        /// Index of the last data row of the last run, before the three padding rows; 0 means no
        /// run has recorded rows.
        /// </summary>
        private long mlLastDataIndex;
        private double mdblNozzleErosionRate;
        /// <summary>
        /// Change of throat diameter accumulated during a run, negative when slag dominates but
        /// never below minus the designed diameter; set back to 0 after every run.
        /// </summary>
        private double mdblNozzleErosion;
        private double mdblNozzleErosionCoeff;
        private double mdblNozzleSlagCoeff;
        private double mdblNozzleThroatLength;
        private double mdblNozzleConvergenceAngle;
        private double mdblNozzleDivergenceAngle;
        private const double DefaultConvergenceAngleDeg = 45.0; // typical conical throat-convergence half-angle
        /// <summary>
        /// Highest single-grain port mass flux of the last run; miMassFluxPeakGrain is its 1-based
        /// grain.
        /// </summary>
        private float msglMassFluxPeak;
        private int miMassFluxPeakGrain;
        private string msNotes;
        /// <summary>
        /// Stored and serialized flag; LoadFromXml turns it off when no test table name survives
        /// the load.
        /// </summary>
        private bool mbUseTestData;
        /// <summary>
        /// Simulated total impulse, a sum of thrust times Step, which GetMotorClass converts with
        /// 4.45.
        /// </summary>
        private double msglImpulse;
        /// <summary>
        /// Impulse of the test thrust column over the recorded rows, summed at the end of
        /// RunBurnSteps.
        /// </summary>
        private double msglImpulse_Test;
        /// <summary>
        /// True only after RunBurnSteps completed; DoPelteTix sets it false before anything else it
        /// checks.
        /// </summary>
        private bool mbBurnDone;
        private float msglBurnTime;
        private double mdblDiameterMM;
        private double mdblLength;
        private string msDelays;
        private double mdblHardwareWeight;
        private string msMFGCode;

        // Propellant properties set by DoMultiProp, surface-area weighted when the grains use different propellants.
        private float a;
        private float n;
        private float CStar;
        private float Density;
        private float SpecHeatRatio;
        private float MolarMass;
        private double CombustionTemp; // combustion temp R

        /// <summary>
        /// Divides the viscosities in the erosive models and multiplies c* in the tail-off time
        /// constant.
        /// </summary>
        private const double InchesPerFoot = 12.0;

        // Port-to-throat severity levels (see PortThroatSeverityOf).
        public const int PORT_THROAT_OK = 0;        // ratio unknown or above 2
        public const int PORT_THROAT_MARGINAL = 1;  // 1.25 <= ports/throat <= 2
        public const int PORT_THROAT_LOW = 2;       // ports/throat < 1.25

        /// <summary>
        /// Multiplier applied to the calculated igniter mass for field practice (see IgniterMassCuOAlGramsFieldPractice).
        /// </summary>
        public const double IGNITER_FIELD_PRACTICE_FACTOR = 2.5;

        public double GetChamberPressure(double sglPressureLast)
        {
            DoMultiProp(sglPressureLast);
            return Math.Pow(Kn * a * Density * CStar / 32.174, 1f / (1f - n));
        }

        /// <summary>
        /// Sets the motor's propellant properties: those of the first grain, or surface-area weighted averages
        /// when the grains use different propellants.
        /// </summary>
        private void DoMultiProp(double sglPressureLast)
        {
            // With no grains the earlier properties stay, Kn is 0 and GetChamberPressure returns
            // 0.
            if (mcolGrains.Count == 0)
            {
                return;
            }

            // The first grain must have a propellant object here; CheckSimulationInputs makes sure
            // of that before a run.
            string sFirstPropellant = mcolGrains[0].PropellantObj.Name;
            // The weights are each grain's share of total surface; with no surface left (burn-out)
            // the last step's values stay.
            double dblTotalArea = PropellantSurfaceArea;
            if (dblTotalArea == 0)
            {
                return;
            }

            // All sums restart at zero because the mixed branch adds into the fields.
            a = 0;
            n = 0;
            CStar = 0;
            Density = 0;
            SpecHeatRatio = 0;
            MolarMass = 0;
            CombustionTemp = 0;

            bool bMixed = false;
            // Propellants are compared by name, so two grains holding different objects with the
            // same name count as one propellant and take the single-propellant path.
            for (int iGrain = 2; iGrain <= mcolGrains.Count; iGrain++)
            {
                if (sFirstPropellant != mcolGrains[iGrain - 1].PropellantObj.Name)
                {
                    bMixed = true;
                    break;
                }
            }

            if (bMixed)
            {
                // Example: grain A with 30 in² of surface and a = 0.03 and grain B with 10 in² and
                // a = 0.05 give a = 0.75·0.03 + 0.25·0.05 = 0.035; the same weights apply to every
                // property.
                foreach (Grain oGrain in mcolGrains)
                {
                    a = a + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.GetBallisticA(sglPressureLast));
                    n = n + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.GetBallisticN(sglPressureLast));
                    CStar = CStar + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.CStar);
                    Density = Density + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.Density);
                    SpecHeatRatio = SpecHeatRatio + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.PropellantObj.SpecificHeatRatio);
                    MolarMass = MolarMass + (float)(oGrain.SurfaceArea / dblTotalArea * oGrain.PropellantObj.MolarMass);
                    CombustionTemp = CombustionTemp + oGrain.SurfaceArea / dblTotalArea * oGrain.PropellantObj.GetCombustionTemp(sglPressureLast);
                }

                return;
            }

            // With one propellant the first grain's values are used directly; the a and n lookups
            // still take the previous pressure.
            Grain oFirst = mcolGrains[0];
            a = (float)oFirst.GetBallisticA(sglPressureLast);
            n = (float)oFirst.GetBallisticN(sglPressureLast);
            CStar = (float)oFirst.CStar;
            Density = (float)oFirst.Density;
            SpecHeatRatio = (float)oFirst.PropellantObj.SpecificHeatRatio;
            CombustionTemp = oFirst.PropellantObj.GetCombustionTemp(sglPressureLast);
        }

        /// <summary>
        /// Effective Kn from the last pass of GetSlicedChamberPressure: burning area with each
        /// radial face scaled by its erosive augmentation, over the throat area; 0 when the throat
        /// area is 0.
        /// </summary>
        public double KnEff { get; private set; }

        /// <summary>
        /// Chamber pressure with erosive burning resolved per axial slice: the slice burn rates are solved with the
        /// selected erosive model from the mass flux accumulated along the port, and the pressure is iterated (up to
        /// five passes) until it settles. Sets KnEff to the effective Kn of the last pass.
        /// </summary>
        public double GetSlicedChamberPressure(double sglPressureLast)
        {
            DoMultiProp(sglPressureLast);
            // Besides giving the area for Kn, this call stores the eroded throat area in
            // mdblNozzleThroatArea.
            double dblThroatArea = GetEffectiveThroatArea();
            if (dblThroatArea == 0)
            {
                KnEff = 0;
                return 0;
            }

            // Starts from the previous step's pressure; on the first call it starts from the
            // plain-Kn equilibrium so the erosive passes have a value to refine.
            double dblPressure = sglPressureLast > 0 ? sglPressureLast : Math.Pow(Kn * a * Density * CStar / 32.174, 1f / (1f - n));
            // Each pass recomputes every slice rate at the current pressure and then the pressure
            // from the effective Kn; five passes bound the cost of a step that does not settle.
            for (int iPass = 0; iPass < 5; iPass++)
            {
                double dblEffectiveArea = 0;
                double dblGrainStart = 0;
                double dblMassFlow = 0;
                double dblFlowStart = 0;
                // Grains run from head end to nozzle and the mass flow is not reset between them,
                // so the flux in a later grain includes the gas of every grain ahead of it.
                for (int iGrain = 1; iGrain <= GrainCount; iGrain++)
                {
                    Grain oGrain = GetGrain(iGrain);
                    int iSlices = BurnSlicesPerGrain;
                    // Slices are created when missing or when BurnSlicesPerGrain has changed; new
                    // slices start unburnt, as DoPelteTix also expects.
                    if (oGrain.Slices == null || oGrain.Slices.Depths.Length != iSlices)
                    {
                        oGrain.InitializeSlices(iSlices);
                    }

                    // Each grain is cut into equal axial slices: a 4-inch grain with 100 slices
                    // gives 0.04 per slice.
                    double dblSliceLength = oGrain.Length / iSlices;
                    double dblDensity = oGrain.Density;
                    // Base rate a·P^n at the pressure of this pass; the erosive augmentation is
                    // measured against it.
                    double dblBaseRate = oGrain.GetBallisticA(dblPressure) * Math.Pow(dblPressure, oGrain.GetBallisticN(dblPressure));
                    // Only the inputs of the selected model are fetched and the rest stay 0:
                    // Lenoir-Robillard needs alpha and beta, Mukunda-Paul the viscosity, Ma the
                    // full thermal set.
                    ErosiveRateModel eModel = ErosiveModel;
                    bool bLenoir = eModel == ErosiveRateModel.LenoirRobillard;
                    bool bMa = eModel == ErosiveRateModel.Ma;
                    double dblAlpha = bLenoir ? oGrain.PropellantObj.DeriveAlpha(dblPressure) : 0;
                    double dblBeta = bLenoir ? oGrain.PropellantObj.GetErosiveBeta(dblPressure) : 0;
                    double dblViscosity = bLenoir ? 0 : oGrain.PropellantObj.GetErosiveViscosity();
                    double dblPrandtl = bMa ? oGrain.PropellantObj.GetErosivePrandtl() : 0;
                    double dblRoughness = bMa ? oGrain.PropellantObj.GetErosiveRoughness() : 0;
                    double dblSurfaceTemp = bMa ? oGrain.PropellantObj.GetErosiveSurfaceTemp() : 0;
                    double dblCombustionTemp = bMa
                        ? (oGrain.PropellantObj.ErosiveCombustionTempOverride ?? Propellant.DeriveCombustionTemp(oGrain.PropellantObj.CStar, oGrain.PropellantObj.SpecificHeatRatio, oGrain.PropellantObj.MolarMass))
                        : 0;
                    double dblSolidSpecificHeat = bMa ? oGrain.PropellantObj.GetErosiveSolidSpecificHeat() : 0;
                    double dblGasSpecificHeat = bMa ? oGrain.PropellantObj.DeriveGasSpecificHeat() : 0;

                    for (int iSlice = 0; iSlice < iSlices; iSlice++)
                    {
                        // Geometry of the slice at its own burn depth: radial and end-face burning
                        // areas, port area and perimeter, and whether it closes the port.
                        Grain.SliceSection oSection = oGrain.EvaluateSlice(oGrain.Slices.Depths[iSlice], iSlice, iSlices);
                        // Slice positions are measured from the head end of the first grain and
                        // continue across grains.
                        double dblSliceStart = dblGrainStart + iSlice * dblSliceLength;
                        // A closed port carries no flow, so the mass flow and the axial distance
                        // both restart just downstream of the slice.
                        if (oSection.Blocked)
                        {
                            // a blocked slice restarts the flow downstream of it
                            dblFlowStart = dblSliceStart + dblSliceLength;
                            dblMassFlow = 0;
                        }

                        // Distance from where the flow starts to the slice midpoint; with
                        // 0.04-long slices and no blocking, the third slice of the first grain
                        // sits at 0.08 + 0.02 = 0.10.
                        double dblAxialStation = dblSliceStart + dblSliceLength / 2.0 - dblFlowStart;
                        // The flux uses only the gas from upstream slices, before this slice's own
                        // flow is added; a closed port gives 0.
                        double dblMassFlux = oSection.PortArea > 0 ? dblMassFlow / oSection.PortArea : 0;
                        // Hydraulic diameter 4A/P; for a round port of diameter d this is
                        // 4·(πd²/4)/(πd) = d.
                        double dblPortDiameter = oSection.PortPerimeter > 0 ? 4.0 * oSection.PortArea / oSection.PortPerimeter : 0;
                        double dblRate;
                        // With no upstream flow (the first slice, or the one after a closed slice)
                        // the rate is just the base rate.
                        if (dblMassFlux <= 0)
                        {
                            dblRate = dblBaseRate;
                        }
                        else if (bLenoir)
                        {
                            dblRate = SolveLenoirRobillardRate(dblBaseRate, dblMassFlux, dblAxialStation, dblAlpha, dblBeta, dblDensity);
                        }
                        else if (bMa)
                        {
                            dblRate = SolveMaRate(dblBaseRate, dblMassFlux, dblPortDiameter, dblAxialStation, dblDensity, dblViscosity, dblPrandtl, dblRoughness, dblSurfaceTemp, dblCombustionTemp, dblSolidSpecificHeat, 530.0, dblGasSpecificHeat);
                        }
                        else
                        {
                            dblRate = SolveMukundaPaulRate(dblBaseRate, dblMassFlux, dblPortDiameter, dblDensity, dblViscosity);
                        }

                        // A zero base rate counts as no augmentation instead of dividing by zero.
                        double dblAugmentation = dblBaseRate > 0 ? dblRate / dblBaseRate : 1.0;
                        // Stored so that EvaluateSlices and the regression in RunBurnSteps use the
                        // rates this pass produced.
                        oGrain.Slices.Rates[iSlice] = dblRate;
                        // Effective area is the area that, burning at the base rate, would give
                        // the same mass flow: radial faces scaled by their augmentation, end faces
                        // counted as they are.
                        dblEffectiveArea = dblEffectiveArea + oSection.RadialArea * dblAugmentation + oSection.AxialArea;
                        // End faces burn at the base rate and radial faces at the erosive rate;
                        // multiplying the volume rate by density gives mass flow for the slices
                        // downstream.
                        dblMassFlow = dblMassFlow + (oSection.RadialArea * dblRate + oSection.AxialArea * dblBaseRate) * dblDensity;
                    }

                    dblGrainStart = dblGrainStart + oGrain.Length;
                }

                // Kn with the erosive gain folded in; without erosion it equals surface area over
                // throat area.
                double dblKnEff = dblEffectiveArea / dblThroatArea;
                double dblNewPressure = Math.Pow(dblKnEff * a * Density * CStar / 32.174, 1f / (1f - n));
                KnEff = dblKnEff;
                // Converged when the change is under one millionth of the pressure, or under 1e-6
                // absolute while the pressure is below 1.
                bool bConverged = Math.Abs(dblNewPressure - dblPressure) < 1e-06 * Math.Max(1.0, dblPressure);
                dblPressure = dblNewPressure;
                if (bConverged)
                {
                    break;
                }
            }

            // When five passes did not converge, the last pass's pressure is returned anyway.
            return dblPressure;
        }

        /// <summary>
        /// Per-grain ratios of each slice's erosive burn rate to the base burn rate, with every slice at the same
        /// regression depth. Null when the sliced burn is off, there are no grains, a burn is running, a grain is not
        /// ready, or a propellant does not support the selected erosive model.
        /// </summary>
        public Dictionary<int, double[]> PreviewSliceRegressionRatios(double uniformDepthInches)
        {
            // These checks come before any grain's slices are overwritten; during a run the burn
            // owns the slices.
            if (!UseSlicedBurn || GrainCount == 0 || IsRunning)
            {
                return null;
            }

            // Grains whose surface comes from the erosion pre-pass give no preview until a run has
            // computed it.
            for (int iGrain = 1; iGrain <= GrainCount; iGrain++)
            {
                if (!GetGrain(iGrain).SurfaceAreaReady)
                {
                    return null;
                }
            }

            // A grain without a propellant object is not checked here; the pressure solve below
            // meets it as it is.
            for (int iGrain = 1; iGrain <= GrainCount; iGrain++)
            {
                Propellant oPropellant = GetGrain(iGrain).PropellantObj;
                if (oPropellant != null && !oPropellant.SupportsErosiveModel(ErosiveModel))
                {
                    return null;
                }
            }

            // An InvalidOperationException from the slice solve gives null instead of propagating;
            // other exceptions still reach the caller.
            try
            {
                for (int iGrain = 1; iGrain <= GrainCount; iGrain++)
                {
                    // Every slice of every grain is set to one depth, negative depths clamped to
                    // 0; this replaces the grains' slices, which the next run re-creates unburnt
                    // anyway.
                    GetGrain(iGrain).InitializeSlices(BurnSlicesPerGrain, Math.Max(0.0, uniformDepthInches));
                }

                // A previous pressure of 0 makes the solve start from the plain-Kn equilibrium.
                double dblPressure = GetSlicedChamberPressure(0);
                var colRatios = new Dictionary<int, double[]>();
                for (int iGrain = 1; iGrain <= GrainCount; iGrain++)
                {
                    Grain oGrain = GetGrain(iGrain);
                    // Base rate recomputed at the returned pressure with each grain's own
                    // propellant.
                    double dblBaseRate = oGrain.GetBallisticA(dblPressure) * Math.Pow(dblPressure, oGrain.GetBallisticN(dblPressure));
                    double[] dblRatios = new double[oGrain.Slices.Rates.Length];
                    for (int iSlice = 0; iSlice < dblRatios.Length; iSlice++)
                    {
                        // A zero base rate reports a ratio of 1 rather than dividing by zero.
                        dblRatios[iSlice] = dblBaseRate > 0 ? oGrain.Slices.Rates[iSlice] / dblBaseRate : 1.0;
                    }

                    // Keys are 1-based grain numbers, as in GetGrain.
                    colRatios[iGrain] = dblRatios;
                }

                return colRatios;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Lenoir-Robillard erosive burn rate, solved by bisection for r = r0 + alpha G^0.8 / L^0.2 exp(-beta rho r / G).
        /// </summary>
        internal static double SolveLenoirRobillardRate(double r0, double g, double axialStation, double alpha, double beta, double density)
        {
            // No flux or no base rate means no erosive term, so the base rate comes back
            // unchanged.
            if (g <= 0 || r0 <= 0)
            {
                return r0;
            }

            // Coefficient alpha·G^0.8/L^0.2; the solved rate lies between r0, with the erosive
            // term fully damped, and r0 plus this coefficient, with the exponential at 1.
            double dblErosiveCoeff = alpha * Math.Pow(g, 0.8) / Math.Pow(axialStation, 0.2);
            // The residual r0 + E(r) − r is non-negative at r0, negative at r0 plus the
            // coefficient, and falls as r grows, so its root lies in this bracket.
            double dblLow = r0;
            double dblHigh = r0 + dblErosiveCoeff;
            // Sixty halvings narrow the bracket by a factor of about 1e18, so the loop normally
            // ends on the tolerance test.
            for (int iter = 0; iter < 60; iter++)
            {
                double dblMid = (dblLow + dblHigh) / 2.0;
                double dblErosive = dblErosiveCoeff * Math.Exp(-beta * density * dblMid / g);
                // A non-negative residual means the root lies above the midpoint, so the lower
                // bound moves up.
                if (r0 + dblErosive - dblMid >= 0)
                {
                    dblLow = dblMid;
                }
                else
                {
                    dblHigh = dblMid;
                }

                // The stop is 1e-9 absolute for rates below 1 and 1e-9 relative above that.
                if (dblHigh - dblLow < 1e-09 * Math.Max(1.0, r0))
                {
                    break;
                }
            }

            return (dblLow + dblHigh) / 2.0;
        }

        /// <summary>
        /// Mukunda-Paul erosive burn rate from the Reynolds-scaled mass-flux ratio, with a threshold of 35.
        /// </summary>
        internal static double SolveMukundaPaulRate(double r0, double g, double portDiameter, double density, double viscosity)
        {
            // Any missing or non-positive input returns the base rate, so a propellant without a
            // viscosity burns with no erosion under this model.
            if (g <= 0 || r0 <= 0 || portDiameter <= 0 || density <= 0 || viscosity <= 0)
            {
                return r0;
            }

            // Viscosity divided by 12 to match the inch-based port diameter.
            double dblViscosity = viscosity / InchesPerFoot;
            // Ratio of the port mass flux to the surface's own mass flux ρ·r0.
            double dblFluxRatio = g / (density * r0);
            // Reynolds number built from the surface blowing flux ρ·r0 and the port diameter.
            double dblReynolds = density * r0 * portDiameter / dblViscosity;
            // Example: a flux ratio of 100 at a Reynolds number of 1000 stays 100; at 10,000 it is
            // multiplied by 10^-0.125 and becomes about 75.
            double dblScaledRatio = dblFluxRatio * Math.Pow(dblReynolds / 1000.0, -0.125);
            // At or below the threshold there is no erosive burning.
            if (dblScaledRatio <= 35)
            {
                return r0;
            }

            // Example: a scaled ratio of 100 gives 1 + 0.023·(39.81 − 17.19) = 1.52, so the rate
            // rises by 52%.
            return (1 + 0.023 * (Math.Pow(dblScaledRatio, 0.8) - Math.Pow(35.0, 0.8))) * r0;
        }

        /// <summary>
        /// Ma erosive burn rate: heat transfer from the Gnielinski Nusselt number (laminar below Re 2300, turbulent
        /// above 4000, blended between), reduced by surface blowing, solved by bisection.
        /// </summary>
        internal static double SolveMaRate(double r0, double g, double portDiameter, double axialStation, double density, double viscosity, double prandtl, double roughness, double surfaceTempR, double combustionTempR, double solidSpecificHeat, double initialTempR, double gasSpecificHeat)
        {
            // Besides positive inputs, the temperatures must rise from the initial to the surface
            // to the combustion temperature; otherwise the base rate comes back.
            if (g <= 0 || r0 <= 0 || portDiameter <= 0 || axialStation <= 0 || density <= 0 || viscosity <= 0 || prandtl <= 0
                || surfaceTempR <= 0 || combustionTempR <= surfaceTempR || solidSpecificHeat <= 0 || surfaceTempR <= initialTempR)
            {
                return r0;
            }

            double dblViscosity = viscosity / InchesPerFoot;
            // Port Reynolds number from the mass flux G and the hydraulic diameter.
            double dblReynolds = g * portDiameter / dblViscosity;
            double dblNusselt;
            // Laminar below 2300, turbulent above 4000, and a linear blend between, so the Nusselt
            // number has no jump across the transition.
            if (dblReynolds < 2300)
            {
                dblNusselt = LaminarGnielinskiNusselt(dblReynolds, prandtl, portDiameter, axialStation);
            }
            else if (dblReynolds > 4000)
            {
                dblNusselt = TurbulentGnielinskiNusselt(dblReynolds, prandtl, portDiameter, axialStation, roughness, combustionTempR, surfaceTempR);
            }
            else
            {
                // Example: Re 3150 gives a blend of 0.5, the mean of the laminar value at 2300 and
                // the turbulent value at 4000.
                double dblBlend = (dblReynolds - 2300) / 1700.0;
                double dblLaminar = LaminarGnielinskiNusselt(2300, prandtl, portDiameter, axialStation);
                double dblTurbulent = TurbulentGnielinskiNusselt(4000, prandtl, portDiameter, axialStation, roughness, combustionTempR, surfaceTempR);
                dblNusselt = (1 - dblBlend) * dblLaminar + dblBlend * dblTurbulent;
            }

            // Gas conductivity as cp·μ/Pr.
            double dblConductivity = gasSpecificHeat * dblViscosity / prandtl;
            // Convective heat transfer coefficient h = Nu·k/D.
            double dblHeatTransfer = dblNusselt * dblConductivity / portDiameter;
            // Turns heat flux into a regression rate: the temperature difference between gas and
            // surface over the heat a unit volume of solid needs to go from its initial to its
            // surface temperature.
            double dblThermalFactor = (combustionTempR - surfaceTempR) / (density * solidSpecificHeat * (surfaceTempR - initialTempR));
            double dblLow = r0;
            // Blowing only lowers the heat transfer, so the rate lies between r0 and r0 plus the
            // unblown erosive term.
            double dblHigh = r0 + dblThermalFactor * dblHeatTransfer;
            for (int iter = 0; iter < 60; iter++)
            {
                double dblMid = (dblLow + dblHigh) / 2.0;
                // Blowing parameter: gas leaving the surface at the trial rate, relative to h.
                double dblBlowing = density * gasSpecificHeat * dblMid / dblHeatTransfer;
                // x/(e^x − 1) tends to 1 as x goes to 0, so for tiny x the unreduced h is used
                // instead of computing 0/0.
                double dblBlownHeatTransfer = dblBlowing < 1e-09 ? dblHeatTransfer : dblHeatTransfer * dblBlowing / (Math.Exp(dblBlowing) - 1);
                double dblErosive = dblThermalFactor * dblBlownHeatTransfer;
                // Same falling residual and bisection as in SolveLenoirRobillardRate.
                if (r0 + dblErosive - dblMid >= 0)
                {
                    dblLow = dblMid;
                }
                else
                {
                    dblHigh = dblMid;
                }

                if (dblHigh - dblLow < 1e-09 * Math.Max(1.0, r0))
                {
                    break;
                }
            }

            return (dblLow + dblHigh) / 2.0;
        }

        private static double LaminarGnielinskiNusselt(double reynolds, double prandtl, double portDiameter, double axialStation)
        {
            // Fully developed laminar value; the sum of cubes below tends to it far downstream,
            // while the developing and entrance terms dominate near the head end.
            double dblFullyDeveloped = 3.66;
            // Term in Re·Pr·D/x, which grows where the axial station x is small.
            double dblDeveloping = 1.615 * Math.Pow(reynolds * prandtl * portDiameter / axialStation, 1.0 / 3.0);
            double dblEntrance = Math.Pow(2 / (1 + 22 * prandtl), 1.0 / 6.0) * Math.Sqrt(reynolds * prandtl * portDiameter / axialStation);
            double dblExcess = dblDeveloping - 0.7;
            // Cube root of 3.66³ + 0.7³ + (developing − 0.7)³ + entrance³.
            return Math.Pow(Math.Pow(dblFullyDeveloped, 3) + Math.Pow(0.7, 3) + dblExcess * dblExcess * dblExcess + Math.Pow(dblEntrance, 3), 1.0 / 3.0);
        }

        private static double TurbulentGnielinskiNusselt(double reynolds, double prandtl, double portDiameter, double axialStation, double roughness, double combustionTempR, double surfaceTempR)
        {
            // Friction factor from HaalandFrictionFactor, which the turbulent formula needs.
            double dblFriction = HaalandFrictionFactor(reynolds, roughness, portDiameter);
            // Correction (Tc/Ts)^0.45 for gas at the flame temperature over a cooler surface.
            double dblTempCorrection = Math.Pow(combustionTempR / surfaceTempR, 0.45);
            double dblRootFriction = Math.Sqrt(dblFriction / 8);
            // (f/8)(Re − 1000)Pr / (1 + 12.7·√(f/8)·(Pr^(2/3) − 1)), times the entrance factor 1 +
            // (D/x)^(2/3), which rises near the head end.
            return dblFriction / 8 * (reynolds - 1000) * prandtl / (1 + 12.7 * dblRootFriction * (Math.Pow(prandtl, 2.0 / 3.0) - 1))
                   * (1 + Math.Pow(portDiameter / axialStation, 2.0 / 3.0)) * dblTempCorrection;
        }

        private static double HaalandFrictionFactor(double reynolds, double roughness, double portDiameter)
        {
            // Relative roughness term (ε/3.7D)^1.11; zero roughness makes it 0, the smooth-pipe
            // case.
            double dblRoughnessTerm = Math.Pow(roughness / (3.7 * portDiameter), 1.11);
            double dblRoot = -1.8 * Math.Log10(6.9 / reynolds + dblRoughnessTerm);
            // Example: Re 10,000 and smooth: 6.9/10,000 = 6.9e-4, −1.8·log10 of it is 5.69, so f =
            // 1/32.4 = 0.031.
            return 1 / (dblRoot * dblRoot);
        }

        public string Name
        {
            get { return msName; }
            set { msName = value; }
        }

        /// <summary>
        /// Port-to-throat area ratio using the last grain's port cross-section; 0 when there are no grains, no throat or no port.
        /// </summary>
        public double PortToThroatRatio
        {
            get
            {
                // No grains, no throat or no port gives 0, which PortThroatSeverityOf reads as
                // nothing to judge.
                if (mcolGrains.Count == 0 || NozzleThroatArea <= 0) { return 0; }
                // The last grain sits next to the nozzle, where all the gas passes through its
                // port.
                double portAtEnd = mcolGrains[mcolGrains.Count - 1].PortCrossSectionArea;
                // Uses the designed throat, not the eroded one; a 1.0 in² port and a 0.5 throat
                // diameter (0.196 in²) give 5.09.
                return portAtEnd <= 0d ? 0d : portAtEnd / NozzleThroatArea;
            }
        }

        /// <summary>
        /// Inverse of PortToThroatRatio (throat area / port area); 0 where that ratio is 0.
        /// </summary>
        public double ThroatToPortRatio
        {
            get
            {
                // A zero ratio stays 0 instead of being inverted.
                double ratio = PortToThroatRatio;
                return (ratio > 0) ? 1.0 / ratio : 0;
            }
        }

        /// <summary>
        /// Converts a port-to-throat ratio into the port-throat severity level: 0 ok, 1 marginal, 2 low.
        /// </summary>
        public static int PortThroatSeverityOf(double portToThroat)
        {
            if (portToThroat <= 0) { return PORT_THROAT_OK; }       // no reading yet: nothing to judge
            // Above 2 is fine; the boundary values 2.0 and 1.25 both count as marginal.
            if (portToThroat > 2.0) { return PORT_THROAT_OK; }
            // Example: 1.6 is marginal and 1.1 is low.
            return (portToThroat >= 1.25) ? PORT_THROAT_MARGINAL : PORT_THROAT_LOW;
        }

        /// <summary>
        /// Severity level of the current PortToThroatRatio (see PortThroatSeverityOf).
        /// </summary>
        public int PortThroatSeverity
        { get { return PortThroatSeverityOf(PortToThroatRatio); } }

        public double NozzleDia
        {
            get { return mdblNozzleDia; }
            set
            {
                // Setting the diameter also refreshes the throat area and expansion ratio;
                // DoPelteTix assigns it to itself after a run for this, to drop the eroded area.
                mdblNozzleDia = value;
                mdblNozzleThroatArea = Math.Pow(mdblNozzleDia / 2.0, 2.0) * Math.PI;
                // When mdblNozzleErosion is not zero this reads the first grain, so it needs at
                // least one grain.
                CalcNozzleExpansionRatio();
            }
        }

        public double NozzleExitDia
        {
            get { return mdblNozzleExitDia; }
            set
            {
                // Refreshes the exit area and expansion ratio; DoBurn raises the exit to the
                // throat diameter when it is smaller.
                mdblNozzleExitDia = value;
                mdblNozzleExitArea = Math.Pow(mdblNozzleExitDia / 2.0, 2.0) * Math.PI;
                CalcNozzleExpansionRatio();
            }
        }

        public double NozzleExitArea { get { return mdblNozzleExitArea; } }

        /// <summary>
        /// The largest web thickness of the grains.
        /// </summary>
        public double WebThickness
        {
            get
            {
                // Largest web over all grains at their current state, 0 with no grains.
                double dblThickness = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    if (oGrain.WebThickness > dblThickness) { dblThickness = oGrain.WebThickness; }
                }

                return dblThickness;
            }
        }

        public double Kn
        {
            get
            {
                // No grains means Kn 0 before GetEffectiveThroatArea, which reads the first and
                // last grains.
                if (mcolGrains.Count == 0)
                {
                    return 0;
                }

                double throatArea = GetEffectiveThroatArea();
                if (throatArea == 0)
                {
                    return 0;
                }

                // Example: 60 in² of burning surface over a 0.196 in² throat gives Kn 306.
                return PropellantSurfaceArea / throatArea;
            }
        }

        /// <summary>
        /// Throat area used for Kn: the eroded throat, capped at the first grain's diameter, and limited to the last
        /// grain's port area when that is smaller. Also updates the stored throat area.
        /// </summary>
        private double GetEffectiveThroatArea()
        {
            // Needs at least one grain. The eroded diameter is capped at the first grain's outside
            // diameter, so erosion never widens the throat past it.
            if (mdblNozzleErosion + mdblNozzleDia < mcolGrains[0].Diameter)
            {
                // Erosion can be negative when slag dominates; RunBurnSteps keeps it at or above
                // minus the diameter, so the area is 0 at worst.
                mdblNozzleThroatArea = Math.Pow(((mdblNozzleDia + mdblNozzleErosion) / 2.0), 2.0) * Math.PI;
            }
            else
            {
                mdblNozzleThroatArea = Math.Pow((mcolGrains[0].Diameter / 2.0), 2.0) * Math.PI;
            }

            // A closed throat returns 0; Kn then reads 0 and GetSlicedChamberPressure returns 0.
            if (mdblNozzleThroatArea == 0)
            {
                return 0;
            }

            // Limit to the last grain's port area when it is smaller than the throat.
            Grain oGrain = mcolGrains[mcolGrains.Count - 1];
            // The smaller of throat and aft port limits the flow and is used for Kn; a port area
            // of 0 is ignored.
            if (oGrain.PortCrossSectionArea < mdblNozzleThroatArea && oGrain.PortCrossSectionArea > 0)
            {
                // The stored throat area stays the nozzle's, so thrust still uses it.
                return oGrain.PortCrossSectionArea;
            }

            return mdblNozzleThroatArea;
        }

        public double PropellantSurfaceArea
        {
            get
            {
                // Sum over all grains at their current burn depths.
                double dblRetVal = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    dblRetVal = dblRetVal + oGrain.SurfaceArea;
                }

                return dblRetVal;
            }
        }

        public double NozzleThroatArea
        {
            // Always the designed throat from NozzleDia; during a run mdblNozzleThroatArea holds
            // the eroded area instead.
            get { return Math.PI * Math.Pow((mdblNozzleDia / 2.0), 2.0); }
        }


        public double TestThrustFromPressure(double dblPressurePsi)
        {
            // Before any run mdblCfVAC is 0 and the nozzle has not been solved, so no thrust is
            // derived.
            if (dblPressurePsi <= 0 || mdblCfVAC <= 0)
            {
                return 0;
            }

            // Thrust from chamber pressure with the delivered thrust coefficient.
            double dblRet = dblPressurePsi * NozzleThroatArea * DeliveredCfAtPressure(NozzleExpansionRatio, dblPressurePsi);
            // The ambient term can make the delivered coefficient negative at low pressure; such
            // thrust is reported as 0.
            return dblRet < 0 ? 0 : dblRet;
        }

        public double KNMax
        {
            // Rounded to a whole number.
            get { return Math.Round(mdblKNMax, 0); }
        }

        public double KNMin
        {
            // MaxValue means no row had a Kn above 0.
            get { return Math.Round(mdblKNMin == double.MaxValue ? 0 : mdblKNMin, 0); }
        }

        public double KNAvg
        {
            // Mean over the rows with Kn above 0, rounded to a whole number.
            get { return Math.Round(mlKNSamples > 0 ? (mdblKNSum / mlKNSamples) : 0, 0); }
        }

        public float ThrustAvg
        {
            // Mean thrust over the whole burn including tail-off rows; the negated test also gives
            // 0 when BurnTime is NaN.
            get { return !(BurnTime > 0) ? 0 : (float)(msglImpulse / BurnTime); }
        }

        public float ThrustMax
        {
            get { return msglThrustMax; }
        }

        public double PeakErosiveAugmentationPercent
        {
            // Fraction to percent with one decimal: 0.2534 shows as 25.3.
            get { return Math.Round(mdblPeakErosiveAugmentation * 100.0, 1); }
        }

        public short GrainCount
        {
            // The count is cast to short.
            get { return (short)mcolGrains.Count; }
        }

        public Grain GetGrain(int iGrain)
        {
            // 1-based; an empty list returns null, while an out-of-range number on a non-empty
            // list throws from the list.
            if (mcolGrains.Count > 0)
            {
                return mcolGrains[iGrain - 1];
            }

            return null;
        }

        public double VolumeLoadingPercent
        {
            get
            {
                double dblCoreVolume = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    dblCoreVolume = dblCoreVolume + oGrain.Volume;
                }

                // PropellantVolume is rounded to two decimals first; 10.5 of propellant in grains
                // whose Volume adds up to 15 gives 70.
                return (PropellantVolume / dblCoreVolume) * 100.0;
            }
        }

        public double IgniterMassCuOAlGrams
        {
            get
            {
                // Scales only with burning surface: 50 in² gives 50·0.0039017·6.4516 = 1.26 g, and
                // the field-practice figure is 2.5 times that, 3.15 g.
                return PropellantSurfaceArea * 0.0039017 * 6.4516;
            }
        }

        /// <summary>
        /// IgniterMassCuOAlGrams multiplied by IGNITER_FIELD_PRACTICE_FACTOR.
        /// </summary>
        public double IgniterMassCuOAlGramsFieldPractice
        { get { return IgniterMassCuOAlGrams * IGNITER_FIELD_PRACTICE_FACTOR; } }

        public double IgniterMassFreeVolumeGrams
        {
            get
            {
                // The negated test also returns 0 when the volume is NaN.
                if (!(CoreVolume > 0)) return 0;
                // Example: a free volume of 20 gives 0.12·20^0.7 = 0.12·8.14 = 0.98 g.
                return 0.12 * Math.Pow(CoreVolume, 0.7);
            }
        }

        /// <summary>
        /// Volume of the conical convergent section from the largest grain diameter down to the throat, at
        /// NozzleConvergenceAngle (45° when unset or out of range); 0 if the wall is not wider than the throat.
        /// </summary>
        public double NozzleConvergenceVolume
        {
            get
            {
                // The convergent section starts at the widest grain.
                double dblMaxGrainDia = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    if (oGrain.Diameter > dblMaxGrainDia)
                    {
                        dblMaxGrainDia = oGrain.Diameter;
                    }
                }

                double dblThroatRadius = mdblNozzleDia / 2.0;
                double dblWallRadius = dblMaxGrainDia / 2.0;
                // No cone when there is no throat or the wall is not wider than the throat.
                if (dblThroatRadius <= 0 || dblWallRadius <= dblThroatRadius)
                {
                    return 0;
                }

                double dblConvergenceAngleDeg = (mdblNozzleConvergenceAngle > 0 && mdblNozzleConvergenceAngle < 90) ? mdblNozzleConvergenceAngle : DefaultConvergenceAngleDeg;
                // Cone length (R − r)/tan(angle).
                double dblCutLength = (dblWallRadius - dblThroatRadius) / Math.Tan(dblConvergenceAngleDeg * Math.PI / 180.0);
                // Frustum volume πh/3·(R² + Rr + r²); R 1.0 and r 0.25 at 45 degrees give h 0.75
                // and about 1.03.
                return (Math.PI * dblCutLength / 3.0) * (dblWallRadius * dblWallRadius + dblWallRadius * dblThroatRadius + dblThroatRadius * dblThroatRadius);
            }
        }

        public double CoreVolume
        {
            get
            {
                double dblRet = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    dblRet = dblRet + (oGrain.Volume - oGrain.VolumePropellant);
                }

                // Free volume inside the grains at their current depths plus the convergent cone;
                // the tail-off uses it at burn-out and the igniter estimate uses it outside a run.
                return dblRet + NozzleConvergenceVolume;
            }
        }

        public double PropellantVolume
        {
            get
            {
                double dblRet = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    dblRet = dblRet + oGrain.VolumePropellant;
                }

                // Rounded to two decimals, which VolumeLoadingPercent inherits.
                return Math.Round(dblRet, 2);
            }
        }

        public double PropellantLength
        {
            get
            {
                double dblRet = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    dblRet = dblRet + oGrain.Length;
                }

                return dblRet;
            }
        }

        public double PropellantMass
        {
            get
            {
                // Summed in a float, so the result carries single precision.
                float dblMass = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    // Grains without a propellant object add no mass.
                    if (oGrain.PropellantObj != null)
                    {
                        dblMass = dblMass + (float)(oGrain.VolumePropellant * oGrain.PropellantObj.Density);
                    }
                }

                return dblMass;
            }
        }

        public void AddGrain(Grain oGrain)
        {
            // Appended at the nozzle end of the stack.
            mcolGrains.Add(oGrain);
        }

        public void RemoveGrain(int iGrain)
        {
            // 1-based with no range check, so an invalid number throws from the list, unlike
            // DeleteGrain.
            mcolGrains.RemoveAt(iGrain - 1);
        }

        public void DeleteGrain(Int16 iGrain)
        {
            // Out-of-range numbers are ignored.
            if (iGrain > 0 && iGrain <= mcolGrains.Count)
            {
                mcolGrains.RemoveAt(iGrain - 1);
            }
        }

        public string TestDataName
        {
            get { return msTestDataName; }
            set { msTestDataName = value; }
        }

        public List<MotorSnapshot> Snapshots { get { return mcolSnapshots; } }

        // Record the current motor state (serialized without snapshots) as a new snapshot and return it.
        public MotorSnapshot AddSnapshot(string name, string notes)
        {
            // The state is serialized without snapshots so a snapshot never contains earlier ones;
            // the time is taken in UTC, which the Created attribute keeps.
            var snap = new MotorSnapshot(name, notes, ToXmlString(includeSnapshots: false), DateTime.UtcNow);
            mcolSnapshots.Add(snap);
            return snap;
        }

        /// <summary>
        /// Whether the current motor equals a recorded snapshot's stored state. Compares the serialization without
        /// snapshots, so a snapshot's stored state never contains itself.
        /// </summary>
        public bool CurrentStateIsSnapshotted()
        {
            if (mcolSnapshots.Count == 0)
            {
                return false;
            }

            string current;
            // Any serialization failure, such as an unknown grain type, answers false instead of
            // throwing.
            try
            {
                current = ToXmlString(includeSnapshots: false);
            }
            catch (Exception)
            {
                return false;
            }

            foreach (MotorSnapshot snap in mcolSnapshots)
            {
                // Ordinal comparison of the serialized text: any difference, even in number
                // formatting, counts as a different state.
                if (string.Equals(snap.State, current, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public bool UseTestData
        {
            get { return mbUseTestData; }
            set { mbUseTestData = value; }
        }

        public bool SaveToFile(string sFile)
        {
            // Checked first, so nothing is serialized or written when saving is not allowed; the
            // trial check only chooses between two messages.
            if (IsActivated() != true)
            {
                if (LicenseGate.IsTrial)
                {
                    ReportIssue("This is a trial license, which cannot save files. Purchase a license to save your work - see motorvendor.example.", Motor.IssueSeverity.Info);
                }
                else
                {
                    ReportIssue("This installation of PelteTix has not been activated.  Files cannot be saved until PelteTix is activated.  Please contact help@motorvendor.example for assitance.", Motor.IssueSeverity.Info);
                }
                return false;
            }

            XmlDocument oXML;
            try
            {
                // Exceptions while building the document are reported with their message and turn
                // into false.
                oXML = ToXmlDocument();
            }
            catch (Exception ex)
            {
                ReportIssue(ex.Message + " in cMotor.SaveToFile", Motor.IssueSeverity.Info);
                return false;
            }

            // Errors writing the file itself are not caught here and reach the caller.
            oXML.Save(sFile);
            return true;
        }

        /// <summary>
        /// Serializes the current motor (grains, nozzle, notes, test data and optionally snapshots) to an XML document.
        /// Used by SaveToFile and ToXmlString so both produce the same content for the same motor.
        /// </summary>
        public XmlDocument ToXmlDocument(bool includeSnapshots = true)
        {
            // Attribute numerics are written with a "." decimal point regardless of the thread culture.
            string R(double d) => Math.Round(d, 4).ToString(CultureInfo.InvariantCulture);
            // R keeps four decimals for ordinary values; R8 keeps eight, for the erosive
            // overrides.
            string R8(double d) => Math.Round(d, 8).ToString(CultureInfo.InvariantCulture);

            XmlDocument oXML = new System.Xml.XmlDocument();
            XmlElement oNode = oXML.CreateElement("Motor");
            oNode.SetAttribute("Name", msName);
            oNode.SetAttribute("DiameterMM", R(mdblDiameterMM));
            oNode.SetAttribute("Length", R(mdblLength));
            oNode.SetAttribute("Delays", msDelays);
            oNode.SetAttribute("HardwareWeight", R(mdblHardwareWeight));
            oNode.SetAttribute("MFGCode", msMFGCode);
            oNode.SetAttribute("ThrustMethod", miThrustMethod.ToString());
            oNode.SetAttribute("ThrustCoefGiven", R(mdblThrustCoefGiven));
            oNode.SetAttribute("UseTestData", mbUseTestData ? "1" : "0");
            oNode.SetAttribute("TestDataName", msTestDataName);
            oXML.AppendChild(oNode);

            XmlElement oSubNode = oXML.CreateElement("Nozzle");
            oSubNode.SetAttribute("ThroatDia", R(mdblNozzleDia));
            oSubNode.SetAttribute("ExitDia", R(mdblNozzleExitDia));
            // Writes the stored field, not the AmbientPressure getter; with the ramp on, the
            // altitudes written below are what the getter uses.
            oSubNode.SetAttribute("AmbientPressure", R(mdblAmbientPressure));
            // The ramp attributes are written only when it is on; LoadFromXml reads their absence
            // as off and 0 ft.
            if (mbAmbientAltitudeRamp)
            {
                oSubNode.SetAttribute("AmbientAltitudeRamp", "1");
                oSubNode.SetAttribute("AmbientStartAltitudeFt", R(mdblAmbientStartAltitudeFt));
                oSubNode.SetAttribute("AmbientEndAltitudeFt", R(mdblAmbientEndAltitudeFt));
            }
            // Whole percent, written as a short.
            oSubNode.SetAttribute("NozzleEfficiency", miNozzleEfficiency.ToString());
            oSubNode.SetAttribute("NozzleErosionRate", R(mdblNozzleErosionRate));
            // The "R" round-trip format keeps full precision, where four decimals would write a
            // coefficient such as 0.00001 as 0.
            oSubNode.SetAttribute("NozzleErosionCoeff", mdblNozzleErosionCoeff.ToString("R", CultureInfo.InvariantCulture));
            oSubNode.SetAttribute("NozzleSlagCoeff", mdblNozzleSlagCoeff.ToString("R", CultureInfo.InvariantCulture));
            oSubNode.SetAttribute("ThroatLength", R(mdblNozzleThroatLength));
            oSubNode.SetAttribute("ConvergenceAngle", R(mdblNozzleConvergenceAngle));
            oSubNode.SetAttribute("DivergenceAngle", R(mdblNozzleDivergenceAngle));
            oNode.AppendChild(oSubNode);

            foreach (Grain oGrain in mcolGrains)
            {
                XmlElement oGrainNode = oXML.CreateElement("Grain");
                // Type is the integer grain-type code that LoadFromXml parses back with int.Parse.
                oGrainNode.SetAttribute("Type", oGrain.GrainType.ToString());
                oGrainNode.SetAttribute("Length", R(oGrain.Length));
                oGrainNode.SetAttribute("Diameter", R(oGrain.Diameter));
                oGrainNode.SetAttribute("EndsInhibited", oGrain.EndsInhibited.ToString());

                oGrainNode.SetAttribute("Propellant", oGrain.Propellant);
                // Offset and CoreDiameter mean different things per type, so each type writes them
                // under its own attribute names; LoadFromXml's switch reads the same names back,
                // and the two switches must be kept in step.
                switch (oGrain.GrainType)
                {
                    case Grain.GRAIN_INHIBITED_ENDS:
                    case Grain.GRAIN_END_BURNER:
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter));
                        break;
                    case Grain.GRAIN_ROD_AND_TUBE:
                        oGrainNode.SetAttribute("EdgeOffset", R(oGrain.Offset));
                        break;
                    case Grain.GRAIN_BATES:
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter));
                        oGrainNode.SetAttribute("CoreOffset", R(oGrain.Offset));
                        break;
                    case Grain.GRAIN_STAR:
                        oGrainNode.SetAttribute("MinorWidth", R(oGrain.StarMinorWidth));
                        oGrainNode.SetAttribute("MajorWidth", R(oGrain.StarMajorWidth));
                        oGrainNode.SetAttribute("Points", oGrain.StarPoints.ToString());
                        break;
                    case Grain.GRAIN_CYLINDRICAL_SLOT:
                        oGrainNode.SetAttribute("SlotWidth", R(oGrain.CoreDiameter));
                        oGrainNode.SetAttribute("SlotDepth", R(oGrain.Offset));
                        break;
                    case Grain.GRAIN_DOG_BONE:
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter));
                        oGrainNode.SetAttribute("SlotWidth", R(oGrain.Offset));
                        break;
                    case Grain.GRAIN_FINOCYL:
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter));
                        oGrainNode.SetAttribute("FinWidth", R(oGrain.Offset));
                        oGrainNode.SetAttribute("FinLength", R(oGrain.FinLength));
                        oGrainNode.SetAttribute("FinCount", oGrain.StarPoints.ToString());
                        break;
                    case Grain.GRAIN_CIRC_TAPERED:
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter)); // base
                        oGrainNode.SetAttribute("CoreLength", R(oGrain.CoreLength));
                        oGrainNode.SetAttribute("CoreTipDiameter", R(oGrain.CoreTipDiameter)); // tip
                        break;
                    case Grain.GRAIN_FREE_NOZZLE:
                    {
                        // Forward pocket is CoreDiameter x CoreLength; the aft pocket's diameter is CoreDiameterAft.
                        oGrainNode.SetAttribute("CoreDiameter", R(oGrain.CoreDiameter));
                        oGrainNode.SetAttribute("CoreDiameterAft", R(oGrain.CoreDiameterAft));
                        oGrainNode.SetAttribute("CoreLength", R(oGrain.CoreLength));
                        oGrainNode.SetAttribute("FinLength", R(oGrain.FinAxialLength));
                        oGrainNode.SetAttribute("FinWidthFwd", R(oGrain.FinWidthFwd));
                        oGrainNode.SetAttribute("FinWidthAft", R(oGrain.FinWidthAft));
                        oGrainNode.SetAttribute("FinThickness", R(oGrain.Offset));
                        oGrainNode.SetAttribute("FinCount", oGrain.StarPoints.ToString());
                        break;
                    }
                    case Grain.GRAIN_CUSTOM_SHAPE:
                        // The shape: name, optional design model and closed polylines. Reloaded by ReadCustomShape.
                        oGrainNode.AppendChild(WriteCustomShape(oXML, oGrain.CustomShape, oGrain.ShapeDesign));
                        break;
                    case Grain.GRAIN_REVOLVED_PROFILE:
                    {
                        // Profile points go in a <Profile> child element. Reloaded by ReadRevolvedProfile.
                        XmlElement oProfileNode = oXML.CreateElement("Profile");
                        // A grain with no profile gets an empty Profile element, which
                        // ReadRevolvedProfile reads back as null.
                        if (oGrain.RevolvedProfile != null)
                        {
                            oProfileNode.InnerText = oGrain.RevolvedProfile.FormatPoints();
                        }
                        oGrainNode.AppendChild(oProfileNode);
                        break;
                    }
                    default:
                        // An unknown type aborts the whole document; SaveToFile then reports the
                        // message and writes nothing.
                        throw new System.InvalidOperationException("Unknown Grain Type:" + oGrain.GrainType.ToString());


                }
                // Full propellant definition inside the Grain element
                XmlElement oPropellantNode = oXML.CreateElement("Propellant");
                // Every grain needs a propellant object at this point, or the serialization throws
                // and the save fails.
                oPropellantNode.SetAttribute("Name", oGrain.PropellantObj.Name);
                oPropellantNode.SetAttribute("Density", R(oGrain.PropellantObj.Density));
                oPropellantNode.SetAttribute("CStar", R(oGrain.PropellantObj.CStar));
                // The -1 pressure argument selects the propellant's base values, the same ones
                // ComparePropellantFields and ApplyFilePropellantToDatabase work with.
                oPropellantNode.SetAttribute("BallisticA", R(oGrain.GetBallisticA(-1)));
                oPropellantNode.SetAttribute("BallisticN", R(oGrain.GetBallisticN(-1)));
                oPropellantNode.SetAttribute("SpecificHeatRatio", R(oGrain.PropellantObj.SpecificHeatRatio));
                oPropellantNode.SetAttribute("MolarMass", R(oGrain.PropellantObj.MolarMass));
                oPropellantNode.SetAttribute("CombustionTemp", R(oGrain.PropellantObj.GetCombustionTemp(-1)));
                // Overrides are written only when set, so a reload can tell an unset override from
                // a value.
                if (oGrain.PropellantObj.ErosiveBetaOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveBetaOverride", R8(oGrain.PropellantObj.ErosiveBetaOverride.Value));
                }
                if (oGrain.PropellantObj.ErosiveViscosityOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveViscosityOverride", R8(oGrain.PropellantObj.ErosiveViscosityOverride.Value));
                }
                if (oGrain.PropellantObj.ErosivePrandtlOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosivePrandtlOverride", R8(oGrain.PropellantObj.ErosivePrandtlOverride.Value));
                }
                if (oGrain.PropellantObj.ErosiveSurfaceTempOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveSurfaceTempOverride", R8(oGrain.PropellantObj.ErosiveSurfaceTempOverride.Value));
                }
                if (oGrain.PropellantObj.ErosiveSolidSpecificHeatOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveSolidSpecificHeatOverride", R8(oGrain.PropellantObj.ErosiveSolidSpecificHeatOverride.Value));
                }
                if (oGrain.PropellantObj.ErosiveCombustionTempOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveCombustionTempOverride", R8(oGrain.PropellantObj.ErosiveCombustionTempOverride.Value));
                }
                if (oGrain.PropellantObj.ErosiveRoughnessOverride.HasValue)
                {
                    oPropellantNode.SetAttribute("ErosiveRoughnessOverride", R8(oGrain.PropellantObj.ErosiveRoughnessOverride.Value));
                }

                // Optional thermochemistry data (see PropellantThermoXml).
                PropellantThermoXml.Write(oXML, oPropellantNode, oGrain.PropellantObj);
                // Optional measured burn-rate data (see BurnRateDataXml).
                BurnRateDataXml.Write(oXML, oPropellantNode, oGrain.PropellantObj);

                // Pressure-range (PVP) entries, when the propellant has any.
                if (oGrain.PropellantObj.PVPs != null)
                {
                    // Every PVP gets all eight attributes; BuildPropellantFromElement treats the
                    // last two as optional when reading.
                    foreach (Pvp oPVP in oGrain.PropellantObj.PVPs)
                    {
                        XmlElement oPVPNode = oXML.CreateElement("PVP");
                        XmlAttribute at;
                        at = oXML.CreateAttribute("PcHigh");
                        at.Value = R(oPVP.PcHigh);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("PcLow");
                        at.Value = R(oPVP.PcLow);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("A");
                        at.Value = R(oPVP.A);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("N");
                        at.Value = R(oPVP.N);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("ISPChar");
                        at.Value = R(oPVP.ISPChar);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("CombustionTemp");
                        at.Value = R(oPVP.CombustionTemp);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("SpecificHeatRatio");
                        at.Value = R(oPVP.SpecificHeatRatio);
                        oPVPNode.Attributes.Append(at);
                        at = oXML.CreateAttribute("MolarMass");
                        at.Value = R(oPVP.MolarMass);
                        oPVPNode.Attributes.Append(at);
                        oPropellantNode.AppendChild(oPVPNode);
                    }
                }

                // Notes are written even when empty, as an empty element.
                XmlElement oPropellantNotes = oXML.CreateElement("Notes");
                oPropellantNotes.InnerText = oGrain.PropellantObj.Notes;
                oPropellantNode.AppendChild(oPropellantNotes);

                oGrainNode.AppendChild(oPropellantNode);
                oNode.AppendChild(oGrainNode);

            }

            // Written after all grains; LoadFromXml accepts the elements in any order.
            oSubNode = oXML.CreateElement("MotorNotes");
            oSubNode.InnerText = msNotes;
            oNode.AppendChild(oSubNode);

            // Cells are read by position, column 0 as Time, 1 as Pressure and 2 as Thrust, and
            // each must convert to double.
            foreach (DataTable oData in colTestDataCollection)
            {
                oSubNode = oXML.CreateElement("TestData");
                oSubNode.SetAttribute("Name", oData.TableName);
                foreach (DataRow oRow in oData.Rows)
                {
                    XmlElement oTestRow = oXML.CreateElement("TestDataRow");
                    // Invariant culture keeps "." as decimal point, which LoadFromXml parses back
                    // with the same culture.
                    oTestRow.SetAttribute("Time", Convert.ToDouble(oRow[0]).ToString(CultureInfo.InvariantCulture));
                    oTestRow.SetAttribute("Pressure", Convert.ToDouble(oRow[1]).ToString(CultureInfo.InvariantCulture));
                    oTestRow.SetAttribute("Thrust", Convert.ToDouble(oRow[2]).ToString(CultureInfo.InvariantCulture));
                    oSubNode.AppendChild(oTestRow);
                }

                oNode.AppendChild(oSubNode);
            }

            // Snapshots last; each holds a full nested Motor element.
            if (includeSnapshots && mcolSnapshots.Count > 0)
            {
                XmlElement oSnapsNode = oXML.CreateElement("Snapshots");
                foreach (MotorSnapshot snap in mcolSnapshots)
                {
                    XmlElement oSnapNode = oXML.CreateElement("Snapshot");
                    // A null name is written as an empty attribute.
                    oSnapNode.SetAttribute("Name", snap.Name ?? "");
                    // Round-trip "o" format; LoadFromXml reads it back with RoundtripKind.
                    oSnapNode.SetAttribute("Created", snap.CreatedUtc.ToString("o", CultureInfo.InvariantCulture));
                    XmlElement oSnapNotes = oXML.CreateElement("Notes");
                    oSnapNotes.InnerText = snap.Notes ?? "";
                    oSnapNode.AppendChild(oSnapNotes);
                    // The stored state is parsed again and imported as a nested Motor element.
                    if (!string.IsNullOrEmpty(snap.State))
                    {
                        try
                        {
                            var fragment = new XmlDocument();
                            fragment.LoadXml(snap.State);
                            oSnapNode.AppendChild(oXML.ImportNode(fragment.DocumentElement, true));
                        }
                        catch (XmlException)
                        {
                            // The snapshot is still written, without its Motor element;
                            // LoadFromXml later drops any snapshot that has no state.
                            Log($"snapshot '{snap.Name}' has an unreadable state and was written without it");
                        }
                    }
                    oSnapsNode.AppendChild(oSnapNode);
                }
                oNode.AppendChild(oSnapsNode);
            }

            return oXML;
        }

        /// <summary>
        /// Serializes the current motor to an XML string without writing a file - the same document SaveToFile
        /// produces, with empty elements collapsed.
        /// </summary>
        public string ToXmlString(bool includeSnapshots = true)
        {
            // Builds the document, parses its text again and collapses childless elements, so the
            // text form of an empty element is the same however it was created.
            var xml = new XmlDocument();
            xml.LoadXml(ToXmlDocument(includeSnapshots).OuterXml);
            // Empty elements become self-closing, e.g. <Notes></Notes> becomes <Notes />; snapshot
            // states and CurrentStateIsSnapshotted compare this text.
            CollapseEmptyElements(xml.DocumentElement);
            return xml.OuterXml;
        }

        private static void CollapseEmptyElements(XmlElement element)
        {
            if (element == null)
            {
                return;
            }
            // Only elements with no child nodes at all are collapsed; an element holding text has
            // a child node and keeps its form.
            if (!element.HasChildNodes)
            {
                element.IsEmpty = true;
                return;
            }
            // Recurses into element children only; text and other nodes are left alone.
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                CollapseEmptyElements(child);
            }
        }

        /// <summary>
        /// Writes the burn data to a CSV file.
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="unitsPressure">One of the PRESSUREPSI constants; the Pc and imported-Pc columns are converted into it.</param>
        /// <param name="unitsForce">One of the FORCELBF constants; the Thrust, imported-Thrust and imported-thrust-from-Pc columns are converted into it.</param>
        /// <param name="bGraphTestData">When false, the imported-data columns are omitted.</param>
        /// <param name="sTestData">Not used.</param>
        public void ExportCSV(string sFile, int unitsPressure, int unitsForce, bool bGraphTestData = false, string sTestData = "")
        {
            // Every number is written with invariant culture, so the file uses "." whatever the
            // thread culture is.
            string Inv(double d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            using (StreamWriter sw = new StreamWriter(sFile, false))
            {
                // "None" when the sliced burn is off; otherwise the erosive rate model's display name.
                string modelName = UseSlicedBurn ? ErosiveRateModelExtensions.DisplayName(ErosiveModel) : "None";
                // The fixed columns come first, then one mass-flux column per grain, then the
                // imported-data columns; each data line below must follow the same order.
                string colHeadings = "Time,Kn,Kn Eff,Pc " + UnitConversions.ConvertConstantToUnit(unitsPressure) + ",Thrust " + UnitConversions.ConvertConstantToUnit(unitsForce) + ",Mass Flux,Mass Flow,Cf,Surface Area,Nozzle Erosion,Erosive Model";
                for (int l = 1; l <= GrainCount; l++) { colHeadings = colHeadings + ",Mass Flux Grain " + l.ToString(); }
                if (bGraphTestData)
                {
                    colHeadings = colHeadings
                        + ",Imported Pc " + UnitConversions.ConvertConstantToUnit(unitsPressure)
                        + ",Imported Thrust " + UnitConversions.ConvertConstantToUnit(unitsForce)
                        + ",Thrust From Imported Pc " + UnitConversions.ConvertConstantToUnit(unitsForce)
                        + ",Imported Cf,Imported Mass Flux,Imported Mass Flow";
                }

                sw.WriteLine(colHeadings);

                // Stops before the three padding rows when a run recorded rows; otherwise it takes
                // the whole table, which before any run is 1x1, so no rows are written.
                long iLastIndex = (mlLastDataIndex > 0) ? Math.Min(mlLastDataIndex, mvaData.GetUpperBound(1)) : mvaData.GetUpperBound(1);
                // Row 0, time 0 with all zeros, is skipped; recorded rows start at 1.
                for (int i = 1; i <= iLastIndex; i++)
                {
                    string oLine = Inv(GetBurnDataPoint(0, i))
                        + "," + Inv(GetBurnDataPoint(1, i))
                        + "," + Inv(GetBurnDataPoint(18, i))
                        + "," + Inv(UnitConversions.ValueUnitCheck(GetBurnDataPoint(2, i), Constants.UNITS_PSI, unitsPressure))
                        + "," + Inv(UnitConversions.ValueUnitCheck(GetBurnDataPoint(3, i), Constants.UNITS_LBF, unitsForce))
                        + "," + Inv(GetBurnDataPoint(4, i))
                        + "," + Inv(GetBurnDataPoint(5, i))
                        + "," + Inv(GetBurnDataPoint(6, i))
                        + "," + Inv(GetBurnDataPoint(8, i))
                        + "," + Inv(GetBurnDataPoint(9, i))
                        + "," + modelName;

                    for (int l = 1; l <= GrainCount; l++)
                    {
                        // Row l of the flux table belongs to grain l; row 0 is not used.
                        oLine = oLine + "," + Inv(mvaMassFlux[l, i]);
                    }

                    if (bGraphTestData)
                    {
                        oLine = oLine
                            + "," + Inv(UnitConversions.ValueUnitCheck(GetBurnDataPoint(10, i), Constants.UNITS_PSI, unitsPressure))
                            + "," + Inv(UnitConversions.ValueUnitCheck(GetBurnDataPoint(16, i), Constants.UNITS_LBF, unitsForce))
                            + "," + Inv(UnitConversions.ValueUnitCheck(GetBurnDataPoint(17, i), Constants.UNITS_LBF, unitsForce))
                            + "," + Inv(GetBurnDataPoint(12, i))
                            + "," + Inv(GetBurnDataPoint(13, i))
                            + "," + Inv(GetBurnDataPoint(14, i));
                    }

                    sw.WriteLine(oLine);
                }
            }
        }

        public void ExportENG(string sFile, string designation, bool useImportedTestData = false)
        {
            // Overwrites any existing file.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(sFile, false))
            {
                sw.WriteLine("; Exported from PelteTix " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + " (www.motorvendor.example)");
                // Marks the curve as taken from imported test data.
                if (useImportedTestData) { sw.WriteLine("; Data used is from imported test data"); }
                // Header masses are in kg: propellant mass, then total mass (propellant + hardware).
                double propMassGrams = UnitConversions.ConvertLBM_GRAM(PropellantMass + HardwareWeight);
                // The first mass field comes from this rounded propellant mass and the second from
                // propellant plus hardware; both are converted to grams and divided by 1000.
                double propMassGforEng = System.Math.Round(PropellantMass, 5);
                // Header fields, space separated: designation, diameter, length multiplied by
                // 25.4, delays, the two masses, then MFGCode.
                sw.WriteLine(designation + " " + System.Math.Round(MotorDiameter) + " " + System.Math.Round(Length * 25.4) + " " + Delays.Replace(",", "-") + " " + System.Math.Round(UnitConversions.ConvertLBM_GRAM(propMassGforEng) / 1000.0, 3) + " " + System.Math.Round((propMassGrams / 1000.0), 3) + " " + MFGCode);
                int force_col = useImportedTestData ? 11 : 3;   // imported or simulated thrust column
                // Upper bound of the time dimension, which includes the three padding rows at the
                // end.
                int n = mvaData.GetUpperBound(1);
                // Stride that keeps about 50 rows: a 500-row table gives a stride of 10, and 73
                // rows or fewer keep every row.
                int dat_to_write = System.Math.Max(1, (int)System.Math.Round(n / 49.0));
                // Holds the last row written, where the search for a closing zero starts.
                int zero_start = 1;
                // Stops before row n, or at the first written point whose rounded thrust is 0.
                for(int i = 1; i <= n - 1; i += dat_to_write)
                {
                    double thrust = System.Math.Round(UnitConversions.ConvertLBF_N(GetBurnDataPoint(force_col, i)), 3);
                    zero_start = i;
                    sw.WriteLine("   " + System.Math.Round(GetBurnDataPoint(0,i),4) + " " + thrust );
                    // A zero point closes the curve and nothing after it is written.
                    if (thrust == 0) { break; }

                }
                // If thinning stepped past burnout without writing a zero, the curve is closed
                // with a zero at the time of the first zero sample.
                if (GetBurnDataPoint(force_col, zero_start) != 0)
                {
                    // Scans forward from the last written row and writes only the first zero it
                    // finds.
                    for (int n_start = zero_start; n_start <= n; n_start++)
                    {
                        if (GetBurnDataPoint(force_col, n_start) == 0)
                        { 
                        sw.WriteLine("   " + System.Math.Round(GetBurnDataPoint(0, n_start), 4) + " " + "0");
                            break;
                        }

                    }
                }

                
                // A lone ";" line ends the curve.
                sw.WriteLine(";");

            }
        }

        /// <summary>
        /// Opens a saved motor from disk into this instance, resolving its propellants against the host's database.
        /// </summary>
        public void ReadFromFile(string sFile)
        {
            Log($"opening - {sFile}");
            // A blank path returns without changing the motor; the path is logged either way.
            if (sFile.Trim() == "") return;
            XmlDocument oXML = new System.Xml.XmlDocument();
            // A missing file or invalid XML throws here, before the motor is changed.
            oXML.Load(sFile);
            // Opening a file always resolves propellants against the database and loads the file's
            // snapshots.
            LoadFromXml(oXML, resolveAgainstDatabase: true);
        }

        /// <summary>
        /// Populates this instance from a motor XML document. When <c>resolveAgainstDatabase</c> is true, file
        /// propellants are reconciled with the host's database; otherwise the names in the file are used as they are.
        /// </summary>
        public void LoadFromXml(XmlDocument oXML, bool resolveAgainstDatabase, bool loadSnapshots = true)
        {
            // Grains, test data, the resolution cache and the motor-level fields are reset first.
            // Nozzle, ambient, thrust-coefficient and notes fields are not reset here and keep
            // their earlier values when the file has no Nozzle, ThrustCoefGiven or MotorNotes.
            mcolGrains.Clear();
            colTestDataCollection.Clear();
            // Cleared so each load asks the host again, once per propellant name.
            _resolvedPropellantsThisLoad.Clear();
            LoadDivergedFromFile = false;
            msName = "";
            msPropellant = "";
            mdblDiameterMM = 0;
            mdblLength = 0;
            msDelays = "0";
            mdblHardwareWeight = 0;
            msMFGCode = "EX";
            msTestDataName = "";
            mbUseTestData = false;
            // With loadSnapshots false the current snapshots stay and any Snapshots element in the
            // document is skipped.
            if (loadSnapshots)
            {
                mcolSnapshots.Clear();
            }

            // The root element is taken as the document's first child node.
            XmlElement oNode = (XmlElement)oXML.ChildNodes[0];
            msName = oNode.GetAttribute("Name");
            if (oNode.GetAttribute("DiameterMM") != "") { mdblDiameterMM = double.Parse(oNode.GetAttribute("DiameterMM"), CultureInfo.InvariantCulture); }
            if (oNode.GetAttribute("Length") != "") { mdblLength = double.Parse(oNode.GetAttribute("Length"), CultureInfo.InvariantCulture); }
            if (oNode.GetAttribute("Delays") != "") { msDelays = oNode.GetAttribute("Delays"); }

            if (oNode.GetAttribute("HardwareWeight") != "") { mdblHardwareWeight = double.Parse(oNode.GetAttribute("HardwareWeight"), CultureInfo.InvariantCulture); }
            if (oNode.GetAttribute("MFGCode") != "") { msMFGCode = oNode.GetAttribute("MFGCode"); }
            // Parsed with the thread culture, which is enough for a whole number; a result of 0
            // becomes 1 below.
            if (oNode.GetAttribute("ThrustMethod") != "") { miThrustMethod = short.Parse(oNode.GetAttribute("ThrustMethod")); }
            if (miThrustMethod == 0) { miThrustMethod = 1; }
            if (oNode.GetAttribute("ThrustCoefGiven") != "") { mdblThrustCoefGiven = double.Parse(oNode.GetAttribute("ThrustCoefGiven"), CultureInfo.InvariantCulture); }
            // A motor-level Propellant attribute supplies the fallback name for grains that carry
            // none.
            if (oNode.GetAttribute("Propellant") != "") { msPropellant = oNode.GetAttribute("Propellant"); }
            // Only "1" turns it on; it may still be turned off below when no table name survives.
            mbUseTestData = oNode.GetAttribute("UseTestData") == "1";
            msTestDataName = oNode.GetAttribute("TestDataName");

            // A motor-level <Propellant> element, if present, is resolved first.
            bool bPropellantResolved = false;
            // A motor-level Propellant element is resolved in a first pass, so its outcome is
            // cached before grains naming the same propellant are read.
            foreach (XmlElement oNode1 in oNode.ChildNodes)
            {
                if (oNode1.Name == "Propellant")
                {
                    // Without database resolution the name in the file is used as it stands.
                    msPropellant = resolveAgainstDatabase ? HandlePropellant(oNode1) : oNode1.GetAttribute("Name");
                    break; // only the first is used
                }
            }

            foreach (XmlElement oNode1 in oNode.ChildNodes)
            {
                switch (oNode1.Name)
                {
                    case "Nozzle":
                        // ThroatDia is required; a missing value makes double.Parse throw and the
                        // load stops.
                        NozzleDia = double.Parse(oNode1.GetAttribute("ThroatDia"), CultureInfo.InvariantCulture);
                        // Setting through the properties also refreshes throat area, exit area and
                        // expansion ratio; without ExitDia the exit becomes 1.5 times the throat,
                        // rounded to one decimal.
                        if (oNode1.GetAttribute("ExitDia") != "") { NozzleExitDia = double.Parse(oNode1.GetAttribute("ExitDia"), CultureInfo.InvariantCulture); }
                        else { NozzleExitDia = System.Math.Round(NozzleDia * 1.5, 1); } // from the old version
                        // A missing AmbientPressure becomes 14.7.
                        if (oNode1.GetAttribute("AmbientPressure") != "") { mdblAmbientPressure = double.Parse(oNode1.GetAttribute("AmbientPressure"), CultureInfo.InvariantCulture); }
                        else { mdblAmbientPressure = 14.7; }
                        mbAmbientAltitudeRamp = oNode1.GetAttribute("AmbientAltitudeRamp") == "1";
                        // Missing altitudes become 0 ft.
                        mdblAmbientStartAltitudeFt = oNode1.GetAttribute("AmbientStartAltitudeFt") != "" ? double.Parse(oNode1.GetAttribute("AmbientStartAltitudeFt"), CultureInfo.InvariantCulture) : 0;
                        mdblAmbientEndAltitudeFt = oNode1.GetAttribute("AmbientEndAltitudeFt") != "" ? double.Parse(oNode1.GetAttribute("AmbientEndAltitudeFt"), CultureInfo.InvariantCulture) : 0;
                        // Parsed with the thread culture, which is enough for a whole percentage.
                        if (oNode1.GetAttribute("NozzleEfficiency") != "") { miNozzleEfficiency = short.Parse(oNode1.GetAttribute("NozzleEfficiency")); }
                        else { NozzleEfficiency = 95; }   // default nozzle efficiency

                        // Erosion and slag terms default to 0, which leaves the throat unchanged
                        // during a run.
                        if (oNode1.GetAttribute("NozzleErosionRate") != "") { mdblNozzleErosionRate = double.Parse(oNode1.GetAttribute("NozzleErosionRate"), CultureInfo.InvariantCulture); }
                        else { mdblNozzleErosionRate = 0.0; }
                        mdblNozzleErosionCoeff = oNode1.GetAttribute("NozzleErosionCoeff") != "" ? double.Parse(oNode1.GetAttribute("NozzleErosionCoeff"), CultureInfo.InvariantCulture) : 0;
                        mdblNozzleSlagCoeff = oNode1.GetAttribute("NozzleSlagCoeff") != "" ? double.Parse(oNode1.GetAttribute("NozzleSlagCoeff"), CultureInfo.InvariantCulture) : 0;
                        mdblNozzleThroatLength = oNode1.GetAttribute("ThroatLength") != "" ? double.Parse(oNode1.GetAttribute("ThroatLength"), CultureInfo.InvariantCulture) : 0;
                        mdblNozzleConvergenceAngle = oNode1.GetAttribute("ConvergenceAngle") != "" ? double.Parse(oNode1.GetAttribute("ConvergenceAngle"), CultureInfo.InvariantCulture) : 0;
                        mdblNozzleDivergenceAngle = oNode1.GetAttribute("DivergenceAngle") != "" ? double.Parse(oNode1.GetAttribute("DivergenceAngle"), CultureInfo.InvariantCulture) : 0;
                        break;
                    case "Grain":
                        // Type, Length, Diameter and EndsInhibited are required; a missing one
                        // throws and the load stops with the grains read so far already in the
                        // list.
                        Grain oGrain = new Grain();
                        oGrain.GrainType = int.Parse(oNode1.GetAttribute("Type"), CultureInfo.InvariantCulture);
                        oGrain.Length = double.Parse(oNode1.GetAttribute("Length"), CultureInfo.InvariantCulture);
                        oGrain.Diameter = double.Parse(oNode1.GetAttribute("Diameter"), CultureInfo.InvariantCulture);
                        oGrain.EndsInhibited = int.Parse(oNode1.GetAttribute("EndsInhibited"), CultureInfo.InvariantCulture);
                        foreach (XmlElement oNode2 in oNode1.ChildNodes)
                        {
                            // Only the first Propellant child is used.
                            if (oNode2.Name == "Propellant")
                            {
                                // The grain's propellant name also becomes the fallback for later
                                // grains without one.
                                msPropellant = oNode2.GetAttribute("Name");
                                if (resolveAgainstDatabase && bPropellantResolved == false)
                                {
                                    // Resolution may return a different name when the user saved
                                    // the file's propellant as a new one.
                                    msPropellant = HandlePropellant(oNode2);
                                }

                                // The setter may reject the name; its InvalidOperationException is
                                // swallowed and the fallbacks below then decide.
                                try
                                {
                                    oGrain.Propellant = msPropellant;
                                }
                                catch (InvalidOperationException)
                                {
                                }

                                break;
                            }
                        }

                        // Fall back to the grain's Propellant attribute, or the last propellant read.
                        if (oGrain.Propellant == "")
                        {
                            // Fallback order: the grain's own Propellant attribute, else the last
                            // propellant name read so far.
                            if (oNode1.GetAttribute("Propellant") == "")
                            {
                                if (msPropellant != "")
                                {
                                    try { oGrain.Propellant = msPropellant; }
                                    catch (InvalidOperationException) { }
                                }
                            }
                            else
                            {
                                try { oGrain.Propellant = oNode1.GetAttribute("Propellant"); }
                                catch (InvalidOperationException) { }
                            }
                        }

                        // Reads the same per-type attributes that ToXmlDocument writes; a missing
                        // one throws.
                        switch (oGrain.GrainType)
                        {
                            case Grain.GRAIN_INHIBITED_ENDS:
                            case Grain.GRAIN_END_BURNER:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_ROD_AND_TUBE:
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("EdgeOffset"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_BATES:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("CoreOffset"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_STAR:
                                oGrain.StarMajorWidth = double.Parse(oNode1.GetAttribute("MajorWidth"), CultureInfo.InvariantCulture);
                                oGrain.StarMinorWidth = double.Parse(oNode1.GetAttribute("MinorWidth"), CultureInfo.InvariantCulture);
                                oGrain.StarPoints = Int16.Parse(oNode1.GetAttribute("Points"));
                                break;
                            case Grain.GRAIN_CYLINDRICAL_SLOT:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("SlotWidth"), CultureInfo.InvariantCulture);
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("SlotDepth"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_DOG_BONE:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("SlotWidth"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_FINOCYL:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("FinWidth"), CultureInfo.InvariantCulture);
                                oGrain.FinLength = double.Parse(oNode1.GetAttribute("FinLength"), CultureInfo.InvariantCulture);
                                oGrain.StarPoints = Int16.Parse(oNode1.GetAttribute("FinCount"));
                                break;
                            case Grain.GRAIN_CIRC_TAPERED:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                oGrain.CoreLength = double.Parse(oNode1.GetAttribute("CoreLength"), CultureInfo.InvariantCulture);
                                oGrain.CoreTipDiameter = double.Parse(oNode1.GetAttribute("CoreTipDiameter"), CultureInfo.InvariantCulture);
                                break;
                            case Grain.GRAIN_FREE_NOZZLE:
                                oGrain.CoreDiameter = double.Parse(oNode1.GetAttribute("CoreDiameter"), CultureInfo.InvariantCulture);
                                oGrain.CoreDiameterAft = double.Parse(oNode1.GetAttribute("CoreDiameterAft"), CultureInfo.InvariantCulture);
                                oGrain.CoreLength = double.Parse(oNode1.GetAttribute("CoreLength"), CultureInfo.InvariantCulture);
                                oGrain.FinAxialLength = double.Parse(oNode1.GetAttribute("FinLength"), CultureInfo.InvariantCulture);
                                oGrain.FinWidthFwd = double.Parse(oNode1.GetAttribute("FinWidthFwd"), CultureInfo.InvariantCulture);
                                oGrain.FinWidthAft = double.Parse(oNode1.GetAttribute("FinWidthAft"), CultureInfo.InvariantCulture);
                                oGrain.Offset = double.Parse(oNode1.GetAttribute("FinThickness"), CultureInfo.InvariantCulture);
                                oGrain.StarPoints = Int16.Parse(oNode1.GetAttribute("FinCount"));
                                break;
                            case Grain.GRAIN_CUSTOM_SHAPE:
                                // The design model comes back through the out parameter and is
                                // stored with the shape.
                                oGrain.CustomShape = ReadCustomShape(oNode1, out GrainShapeDesign oReadDesign);
                                oGrain.ShapeDesign = oReadDesign;
                                break;
                            case Grain.GRAIN_REVOLVED_PROFILE:
                            {
                                // Revolved Profile grains open only when the license includes the feature.
                                if (!FeatureGate.IsLicensed("revolved-grain"))
                                {
                                    // The load stops here with the grains read so far already in
                                    // the list.
                                    throw new InvalidOperationException("This file contains a Revolved Profile grain. Your license does not include the Revolved Profile feature, so PelteTix cannot open this motor. Contact support@motorvendor.example if you believe your license should include it.");
                                }
                                oGrain.RevolvedProfile = ReadRevolvedProfile(oNode1);
                                break;
                            }
                            case Grain.GRAIN_PIE_SEGMENT:
                                // A Pie Segment grain stops the load with a message explaining
                                // what to do with the file.
                                throw new System.InvalidOperationException("This file contains a Pie Segment grain, a grain type PelteTix no longer supports. Open it in an older PelteTix to change that grain to another type, or remove it from the file.");
                            default:
                                // Any other type code stops the load.
                                throw new System.InvalidOperationException("Unknown Grain type " + oGrain.GrainType.ToString() + " encountered when opening file");
                        }

                        mcolGrains.Add(oGrain);
                        break;
                    case "MotorNotes":
                        msNotes = oNode1.InnerText;
                        break;
                    case "Snapshots":
                        // Snapshots in the file are skipped when the caller keeps its own.
                        if (!loadSnapshots)
                        {
                            break;
                        }
                        foreach (XmlElement oSnapNode in oNode1.ChildNodes)
                        {
                            if (oSnapNode.Name != "Snapshot")
                            {
                                continue;
                            }
                            // Name comes from the attribute; a Created value that does not parse
                            // leaves the snapshot's default time.
                            var snap = new MotorSnapshot { Name = oSnapNode.GetAttribute("Name") };
                            if (DateTime.TryParse(oSnapNode.GetAttribute("Created"), CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind, out DateTime created))
                            {
                                snap.CreatedUtc = created.ToUniversalTime(); // Kind Utc so "o" keeps the trailing Z
                            }
                            // Notes and the nested Motor element may come in either order; other
                            // children are ignored.
                            foreach (XmlElement snapChild in oSnapNode.ChildNodes)
                            {
                                if (snapChild.Name == "Notes")
                                {
                                    snap.Notes = snapChild.InnerText;
                                }
                                else if (snapChild.Name == "Motor")
                                {
                                    snap.State = snapChild.OuterXml; // kept verbatim
                                }
                            }
                            if (!string.IsNullOrEmpty(snap.State)) // skip a snapshot that carries no motor state
                            {
                                mcolSnapshots.Add(snap);
                            }
                            else { Log($"snapshot '{snap.Name}' carried no motor state and was dropped"); }
                        }
                        break;
                    case "TestData":
                        DataTable oDataTable = new System.Data.DataTable();
                        // Columns are added before rows, so the rows can be filled by index.
                        InitTestData(oDataTable);
                        // Every child element counts as a row; its Time, Pressure and Thrust must
                        // all parse.
                        foreach (XmlElement oRow in oNode1.ChildNodes)
                        {
                            System.Data.DataRow drow = oDataTable.NewRow();
                            drow[0] = double.Parse(oRow.GetAttribute("Time"), CultureInfo.InvariantCulture);
                            drow[1] = double.Parse(oRow.GetAttribute("Pressure"), CultureInfo.InvariantCulture);
                            drow[2] = double.Parse(oRow.GetAttribute("Thrust"), CultureInfo.InvariantCulture);
                            oDataTable.Rows.Add(drow);
                        }

                        // Test data tables are appended to the collection, which was cleared at
                        // the start of this load.
                        oDataTable.TableName = oNode1.GetAttribute("Name");
                        // Added even when it has no rows or when its name repeats another table's.
                        colTestDataCollection.Add(oDataTable);
                        break;
                    default:
                        break;
                }
            }

            // A TestDataName that matches no collection falls back to the first collection,
            // or none if the collection is empty.
            if (colTestDataCollection.All(dt => dt.TableName != msTestDataName))
            {
                // Example: a saved name "Static 2" with tables "Static 1" and "Static 3" falls
                // back to "Static 1"; with no tables the name becomes "".
                msTestDataName = colTestDataCollection.Count > 0 ? colTestDataCollection[0].TableName : "";
            }
            // Without a table name the test data cannot be used.
            if (msTestDataName == "")
            {
                mbUseTestData = false;
            }

            // Backfill any grain that didn't carry its own propellant. Warn once for all such
            // grains rather than once per grain.
            bool bWarnedMissing = false;
            for (int i = 1; i <= GrainCount; i++)
            {
                // Grains still without a propellant take the last name read in the file.
                if (GetGrain(i).Propellant == "")
                {
                    if (msPropellant == "")
                    {
                        // One warning covers all such grains.
                        if (!bWarnedMissing)
                        {
                            ReportIssue("Warning: No propellant was specified in the file.  You will need to set the propellant type for the grains before running a sim", Motor.IssueSeverity.Info);
                        }
                        bWarnedMissing = true;
                    }
                    else
                    {
                        // A name the setter rejects leaves the grain as it was.
                        try { GetGrain(i).Propellant = msPropellant; } catch (InvalidOperationException) { }
                    }
                }
            }

            // An empty grain list is reported, but the load itself still completes.
            if (mcolGrains.Count < 1) { ReportIssue("Warning: No grains defined in file", Motor.IssueSeverity.Info); }
        }

        /// <summary>
        /// C* from a propellant element: the CStar attribute, or 32.174 times ISPStar when only that is given, else 0.
        /// </summary>
        private static double ComputeCStarFromElement(XmlElement oElement)
        {
            // CStar wins when both attributes are present.
            if (IsNumeric(oElement.GetAttribute("CStar")))
            {
                return double.Parse(oElement.GetAttribute("CStar"), CultureInfo.InvariantCulture);
            }

            if (IsNumeric(oElement.GetAttribute("ISPStar")))
            {
                // Example: ISPStar 150 gives 4826.1.
                return 32.174 * double.Parse(oElement.GetAttribute("ISPStar"), CultureInfo.InvariantCulture);
            }

            // 0 means the element gives no C*; ComparePropellantFields then skips the C*
            // comparison.
            return 0;
        }

        private static double? ParseNullableDoubleAttribute(XmlElement oElement, string name)
        {
            // Missing and non-numeric attributes both give null.
            if (!IsNumeric(oElement.GetAttribute(name)))
            {
                return null;
            }

            return double.Parse(oElement.GetAttribute(name), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Overwrites a database propellant with the values carried by a motor file's propellant element. Optional
        /// values the file omits are left as they are.
        /// </summary>
        private void ApplyFilePropellantToDatabase(Propellant oPropellant, XmlElement oElement)
        {
            // Density, BallisticA, BallisticN and SpecificHeatRatio are required; a missing one
            // throws, possibly after earlier fields of the database object were already changed.
            oPropellant.Density = double.Parse(oElement.GetAttribute("Density"), CultureInfo.InvariantCulture);
            // May set C* to 0 when the file gives none; in the UseFile path EnsureCStarOrPrompt
            // follows.
            oPropellant.CStar = ComputeCStarFromElement(oElement);
            oPropellant.SetBallisticA(-1, double.Parse(oElement.GetAttribute("BallisticA"), CultureInfo.InvariantCulture));
            oPropellant.SetBallisticN(-1, double.Parse(oElement.GetAttribute("BallisticN"), CultureInfo.InvariantCulture));
            oPropellant.SpecificHeatRatio = double.Parse(oElement.GetAttribute("SpecificHeatRatio"), CultureInfo.InvariantCulture);
            // Molar mass is replaced only when the file has a number for it.
            if (IsNumeric(oElement.GetAttribute("MolarMass")))
            {
                oPropellant.MolarMass = double.Parse(oElement.GetAttribute("MolarMass"), CultureInfo.InvariantCulture);
            }
            // A missing CombustionTemp sets 0 instead of keeping the database value.
            oPropellant.SetCombustionTemp(-1, oElement.GetAttribute("CombustionTemp") == "" ? 0 : double.Parse(oElement.GetAttribute("CombustionTemp"), CultureInfo.InvariantCulture));

            // Overrides the file lacks keep whatever the database held.
            double? dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveBetaOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveBetaOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveViscosityOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveViscosityOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosivePrandtlOverride");
            if (dblOverride.HasValue) { oPropellant.ErosivePrandtlOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveSurfaceTempOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveSurfaceTempOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveSolidSpecificHeatOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveSolidSpecificHeatOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveCombustionTempOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveCombustionTempOverride = dblOverride; }
            dblOverride = ParseNullableDoubleAttribute(oElement, "ErosiveRoughnessOverride");
            if (dblOverride.HasValue) { oPropellant.ErosiveRoughnessOverride = dblOverride; }

            // Thermochemistry comes from the element; burn-rate points are merged separately by
            // MergeFilePropellantBurnRateData.
            PropellantThermoXml.Read(oElement, oPropellant);
        }

        /// <summary>
        /// Makes sure a propellant has a usable C*: when it has none, asks the host (AskMissingCStar) and otherwise
        /// reports it as unusable for simulations.
        /// </summary>
        private void EnsureCStarOrPrompt(Propellant databasePropellant)
        {
            // A positive C* needs nothing.
            if (databasePropellant.CStar > 0)
            {
                return;
            }

            double? supplied = AskMissingCStar(databasePropellant.Name);
            // A null, zero or negative answer is ignored and the propellant is reported instead.
            if (supplied != null && supplied > 0)
            {
                databasePropellant.CStar = (double)supplied;
                return;
            }

            // Reported as Critical, but the load goes on; CheckSimulationInputs later stops any
            // run that uses this propellant.
            ReportIssue($"Propellant '{databasePropellant.Name}' has no C* (characteristic velocity) value and cannot be used for simulations until one is set (Propellant tab).", Motor.IssueSeverity.Critical);
        }

        /// <summary>
        /// Builds a new propellant from a motor file's propellant element: its values, C* (from ISPStar when CStar is
        /// absent), erosive overrides, thermochemistry, burn-rate data, notes and PVP entries.
        /// </summary>
        private static Propellant BuildPropellantFromElement(XmlElement oElement, string name)
        {
            Propellant oRetVal = new Propellant();
            oRetVal.Name = name;
            // Same required attributes as ApplyFilePropellantToDatabase; a missing one throws.
            oRetVal.Density = double.Parse(oElement.GetAttribute("Density"), CultureInfo.InvariantCulture);
            oRetVal.CStar = ComputeCStarFromElement(oElement);
            oRetVal.SetBallisticA(-1, double.Parse(oElement.GetAttribute("BallisticA"), CultureInfo.InvariantCulture));
            oRetVal.SetBallisticN(-1, double.Parse(oElement.GetAttribute("BallisticN"), CultureInfo.InvariantCulture));
            oRetVal.SpecificHeatRatio = double.Parse(oElement.GetAttribute("SpecificHeatRatio"), CultureInfo.InvariantCulture);
            // A missing molar mass is 0 here.
            oRetVal.MolarMass = (oElement.GetAttribute("MolarMass") == "") ? 0 : double.Parse(oElement.GetAttribute("MolarMass"), CultureInfo.InvariantCulture);
            oRetVal.SetCombustionTemp(-1, oElement.GetAttribute("CombustionTemp") == "" ? 0 : double.Parse(oElement.GetAttribute("CombustionTemp"), CultureInfo.InvariantCulture));
            // On a new object a missing override stays null, unlike the database merge, which
            // keeps existing values.
            oRetVal.ErosiveBetaOverride = ParseNullableDoubleAttribute(oElement, "ErosiveBetaOverride");
            oRetVal.ErosiveViscosityOverride = ParseNullableDoubleAttribute(oElement, "ErosiveViscosityOverride");
            oRetVal.ErosivePrandtlOverride = ParseNullableDoubleAttribute(oElement, "ErosivePrandtlOverride");
            oRetVal.ErosiveSurfaceTempOverride = ParseNullableDoubleAttribute(oElement, "ErosiveSurfaceTempOverride");
            oRetVal.ErosiveSolidSpecificHeatOverride = ParseNullableDoubleAttribute(oElement, "ErosiveSolidSpecificHeatOverride");
            oRetVal.ErosiveCombustionTempOverride = ParseNullableDoubleAttribute(oElement, "ErosiveCombustionTempOverride");
            oRetVal.ErosiveRoughnessOverride = ParseNullableDoubleAttribute(oElement, "ErosiveRoughnessOverride");
            PropellantThermoXml.Read(oElement, oRetVal);
            // Burn-rate data is read straight into the new propellant, with no merge.
            BurnRateDataXml.Read(oElement, oRetVal);
            foreach (XmlNode oNode in oElement.ChildNodes)
            {
                if (oNode.Name == "Notes")
                {
                    // Empty notes leave the new propellant's default notes.
                    if (oNode.InnerText != "") { oRetVal.Notes = oNode.InnerText; }
                }
                else if (oNode.Name == "PVP")
                {
                    Pvp oPVP = new Pvp();
                    // PcHigh, PcLow, A, N, ISPChar and CombustionTemp are required; a missing one
                    // gives a null XmlAttribute and reading its Value throws.
                    oPVP.PcHigh = double.Parse(oNode.Attributes["PcHigh"].Value, CultureInfo.InvariantCulture);
                    oPVP.PcLow = double.Parse(oNode.Attributes["PcLow"].Value, CultureInfo.InvariantCulture);
                    oPVP.A = double.Parse(oNode.Attributes["A"].Value, CultureInfo.InvariantCulture);
                    oPVP.N = double.Parse(oNode.Attributes["N"].Value, CultureInfo.InvariantCulture);
                    oPVP.ISPChar = double.Parse(oNode.Attributes["ISPChar"].Value, CultureInfo.InvariantCulture);
                    oPVP.CombustionTemp = double.Parse(oNode.Attributes["CombustionTemp"].Value, CultureInfo.InvariantCulture);
                    // Heat ratio and molar mass are read only when present.
                    string pvpSpecificHeatRatio = ((XmlElement)oNode).GetAttribute("SpecificHeatRatio");
                    // When absent, heat ratio and molar mass of the PVP keep the Pvp defaults.
                    if (!string.IsNullOrEmpty(pvpSpecificHeatRatio))
                    {
                        oPVP.SpecificHeatRatio = double.Parse(pvpSpecificHeatRatio, CultureInfo.InvariantCulture);
                    }
                    string pvpMolarMass = ((XmlElement)oNode).GetAttribute("MolarMass");
                    if (!string.IsNullOrEmpty(pvpMolarMass))
                    {
                        oPVP.MolarMass = double.Parse(pvpMolarMass, CultureInfo.InvariantCulture);
                    }
                    oRetVal.PVPs.Add(oPVP);
                }
            }

            return oRetVal;
        }

        /// <summary>
        /// Per-load resolution cache: a propellant name that occurs on several grains of one motor is resolved once,
        /// so one answer applies to the whole motor. Cleared at the start of every LoadFromXml.
        /// </summary>
        private readonly Dictionary<string, string> _resolvedPropellantsThisLoad = new Dictionary<string, string>();

        /// <summary>
        /// Resolves a propellant element from a loaded motor file against the database, once per name per load, and
        /// returns the name to use (the new name after a save-as-new answer).
        /// </summary>
        private string HandlePropellant(XmlElement oElement)
        {
            string name = oElement.GetAttribute("Name");
            // Each name is resolved once per load; later grains with the same name get the first
            // outcome without the host being asked again.
            if (_resolvedPropellantsThisLoad.TryGetValue(name, out string resolved))
            {
                return resolved;
            }

            string outcome = HandlePropellantCore(oElement);
            // Keyed by the file's name, not the outcome, so a save-as-new answer sends every grain
            // with that name to the new propellant.
            _resolvedPropellantsThisLoad[name] = outcome;
            return outcome;
        }

        /// <summary>
        /// Merges a motor file's measured burn-rate points into the database propellant and reports what happened.
        /// Returns true when the database entry changed, so the caller knows it should be persisted.
        /// </summary>
        private bool MergeFilePropellantBurnRateData(Propellant databasePropellant, XmlElement oElement)
        {
            // Null means the file carries no burn-rate data.
            List<BurnRateDataPoint> filePoints = BurnRateDataXml.ReadPoints(oElement);
            if (filePoints == null)
            {
                return false; // the file carries no burn-rate data; nothing to merge
            }

            // A database propellant without a list gets an empty one for the merge to add to.
            if (databasePropellant.BurnRateData == null)
            {
                databasePropellant.BurnRateData = new List<BurnRateDataPoint>();
            }

            // Counted before merging, for the message below.
            int databaseCountBefore = databasePropellant.BurnRateData.Count;
            // Merge decides which file points are added and which are skipped as near duplicates
            // of points already held.
            BurnRateData.MergeResult merged = BurnRateData.Merge(databasePropellant.BurnRateData, filePoints);
            // When the merge has nothing worth telling, the method returns false without a
            // message.
            if (!merged.WorthTelling)
            {
                return false; // nothing worth reporting
            }

            var notes = new System.Text.StringBuilder();
            notes.Append("Propellant '").Append(databasePropellant.Name).Append("': ");
            if (merged.Added.Count > 0)
            {
                notes.Append("added ").Append(merged.Added.Count)
                    .Append(merged.Added.Count == 1 ? " measured burn rate point" : " measured burn rate points")
                    .Append(" from this motor file to your propellant database (")
                    .Append(string.Join(", ", merged.Added.Select(p => p.ToString())))
                    .Append("). ");
            }
            if (merged.SkippedAsNearDuplicate.Count > 0)
            {
                notes.Append("Skipped ").Append(merged.SkippedAsNearDuplicate.Count)
                    .Append(merged.SkippedAsNearDuplicate.Count == 1 ? " point that closely matches" : " points that closely match")
                    .Append(" one you already have (")
                    .Append(string.Join(", ", merged.SkippedAsNearDuplicate.Select(p => p.ToString())))
                    .Append("). If those were genuinely separate firings, add them from the propellant's Burn Rate Data window. ");
            }
            // When both sides had points, the motor file now holds fewer than the database until
            // it is saved again.
            if (databaseCountBefore > 0 && merged.Added.Count > 0)
            {
                notes.Append("Your database also held ").Append(databaseCountBefore)
                    .Append(databaseCountBefore == 1 ? " point" : " points")
                    .Append(" already; the motor file will pick those up next time it is saved.");
            }
            // All parts of the message go out as one Info issue.
            ReportIssue(notes.ToString().TrimEnd(), IssueSeverity.Info);
            // Tells whether the database changed, independently of what was reported.
            return merged.ChangedAnything;
        }

        private string HandlePropellantCore(XmlElement oElement)
        {
            string name = oElement.GetAttribute("Name");
            // Null when the database has no propellant of that name.
            Propellant db = Grain.ResolvePropellant(name);

            if (db != null)
            {
                // Known propellant: when the file's values match, only merge burn-rate data; otherwise ask the host.
                List<PropellantFieldDiff> differences = ComparePropellantFields(oElement, db);
                // Identical values: only burn-rate points are merged, and the entry is persisted
                // only when that changed it.
                if (differences.Count == 0)
                {
                    if (MergeFilePropellantBurnRateData(db, oElement))
                    {
                        PersistPropellant(db);
                    }
                    return name;
                }

                // Only the differing fields go into the text shown to the host.
                string comparisonText = BuildPropellantComparisonText(name, differences);
                PropellantCompareChoice choice = AskPropellantCompareChoice(comparisonText);

                if (choice == PropellantCompareChoice.UseFile)
                {
                    ApplyFilePropellantToDatabase(db, oElement);
                    MergeFilePropellantBurnRateData(db, oElement);
                    // A file without a C* leaves the entry without one unless the host supplies a
                    // value.
                    EnsureCStarOrPrompt(db);
                    PersistPropellant(db);
                    return name;
                }

                if (choice == PropellantCompareChoice.SaveAsNew)
                {
                    string newName = AskNewPropellantName(name);
                    // A blank or unchanged name keeps the database entry, but unlike the default
                    // path below it does not merge the file's burn-rate points.
                    if (string.IsNullOrWhiteSpace(newName) || newName == name)
                    {
                        LoadDivergedFromFile = true;
                        return name;
                    }

                    // The new propellant takes the file's values, not the database's.
                    Propellant clone = BuildPropellantFromElement(oElement, newName);
                    EnsureCStarOrPrompt(clone);
                    AddPropellant(clone);
                    // The motor now refers to a name other than the one in the file, so it differs
                    // from the file.
                    LoadDivergedFromFile = true;
                    NotifyPropellantAdded(newName);
                    ReportIssue($"The motor file's propellant '{name}' differed from your database entry; its values were saved as a new propellant '{newName}'.", IssueSeverity.Info);
                    return newName;
                }

                // Any other answer, including UseDatabase, arrives here.
                LoadDivergedFromFile = true; // default: keep the database entry

                // The database entry stays, but burn-rate data from the file is still merged into it.
                if (MergeFilePropellantBurnRateData(db, oElement))
                {
                    PersistPropellant(db);
                }

                return name;
            }

            // Unknown propellant: build it from the file and add it to the database.
            Propellant fromFile = BuildPropellantFromElement(oElement, name);
            EnsureCStarOrPrompt(fromFile);
            AddPropellant(fromFile);
            NotifyPropellantAdded(name);
            ReportIssue($"The motor file being loaded specifies the propellant '{name}' which is not in your collection.  It has been added.", Motor.IssueSeverity.Info);
            return name;
        }

        private static bool IsNumeric(String s)
        {
            double ret;
            // Same culture and number styles as the double.Parse calls that follow it, so any text
            // accepted here also parses there.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
        }

        /// <summary>
        /// One propellant field that differs between a file and its database entry: label, the file's value as written, and the database's value.
        /// </summary>
        private readonly struct PropellantFieldDiff
        {
            public readonly string Label;
            /// <summary>
            /// The file's text as written, or "(empty)" for a missing required field.
            /// </summary>
            public readonly string FileValue;
            /// <summary>
            /// Database value in invariant culture, or "(derived)" when the database has no
            /// override.
            /// </summary>
            public readonly string DbValue;

            public PropellantFieldDiff(string label, string fileValue, string dbValue)
            {
                Label = label;
                FileValue = fileValue;
                DbValue = dbValue;
            }
        }

        /// <summary>
        /// Lists the fields of a file's propellant element that differ from the database propellant. Required values
        /// compare at 4 decimals, override values at 8.
        /// </summary>
        private static List<PropellantFieldDiff> ComparePropellantFields(XmlElement fileEl, Propellant dbProp)
        {
            // Same four- and eight-decimal rounding as ToXmlDocument writes, so a motor saved from
            // this database compares equal: a stored density 0.06123456 is written as 0.0612, and
            // both round to "0.0612".
            string R(double d) => Math.Round(d, 4).ToString(CultureInfo.InvariantCulture);
            string R8(double d) => Math.Round(d, 8).ToString(CultureInfo.InvariantCulture);

            var diffs = new List<PropellantFieldDiff>();

            // A required field missing from the file counts as a difference.
            void CompareRequired(string label, string attrName, double dbValue)
            {
                string attrVal = fileEl.GetAttribute(attrName);
                // A missing required attribute is a difference shown as "(empty)".
                if (attrVal == "") { diffs.Add(new PropellantFieldDiff(label, "(empty)", dbValue.ToString(CultureInfo.InvariantCulture))); return; }
                // A present but non-numeric value makes double.Parse throw here.
                if (R(double.Parse(attrVal, CultureInfo.InvariantCulture)) != R(dbValue))
                {
                    diffs.Add(new PropellantFieldDiff(label, attrVal, dbValue.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // An override is compared only when the file carries one.
            void CompareOverride(string label, string attrName, double? dbValue)
            {
                double? fileVal = ParseNullableDoubleAttribute(fileEl, attrName);
                // An override missing from the file is not a difference.
                if (fileVal == null) { return; } // not on file: nothing to compare for this field
                if (dbValue != null && R8(fileVal.Value) == R8(dbValue.Value)) { return; } // file equals a stored override: no mismatch
                // A file override against no database override shows "(derived)" on the database
                // side.
                diffs.Add(new PropellantFieldDiff(label, fileVal.Value.ToString(CultureInfo.InvariantCulture), dbValue != null ? dbValue.Value.ToString(CultureInfo.InvariantCulture) : "(derived)"));
            }

            CompareRequired("Density", "Density", dbProp.Density);
            CompareRequired("a", "BallisticA", dbProp.GetBallisticA(-1));
            CompareRequired("n", "BallisticN", dbProp.GetBallisticN(-1));
            CompareRequired("Combustion Temp", "CombustionTemp", dbProp.GetCombustionTemp(-1));
            CompareRequired("Heat Ratio", "SpecificHeatRatio", dbProp.SpecificHeatRatio);

            // C* is compared when the file gives one, directly or through ISPStar.
            double fileCStar = ComputeCStarFromElement(fileEl);
            // A file without any C* is not compared; the file side shows "(empty)" when the value
            // came from ISPStar.
            if (fileCStar != 0 && R(fileCStar) != R(dbProp.CStar))
            {
                string fileAttrText = fileEl.GetAttribute("CStar");
                diffs.Add(new PropellantFieldDiff("C*", fileAttrText == "" ? "(empty)" : fileAttrText, dbProp.CStar.ToString(CultureInfo.InvariantCulture)));
            }

            // Molar mass is compared only when the file gives a number.
            if (IsNumeric(fileEl.GetAttribute("MolarMass")) && R(double.Parse(fileEl.GetAttribute("MolarMass"), CultureInfo.InvariantCulture)) != R(dbProp.MolarMass))
            {
                // A missing or non-numeric molar mass in the file is not a difference.
                diffs.Add(new PropellantFieldDiff("Molar Mass", fileEl.GetAttribute("MolarMass"), dbProp.MolarMass.ToString(CultureInfo.InvariantCulture)));
            }

            CompareOverride("Erosive Beta", "ErosiveBetaOverride", dbProp.ErosiveBetaOverride);
            CompareOverride("Erosive Viscosity", "ErosiveViscosityOverride", dbProp.ErosiveViscosityOverride);
            CompareOverride("Erosive Prandtl", "ErosivePrandtlOverride", dbProp.ErosivePrandtlOverride);
            CompareOverride("Erosive Surface Temp", "ErosiveSurfaceTempOverride", dbProp.ErosiveSurfaceTempOverride);
            CompareOverride("Erosive Solid Spec Heat", "ErosiveSolidSpecificHeatOverride", dbProp.ErosiveSolidSpecificHeatOverride);
            CompareOverride("Erosive Combustion Temp", "ErosiveCombustionTempOverride", dbProp.ErosiveCombustionTempOverride);
            CompareOverride("Erosive Roughness", "ErosiveRoughnessOverride", dbProp.ErosiveRoughnessOverride);

            return diffs;
        }

        /// <summary>
        /// Text shown to the user when a file propellant differs from the database: a table of the differing fields.
        /// </summary>
        private static string BuildPropellantComparisonText(string fileName, List<PropellantFieldDiff> diffs)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("This motor uses the propellant '" + fileName + "', and the values saved in");
            sb.AppendLine("the motor file are not the same as the ones in your propellant database.");
            sb.AppendLine();
            if (diffs.Count == 0)
            {
                sb.AppendLine("No differing fields detected.");
            }
            else
            {
                sb.AppendLine("Only the fields that differ are listed.");
                sb.AppendLine();
                // Layout: label left-aligned in 24 characters, file value right-aligned in 15,
                // database value right-aligned in 18, under a rule of 60 dashes.
                sb.AppendLine($"{"",-24} {"In the file",15} {"In your database",18}");
                sb.AppendLine(new string('-', 60));
                foreach (PropellantFieldDiff d in diffs)
                {
                    sb.AppendLine($"{d.Label,-24} {d.FileValue,15} {d.DbValue,18}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds the Time, Pressure and Thrust columns (all double) that test data tables use.
        /// </summary>
        public static void InitTestData(DataTable dtData)
        {
            // Each column is a writable, non-unique double; the table must not already hold
            // columns with these names.
            DataColumn oColumn = new System.Data.DataColumn();
            oColumn.DataType = System.Type.GetType("System.Double");
            oColumn.ColumnName = "Time";
            oColumn.ReadOnly = false;
            oColumn.Unique = false;
            dtData.Columns.Add(oColumn);

            oColumn = new System.Data.DataColumn();
            oColumn.DataType = System.Type.GetType("System.Double");
            oColumn.ColumnName = "Pressure";
            oColumn.ReadOnly = false;
            oColumn.Unique = false;
            dtData.Columns.Add(oColumn);

            oColumn = new System.Data.DataColumn();
            oColumn.DataType = System.Type.GetType("System.Double");
            oColumn.ColumnName = "Thrust";
            oColumn.ReadOnly = false;
            oColumn.Unique = false;
            dtData.Columns.Add(oColumn);
        }

        /// <summary>
        /// Removes the rows at the given indices; duplicates are ignored and out-of-range indices are skipped.
        /// When the first row was removed and the new first row does not start at time 0, all times are shifted so it
        /// does. Returns the shift in seconds, or 0 if nothing was shifted.
        /// </summary>
        public static double RemoveTestDataRows(DataTable dtData, IEnumerable<int> indices)
        {
            if (dtData == null) throw new ArgumentNullException(nameof(dtData));
            // Null indices mean nothing to remove.
            if (indices == null) return 0;

            // Out-of-range and duplicate indices are dropped, and removal runs from the highest
            // index down, so each removal leaves the indices still to remove unchanged.
            List<int> sorted = indices
                .Where(i => i >= 0 && i < dtData.Rows.Count)
                .Distinct()
                .OrderByDescending(i => i)
                .ToList();
            if (sorted.Count == 0) return 0;

            // Times are shifted only when the first row was removed.
            bool wasShifted = sorted.Contains(0);
            foreach (int idx in sorted)
            {
                dtData.Rows.RemoveAt(idx);
            }

            if (!wasShifted || dtData.Rows.Count == 0) return 0;
            // Example: removing rows 0 and 2 from times 0, 0.1, 0.2, 0.3 leaves 0.1 and 0.3, which
            // shift to 0 and 0.2, and 0.1 is returned.
            double startTime = Convert.ToDouble(dtData.Rows[0]["Time"]);
            // Nothing to shift when the new first row already starts at 0.
            if (startTime == 0) return 0;

            foreach (DataRow row in dtData.Rows)
            {
                row["Time"] = Convert.ToDouble(row["Time"]) - startTime;
            }

            return startTime;
        }

        private void CalcNozzleExpansionRatio()
        {
            double dblThroatDia;

            dblThroatDia = mdblNozzleDia;
            // Eroded throat for the ratio; as in GetEffectiveThroatArea it is capped at the first
            // grain's diameter, which needs at least one grain.
            if (mdblNozzleErosion != 0)
            {
                if (mdblNozzleDia + mdblNozzleErosion < mcolGrains[0].Diameter)
                {
                    dblThroatDia = mdblNozzleDia + mdblNozzleErosion;
                }
                else
                {
                    dblThroatDia = mcolGrains[0].Diameter;
                }
            }

            // A zero throat leaves the previous ratio in place.
            if (dblThroatDia > 0)
            {
                if (mdblNozzleExitDia > dblThroatDia)
                {
                    // The area ratio equals (De/Dt)², rounded to two decimals: exit 1.0 and throat
                    // 0.4 give 6.25.
                    mdblNozzleExpansionRatio = Math.Round(Math.PI * Math.Pow(mdblNozzleExitDia / 2.0, 2.0) / (Math.PI * Math.Pow(dblThroatDia / 2.0, 2.0)), 2);
                }
                else
                {
                    // An exit not wider than the throat is a sonic exit, ratio 1.
                    mdblNozzleExpansionRatio = 1;
                }
            }
        }

        /// <summary>
        /// Returns a copy of a 2D array with its second dimension resized to the given upper bound; new cells are zero.
        /// </summary>
        private static double[,] GrowDim2(double[,] array, int newDim2UpperBound)
        {
            // Builds a new array with the same rows and the new width, copying up to the smaller
            // width, so shrinking drops the trailing columns.
            int dim0 = array.GetLength(0);
            int copyCols = Math.Min(array.GetLength(1), newDim2UpperBound + 1);
            var grown = new double[dim0, newDim2UpperBound + 1];
            for (int i = 0; i < dim0; i++)
            {
                for (int j = 0; j < copyCols; j++)
                {
                    grown[i, j] = array[i, j];
                }
            }

            return grown;
        }

        /// <summary>
        /// Returns the rightmost n characters of s (empty for null). Used for the class letter at the end of the motor class.
        /// </summary>
        private static string Right(string s, int n)
        {
            // Null gives "" and an empty string stays empty.
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            if (n >= s.Length) { return s; }
            // Example: "50% E" with n = 1 gives "E".
            return s.Substring(s.Length - n);
        }

        /// <summary>
        /// Vacuum thrust coefficient as the sum of its momentum and pressure components (see VacCoefParts).
        /// </summary>
        private static double VacCoef(double dblGamma, double dblExpansion)
        {
            VacCoefParts(dblGamma, dblExpansion, out double momentum, out double pressure);
            return momentum + pressure;
        }

        /// <summary>
        /// Recomputes both vacuum components at the given expansion ratio and sets mdblCfVAC = momentum + pressure.
        /// </summary>
        private void SetVacCoef(double dblExpansion)
        {
            // Uses the gamma currently in mdblGamma, which UpdateVacCoef sets first during a run.
            VacCoefParts(mdblGamma, dblExpansion, out mdblCfVacMomentum, out mdblCfVacPressure);
            mdblCfVAC = mdblCfVacMomentum + mdblCfVacPressure;
        }

        /// <summary>
        /// Thrust coefficient at a chamber pressure: divergence loss times the vacuum momentum term, plus the vacuum
        /// pressure term, less the ambient-pressure term.
        /// </summary>
        private double CfAtPressure(double dblExpansion, double dblPressurePsi)
        {
            // Ideal coefficient without nozzle efficiency; the burn uses DeliveredCfAtPressure.
            // The ambient term grows as chamber pressure falls.
            return NozzleDivergenceLossFactor * mdblCfVacMomentum + mdblCfVacPressure
                   - dblExpansion * (AmbientPressure / dblPressurePsi);
        }

        /// <summary>
        /// When an ambient altitude ramp is set, corrects the thrust curve for the ambient pressure at each point of
        /// the burn, then recomputes peak thrust, total impulse and the thrust coefficient column.
        /// </summary>
        private void ApplyAmbientAltitudeRamp(double[] dblUnclampedThrust, double[] dblExitArea)
        {
            // Nothing to do without a ramp, without both arrays, without a burn time, or when both
            // altitudes are the same.
            if (!mbAmbientAltitudeRamp || dblUnclampedThrust == null || dblExitArea == null)
            {
                return;
            }
            if (msglBurnTime <= 0 || mlLastDataIndex < 0)
            {
                return;
            }
            if (mdblAmbientEndAltitudeFt == mdblAmbientStartAltitudeFt)
            {
                return;
            }

            // Every stored thrust was computed with the start-altitude pressure that the getter
            // returns under a ramp, so the correction adds exit area times the drop in ambient
            // pressure since the start.
            double startAmbient = Atmosphere.PressurePsiAtAltitudeFt(mdblAmbientStartAltitudeFt);
            // Peak thrust and impulse are rebuilt from the corrected points.
            msglThrustMax = 0;
            msglImpulse = 0;
            // Bounded by both the last data row and the list length; the lists hold one entry per
            // row, row 0 included.
            long lastValidIndex = Math.Min(mlLastDataIndex, dblUnclampedThrust.GetUpperBound(0));
            for (long index = 0; index <= lastValidIndex; index++)
            {
                // Burn fraction is row time over burn time; test-only rows past the burn clamp to
                // the end altitude.
                double ambient = AmbientPressureAtBurnFraction(mvaData[0, index] / msglBurnTime);
                // Example: an exit area of 1 in² at a point where ambient has fallen from 14.7 to
                // 10.1 adds 4.6 lbf.
                double ambientCorrection = dblExitArea[index] * (startAmbient - ambient);
                double thrust = dblUnclampedThrust[index] + ambientCorrection;
                // Corrected thrust is clamped at zero, as Record clamps it.
                if (thrust < 0)
                {
                    thrust = 0;
                }

                mvaData[3, index] = thrust;
                if (thrust > msglThrustMax)
                {
                    msglThrustMax = (float)thrust;
                }
                msglImpulse += thrust * Step;

                double dblPressurePsi = mvaData[2, index];
                if (dblPressurePsi > 0 && mdblNozzleThroatArea > 0)
                {
                    // The Cf column moves by the same correction over Pc·At, so it stays thrust
                    // over Pc·At.
                    mvaData[6, index] = mvaData[6, index] + (ambientCorrection / (dblPressurePsi * mdblNozzleThroatArea));
                }
            }
        }

        /// <summary>
        /// Test access to the vacuum coefficient split and to CfAtPressure.
        /// </summary>
        internal static void VacCoefPartsForTesting(double dblGamma, double dblExpansion, out double dblMomentum, out double dblPressure)
        {
            VacCoefParts(dblGamma, dblExpansion, out dblMomentum, out dblPressure);
        }

        internal double CfAtPressureForTesting(double dblPressurePsi)
        {
            return CfAtPressure(NozzleExpansionRatio, dblPressurePsi);
        }

        /// <summary>
        /// CfAtPressure with the nozzle efficiency applied to the momentum term.
        /// </summary>
        private double DeliveredCfAtPressure(double dblExpansion, double dblPressurePsi)
        {
            // Example: gamma 1.2 at expansion 1, no divergence loss, 95% efficiency, a 500 psi
            // chamber and 14.7 ambient give 0.95·0.677 + 0.565 − 14.7/500 = 1.18.
            return NozzleEfficiency * 0.01 * NozzleDivergenceLossFactor * mdblCfVacMomentum + mdblCfVacPressure
                   - dblExpansion * (AmbientPressure / dblPressurePsi);
        }

        /// <summary>
        /// Splits the vacuum thrust coefficient for a specific heat ratio and expansion ratio into its momentum and
        /// pressure components. The chamber-to-exit pressure ratio matching the expansion ratio is found by bisection.
        /// </summary>
        private static void VacCoefParts(double dblGamma, double dblExpansion, out double dblMomentum, out double dblPressure)
        {
            // Γ = √γ·(2/(γ+1))^((γ+1)/(2(γ−1))); needs γ above 1, which CheckSimulationInputs
            // requires before a run.
            double dblBigGamma = Math.Sqrt(dblGamma) * Math.Pow(2.0 / (dblGamma + 1.0), (dblGamma + 1.0) / (2.0 * (dblGamma - 1.0)));
            double dblAlpha = Math.Sqrt((dblGamma - 1.0) / (2.0 * dblGamma));
            double dblBeta = (dblGamma - 1.0) / dblGamma;
            double dblDelta = 1.0 / dblGamma;

            // Area ratio for a chamber-to-exit pressure ratio; it rises with the pressure ratio,
            // which the bisection below relies on.
            double ExpansionAt(double dblRatio)
            {
                // Expansion ratio for a chamber-to-exit pressure ratio; infinite where the ratio has no supersonic solution.
                double root = Math.Sqrt(1.0 - Math.Pow(1.0 / dblRatio, dblBeta));
                if (root <= 0 || double.IsNaN(root))
                {
                    return double.PositiveInfinity;
                }
                return dblBigGamma * Math.Pow(dblRatio, dblDelta) * dblAlpha / root;
            }

            // Critical pressure ratio (expansion ratio 1).
            double dblTempRatio = Math.Pow((dblGamma + 1.0) / 2.0, dblGamma / (dblGamma - 1.0));
            double dblVal;
            // An expansion of 1 or less, or NaN, takes the critical ratio: a sonic exit.
            if (!(dblExpansion > 1.0))
            {
                dblVal = dblTempRatio;
            }
            else
            {
                // Double the upper bound until it brackets the expansion ratio, then bisect geometrically.
                double lowBound = dblTempRatio;
                double highBound = dblTempRatio * 2.0;
                int gridGuard = 0;
                // The upper bound doubles, at most 200 times, until its area ratio reaches the
                // target.
                while (ExpansionAt(highBound) < dblExpansion && gridGuard++ < 200)
                {
                    highBound *= 2.0;
                }
                for (int iter = 0; iter < 200; iter++)
                {
                    // Geometric midpoint, because the pressure ratios span orders of magnitude.
                    double mid = Math.Sqrt(lowBound * highBound);
                    // Stops once the midpoint can no longer fall strictly between the bounds.
                    if (mid <= lowBound || mid >= highBound)
                    {
                        break; // bounds adjacent within 1 ulp
                    }
                    if (ExpansionAt(mid) < dblExpansion)
                    {
                        lowBound = mid;
                    }
                    else
                    {
                        highBound = mid;
                    }
                }
                dblVal = Math.Sqrt(lowBound * highBound);
            }

            // Same root as in ExpansionAt, at the solved pressure ratio.
            double s = Math.Sqrt(1.0 - Math.Pow(1.0 / dblVal, dblBeta));
            // Example: γ 1.2 at expansion 1 gives Γ 0.6485, √(2/β) = 3.464 and s 0.3015, a
            // momentum term of 0.677; the pressure term is 1/1.77 = 0.565, 1.242 in all.
            dblMomentum = dblBigGamma * Math.Sqrt(2.0 / dblBeta) * s;
            // Pressure term: expansion ratio times exit-to-chamber pressure ratio.
            dblPressure = dblExpansion * (1.0 / dblVal);
        }

        public bool ThreadRunning()
        {
            // Always false; DoBurn runs on the caller's thread.
            return false;
        }

        public bool DoBurn(bool bTestData, IProgress<int> oProgress = null, CancellationToken ct = default)
        {
            // Without a licensed installation nothing runs and IsRunning stays false.
            if (LicenseGate.IsLicensed() != true)
            {
                ReportIssue("This installation of PelteTix has not been activated. Activate PelteTix or start a free trial from Help > Activate to run simulations.", Motor.IssueSeverity.Critical);
                return false;
            }

            // Set just before the try, so the finally clears it on every exit, including
            // cancellation.
            IsRunning = true;
            bool bRetVal;
            try
            {
                do
                {
                    // An exit not wider than the throat is raised to the throat diameter (no expansion), with a warning.
                    if (NozzleExitDia < NozzleDia)
                    {
                        NozzleExitDia = NozzleDia;
                        ReportIssue("Nozzle exit diameter is not set (or is not larger than the throat diameter), so this motor is being simulated with no nozzle expansion. Thrust and total impulse will be significantly understated versus a motor with a real exit cone. Set a Nozzle Exit Diameter larger than the throat diameter on the Nozzle tab for an accurate result.", Motor.IssueSeverity.Warning);
                    }

                    // The loop runs again whenever DataDirty was set during the run; DoPelteTix
                    // clears it as it starts.
                    bRetVal = DoPelteTix(bTestData, oProgress, ct);
                    // Designation: class letter, a hyphen and mean thrust in N; 100 lbf·s over 2.5
                    // s is 445 N·s, class I, and 178 N, giving "I-178".
                    msDesignation = Right(GetMotorClass(false), 1) + "-" + Math.Round(msglImpulse * 4.45 / BurnTime);
                    // The test designation divides the test impulse by the simulated burn time.
                    msDesignation_Test = Right(GetMotorClass(true), 1) + "-" + Math.Round(msglImpulse_Test * 4.45 / BurnTime);
                }
                while (DataDirty);
            }
            finally
            {
                IsRunning = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// The time-stepped burn behind DoBurn. Every Step the grains regress by r = a·P^n of their own propellant
        /// (per axial slice with the erosive model when UseSlicedBurn), the chamber pressure is the equilibrium
        /// pressure of the burning surface over the throat, and thrust is Cf·Pc·At. After burn-out the free volume
        /// blows down through the throat. Fills the burn-data table (rows as Constants.DATA_*, one column per
        /// Step from index 1), the per-grain mass flux, the Kn statistics, MEOP, burn time and impulse, and with
        /// bTestData the rows of the selected test data. False, with the reason reported through ReportIssue, when
        /// the motor cannot be simulated or burns past MaxBurnTimeSeconds; cancellation throws.
        /// </summary>
        private bool DoPelteTix(bool bTestData, IProgress<int> oProgress, CancellationToken ct)
        {
            // Cleared first, so an edit made while this run is under way asks DoBurn for another run.
            DataDirty = false;
            // Cleared before any check, so a failed run never leaves an earlier completion flag
            // behind.
            mbBurnDone = false;
            // The previous run's results are gone even when this run fails its checks.
            ClearBurnResults();
            if (!CheckSimulationInputs())
            {
                return false;
            }

            try
            {
                foreach (Grain oGrain in mcolGrains)
                {
                    // The erosion pre-pass and the burn both start from unburnt grains.
                    oGrain.BurnDepth = 0;
                }

                // Grains whose surface comes from the eroder are not ready until the pre-pass has run.
                if (mcolGrains.Exists(g => !g.SurfaceAreaReady))
                {
                    // Progress 5 to 90 belongs to the pre-pass, 90 to 100 to the burn.
                    oProgress?.Report(5);
                    // Cancellation and worker exceptions propagate from here; the finally below
                    // still resets the grains and throat.
                    RunErosionPrecompute(oProgress, ct);
                    for (int iGrain = 1; iGrain <= mcolGrains.Count; iGrain++)
                    {
                        Grain oGrain = mcolGrains[iGrain - 1];
                        if (!oGrain.SurfaceAreaReady)
                        {
                            // The first grain the pre-pass could not handle ends the run, with its
                            // geometry error appended when it has one.
                            ReportIssue(("Grain " + iGrain + ": its burning surface could not be computed, so the motor cannot be simulated. " + oGrain.GeometryError).TrimEnd(), Motor.IssueSeverity.Critical);
                            return false;
                        }
                    }
                }

                if (UseSlicedBurn)
                {
                    for (int iGrain = 1; iGrain <= mcolGrains.Count; iGrain++)
                    {
                        Grain oGrain = mcolGrains[iGrain - 1];
                        // PropellantObj is non-null here, since CheckSimulationInputs refused
                        // grains without one.
                        if (!oGrain.PropellantObj.SupportsErosiveModel(ErosiveModel))
                        {
                            ReportIssue("The propellant '" + oGrain.PropellantObj.Name + "' of grain " + iGrain + " lacks the properties the " + ErosiveRateModelExtensions.DisplayName(ErosiveModel) + " erosive model needs. Add them on the Propellant tab, choose another model, or turn the erosive (sliced) burn off.", Motor.IssueSeverity.Critical);
                            return false;
                        }

                        // Every run starts from unburnt slices.
                        oGrain.InitializeSlices(BurnSlicesPerGrain);
                    }
                }

                oProgress?.Report(90);
                // True only when the burn completed.
                mbBurnDone = RunBurnSteps(bTestData, oProgress, ct);
                oProgress?.Report(100);
                return mbBurnDone;
            }
            finally
            {
                // The grains and the throat go back to their unburnt state, so what is read after a run (Kn, web,
                // port/throat, expansion ratio) describes the motor as designed.
                foreach (Grain oGrain in mcolGrains)
                {
                    // Runs on success, failure and cancellation alike.
                    oGrain.BurnDepth = 0;
                }

                mdblNozzleErosion = 0;
                // Reassigning the designed diameter recomputes the throat area and expansion ratio
                // without erosion.
                NozzleDia = mdblNozzleDia;
                // Only with a usable gamma from a run; γ of 1 or less would divide by zero in
                // VacCoefParts.
                if (mdblGamma > 1)
                {
                    SetVacCoef(NozzleExpansionRatio);
                }
            }
        }

        /// <summary>
        /// Empties the burn-data table and every result of the previous run.
        /// </summary>
        private void ClearBurnResults()
        {
            // A fresh 1x1 table as at construction; readers get zeros until the next run fills it.
            mvaData = new double[1, 1];
            mvaMassFlux = new double[1, 1];
            mlLastDataIndex = 0;
            msglBurnTime = 0;
            msglMEOP = 0;
            msglThrustMax = 0;
            msglImpulse = 0;
            msglImpulse_Test = 0;
            mdblKNMax = 0;
            // MaxValue so the first sample becomes the minimum.
            mdblKNMin = double.MaxValue;
            mdblKNSum = 0;
            mlKNSamples = 0;
            mdblPeakErosiveAugmentation = 0;
            msglMassFluxPeak = 0;
            miMassFluxPeakGrain = 0;
            mdblNozzleErosion = 0;
            mdblCf = 0;
            KnEff = 0;
        }

        /// <summary>
        /// Reports (as critical) what keeps this motor from being simulated: no grains, no throat, no time step, a grain
        /// with a geometry error, or a propellant without C*, density or a specific heat ratio above 1.
        /// </summary>
        private bool CheckSimulationInputs()
        {
            // Motor-level checks run first and return at the first failure.
            if (mcolGrains.Count == 0)
            {
                ReportIssue("This motor has no grains, so there is nothing to simulate. Add a grain first.", Motor.IssueSeverity.Critical);
                return false;
            }

            if (!(mdblNozzleDia > 0))
            {
                ReportIssue("Nozzle throat diameter is required. Set it on the Nozzle tab before simulating.", Motor.IssueSeverity.Critical);
                return false;
            }

            if (!(Step > 0))
            {
                ReportIssue("The simulation time step must be greater than zero. Set it in the simulation settings.", Motor.IssueSeverity.Critical);
                return false;
            }

            bool bOk = true;
            // Every grain is checked and reported, but only its first problem, in the order of the
            // chain below.
            for (int iGrain = 1; iGrain <= mcolGrains.Count; iGrain++)
            {
                Grain oGrain = mcolGrains[iGrain - 1];
                string sGeometryError = oGrain.GeometryError;
                Propellant oPropellant = oGrain.PropellantObj;
                string sProblem = null;
                if (!string.IsNullOrEmpty(sGeometryError))
                {
                    sProblem = "Grain " + iGrain + ": " + sGeometryError;
                }
                else if (oPropellant == null)
                {
                    sProblem = "Grain " + iGrain + " has no propellant. Choose one for it on the Grains tab.";
                }
                else if (!(oGrain.CStar > 0))
                {
                    sProblem = "The propellant '" + oPropellant.Name + "' of grain " + iGrain + " has no C*, so it cannot be used in a simulation. Set its C* on the Propellant tab.";
                }
                else if (!(oGrain.Density > 0))
                {
                    sProblem = "The propellant '" + oPropellant.Name + "' of grain " + iGrain + " has no density, so it cannot be used in a simulation. Set its density on the Propellant tab.";
                }
                else if (!(oPropellant.SpecificHeatRatio > 1))
                {
                    sProblem = "The propellant '" + oPropellant.Name + "' of grain " + iGrain + " needs a specific heat ratio above 1 for the nozzle and tail-off calculations. Set it on the Propellant tab.";
                }

                // All grain problems are reported before false is returned.
                if (sProblem != null)
                {
                    ReportIssue(sProblem, Motor.IssueSeverity.Critical);
                    bOk = false;
                }
            }

            return bOk;
        }

        /// <summary>
        /// The steps of one run: the burn while any propellant surface is left, the blow-down of the chamber after
        /// burn-out, and, when the test data runs on past that, rows holding only the test data.
        /// </summary>
        private bool RunBurnSteps(bool bTestData, IProgress<int> oProgress, CancellationToken ct)
        {
            int iGrains = mcolGrains.Count;
            // Starts with 1024 time columns; EnsureCapacity doubles the width as needed, and the
            // end of the run trims it to the used rows plus three.
            mvaData = new double[Constants.DATA_FIELD_COUNT, 1024];
            // One flux row per grain plus the unused row 0.
            mvaMassFlux = new double[iGrains + 1, 1024];
            // Per row, for ApplyAmbientAltitudeRamp: the thrust before clamping at zero, and the exit area.
            var colUnclampedThrust = new List<double> { 0 };
            // Both lists start with an entry for row 0, so a list index equals a table column.
            var colExitArea = new List<double> { 0 };
            // Null when test data is off, no table has the selected name, or the table has fewer
            // than two readable rows; everything test-related below is then skipped.
            TestTrace oTest = bTestData ? TestTrace.From(colTestDataCollection.Find(dt => dt.TableName == msTestDataName)) : null;
            // Scratch arrays reused every step; dblNoFlux stays all zero for the tail-off rows.
            double[] dblGrainFlux = new double[iGrains];
            double[] dblGrainRate = new double[iGrains];
            double[] dblNoFlux = new double[iGrains];
            double[] dblSavedDepth = new double[iGrains];

            // Largest initial web, the yardstick for burn progress.
            double dblMaxWeb = 0;
            foreach (Grain oGrain in mcolGrains)
            {
                dblMaxWeb = Math.Max(dblMaxWeb, oGrain.InitialWebThickness);
            }

            // Sentinels no real gamma or expansion ratio equals, so the first call solves the
            // nozzle.
            double dblVacGamma = 0;
            double dblVacExpansion = -1;
            double dblPressure = 0;
            double dblTestDepth = 0;
            double dblCfAtMeop = 0;
            int iLastPercent = 90;
            // Row counter: row 0 stays at time 0 with zeros, and the first recorded row is 1, at
            // time Step.
            long lIndex = 0;

            void UpdateVacCoef()
            {
                // The vacuum coefficient depends only on gamma and the expansion ratio (which changes with throat
                // erosion), so it is solved again only when one of them changed.
                mdblGamma = SpecHeatRatio;
                // Read every step, so throat erosion is seen.
                double dblExpansion = NozzleExpansionRatio;
                // Solving again only on a change spares the bisection in VacCoefParts on most
                // steps.
                if (mdblGamma != dblVacGamma || dblExpansion != dblVacExpansion)
                {
                    SetVacCoef(dblExpansion);
                    dblVacGamma = mdblGamma;
                    dblVacExpansion = dblExpansion;
                }
            }

            // ThrustMethod 2 uses the given Cf; otherwise Cf comes from the nozzle at this chamber pressure.
            double ThrustCoefAt(double dblPc)
            {
                // Delivered coefficient with nozzle efficiency, divergence loss and the ambient
                // term at this chamber pressure.
                return miThrustMethod == 2 ? mdblThrustCoefGiven : DeliveredCfAtPressure(NozzleExpansionRatio, dblPc);
            }

            void EnsureCapacity(long lRow)
            {
                // Room left, nothing to grow.
                if (lRow < mvaData.GetLength(1))
                {
                    return;
                }

                // Doubles the width: 1024 columns become 2048, upper bound 2047.
                int iUpperBound = mvaData.GetLength(1) * 2 - 1;
                mvaData = GrowDim2(mvaData, iUpperBound);
                mvaMassFlux = GrowDim2(mvaMassFlux, iUpperBound);
            }

            // Propellant surface times density, and the last grain's port, with every grain at one depth; the
            // grains' own depths are put back afterwards.
            double DensityAreaAtDepth(double dblDepth, out double dblAftPort)
            {
                double dblDensityArea = 0;
                for (int iGrain = 0; iGrain < iGrains; iGrain++)
                {
                    Grain oGrain = mcolGrains[iGrain];
                    // Depths are saved and put back afterwards, because reading the surface at
                    // another depth means moving the grains there.
                    dblSavedDepth[iGrain] = oGrain.BurnDepth;
                    oGrain.BurnDepth = dblDepth;
                    dblDensityArea = dblDensityArea + oGrain.Density * oGrain.SurfaceArea;
                }

                // The last grain's port, which all gas passes, gives the test mass flux.
                dblAftPort = mcolGrains[iGrains - 1].PortCrossSectionArea;
                for (int iGrain = 0; iGrain < iGrains; iGrain++)
                {
                    mcolGrains[iGrain].BurnDepth = dblSavedDepth[iGrain];
                }

                return dblDensityArea;
            }

            // The test-data rows at one time. The test burn's own regression depth follows from the measured
            // pressure: mass flow Pc·At·g/c* over density times the surface at that depth gives its burn rate.
            void FillTestRow(long lRow, double dblTime)
            {
                // Outside the recorded span both values come back 0.
                oTest.Sample(dblTime, out double dblTestPressure, out double dblTestThrust);
                double dblFromPressure = TestThrustFromPressure(dblTestPressure);
                // Measured thrust when the table has any; otherwise thrust from the measured
                // pressure with the simulated nozzle.
                double dblThrust = oTest.HasThrust ? dblTestThrust : dblFromPressure;
                // Mass flow Pc·At·G_C/c* with the throat area currently stored, which is eroded
                // during the run.
                double dblFlow = CStar > 0 ? dblTestPressure * mdblNozzleThroatArea * Constants.G_C / CStar : 0;
                double dblDensityArea = DensityAreaAtDepth(dblTestDepth, out double dblAftPort);
                // Burn rate that would produce this flow from the surface at the test's own depth.
                double dblRate = dblDensityArea > 0 ? dblFlow / dblDensityArea : 0;
                mvaData[Constants.DATA_PRESSURE_TEST, lRow] = dblTestPressure;
                mvaData[Constants.DATA_THRUST_TEST, lRow] = dblThrust;
                // Coefficient from the test thrust; 0 when pressure or throat is 0.
                mvaData[Constants.DATA_CF_TEST, lRow] = dblTestPressure > 0 && mdblNozzleThroatArea > 0 ? dblThrust / (dblTestPressure * mdblNozzleThroatArea) : 0;
                mvaData[Constants.DATA_MFLUX_TEST, lRow] = dblAftPort > 0 ? dblFlow / dblAftPort : 0;
                mvaData[Constants.DATA_MFLOW_TEST, lRow] = dblFlow;
                mvaData[Constants.DATA_BURNRATE_TEST, lRow] = dblRate;
                mvaData[Constants.DATA_THRUST_TEST_RAW, lRow] = dblTestThrust;
                mvaData[Constants.DATA_THRUST_TEST_FROM_PC, lRow] = dblFromPressure;
                // The test depth advances at its own rate, independently of the simulated grains.
                dblTestDepth = dblTestDepth + dblRate * Step;
            }

            void Record(double dblKn, double dblKnEffective, double dblPc, double dblUnclampedThrust, double dblCf, double dblMassFlow, double dblArea, double[] dblFlux)
            {
                // Grows the table before this row is written.
                EnsureCapacity(lIndex);
                double dblTime = lIndex * Step;
                // Rows store thrust clamped at 0; the unclamped value is kept for the ambient
                // correction.
                double dblThrust = Math.Max(0, dblUnclampedThrust);
                double dblDepth = 0;
                foreach (Grain oGrain in mcolGrains)
                {
                    // The depth column shows the deepest burn among the grains.
                    dblDepth = Math.Max(dblDepth, oGrain.BurnDepth);
                }

                double dblPeakFlux = 0;
                for (int iGrain = 0; iGrain < iGrains; iGrain++)
                {
                    mvaMassFlux[iGrain + 1, lIndex] = dblFlux[iGrain];
                    dblPeakFlux = Math.Max(dblPeakFlux, dblFlux[iGrain]);
                    // The peak flux and its grain are tracked over the whole run.
                    if (dblFlux[iGrain] > msglMassFluxPeak)
                    {
                        msglMassFluxPeak = (float)dblFlux[iGrain];
                        miMassFluxPeakGrain = iGrain + 1;
                    }
                }

                mvaData[Constants.DATA_TIME, lIndex] = dblTime;
                mvaData[Constants.DATA_KN, lIndex] = dblKn;
                mvaData[Constants.DATA_PRESSURE, lIndex] = dblPc;
                mvaData[Constants.DATA_THRUST, lIndex] = dblThrust;
                mvaData[Constants.DATA_MFLUX, lIndex] = dblPeakFlux;
                mvaData[Constants.DATA_MFLOW, lIndex] = dblMassFlow;
                mvaData[Constants.DATA_CF, lIndex] = dblCf;
                mvaData[Constants.DATA_BURNDEPTH, lIndex] = dblDepth;
                mvaData[Constants.DATA_SURFACEAREA, lIndex] = dblArea;
                mvaData[Constants.DATA_NOZZLEEROSION, lIndex] = mdblNozzleErosion;
                mvaData[Constants.DATA_KN_EFF, lIndex] = dblKnEffective;
                colUnclampedThrust.Add(dblUnclampedThrust);
                // Exit area for the ramp correction, never smaller than the throat.
                colExitArea.Add(Math.Max(mdblNozzleExitArea, mdblNozzleThroatArea));

                // Kn statistics skip tail-off rows, which record Kn 0.
                if (dblKn > 0)
                {
                    mdblKNMax = Math.Max(mdblKNMax, dblKn);
                    mdblKNMin = Math.Min(mdblKNMin, dblKn);
                    mdblKNSum = mdblKNSum + dblKn;
                    mlKNSamples++;
                }

                // The coefficient at the highest pressure becomes ThrustCoefficient after the run.
                if (dblPc > msglMEOP)
                {
                    msglMEOP = (float)dblPc;
                    dblCfAtMeop = dblCf;
                }

                if (dblThrust > msglThrustMax)
                {
                    msglThrustMax = (float)dblThrust;
                }

                // Rectangle rule at the fixed Step, as ApplyAmbientAltitudeRamp sums it.
                msglImpulse = msglImpulse + dblThrust * Step;
                if (oTest != null)
                {
                    // Test values are filled in for the same time as the simulated row.
                    FillTestRow(lIndex, dblTime);
                }
            }

            // Burn: one row per Step while any propellant surface is left.
            bool bCutOff = false;
            while (true)
            {
                // Cancellation throws OperationCanceledException out of the run; DoPelteTix's
                // finally still resets the motor.
                ct.ThrowIfCancellationRequested();
                double dblNewPressure = 0;
                double dblArea;
                double dblMassFlow = 0;
                if (UseSlicedBurn)
                {
                    // Sliced burn: pressure from the erosive solve, then the slices at their own
                    // depths with the rates it left.
                    dblNewPressure = GetSlicedChamberPressure(dblPressure);
                    dblArea = EvaluateSlices(dblNewPressure, dblGrainFlux, out dblMassFlow);
                }
                else
                {
                    // Plain burn: one depth per grain.
                    dblArea = PropellantSurfaceArea;
                    if (dblArea > 0)
                    {
                        // a and n may depend on the pressure band, so the first step solves twice.
                        dblNewPressure = GetChamberPressure(dblPressure > 0 ? dblPressure : GetChamberPressure(0));
                        double dblFlow = 0;
                        for (int iGrain = 0; iGrain < iGrains; iGrain++)
                        {
                            // Gas flows from the head-end grain towards the nozzle, so a grain's port carries the
                            // mass of every grain ahead of it and of itself.
                            Grain oGrain = mcolGrains[iGrain];
                            double dblGrainArea = oGrain.SurfaceArea;
                            // A grain with no surface left adds no rate and no flow.
                            dblGrainRate[iGrain] = dblGrainArea > 0 ? oGrain.GetBallisticA(dblNewPressure) * Math.Pow(dblNewPressure, oGrain.GetBallisticN(dblNewPressure)) : 0;
                            dblFlow = dblFlow + oGrain.Density * dblGrainArea * dblGrainRate[iGrain];
                            double dblPort = oGrain.PortCrossSectionArea;
                            // Flux through this grain's port, carrying all gas generated from the
                            // head end up to here.
                            dblGrainFlux[iGrain] = dblPort > 0 ? dblFlow / dblPort : 0;
                        }

                        dblMassFlow = dblFlow;
                    }
                }

                // No surface left ends the burn; no surface at the very first step means there was
                // nothing to burn.
                if (!(dblArea > 0))
                {
                    if (lIndex == 0)
                    {
                        ReportIssue("The grains have no burning surface, so there is nothing to simulate. Check the grain dimensions.", Motor.IssueSeverity.Critical);
                        return false;
                    }

                    // Leaves the loop for the tail-off.
                    break;
                }

                // A NaN or infinite pressure stops the run; the message points at a and n.
                if (double.IsNaN(dblNewPressure) || double.IsInfinity(dblNewPressure))
                {
                    ReportIssue("The chamber pressure could not be solved at " + Math.Round(lIndex * Step, 3).ToString(CultureInfo.InvariantCulture) + " s. Check the propellant's burn rate coefficient a and exponent n (n must be below 1).", Motor.IssueSeverity.Critical);
                    return false;
                }

                // Checked before recording: with Step 0.01 and a 25 s limit, row 2500 at 25.00 s
                // is allowed and the next step, at 25.01 s, fails.
                if ((lIndex + 1) * Step > MaxBurnTimeSeconds)
                {
                    ReportIssue("The burn ran past the maximum burn time of " + MaxBurnTimeSeconds + " s with propellant still left, so the simulation was stopped. Check the burn rate (a and n) and the nozzle throat, or raise the maximum burn time.", Motor.IssueSeverity.Critical);
                    return false;
                }

                dblPressure = dblNewPressure;
                // Stores the eroded nozzle throat area used for thrust below and returns the
                // possibly port-limited area for Kn.
                double dblThroat = GetEffectiveThroatArea();
                // Kn uses the effective throat, while thrust uses the stored nozzle throat area.
                double dblKn = dblArea / dblThroat;
                // Gamma and expansion ratio may have changed with the propellant mix and throat
                // erosion.
                UpdateVacCoef();
                double dblCf = ThrustCoefAt(dblPressure);
                double dblUnclampedThrust = dblCf * dblPressure * mdblNozzleThroatArea;
                // Checked before the row is recorded, so the row that falls below the cut-off is
                // not stored and the tail-off is skipped.
                if (ThrustEndFraction > 0 && Math.Max(0, dblUnclampedThrust) < ThrustEndFraction * msglThrustMax)
                {
                    bCutOff = true;
                    break;
                }

                // Incremented first, so the first recorded row is 1.
                lIndex++;
                Record(dblKn, UseSlicedBurn ? KnEff : dblKn, dblPressure, dblUnclampedThrust, dblCf, dblMassFlow, dblArea, dblGrainFlux);

                // Regression over this step.
                double dblDeepest = 0;
                for (int iGrain = 0; iGrain < iGrains; iGrain++)
                {
                    Grain oGrain = mcolGrains[iGrain];
                    if (UseSlicedBurn)
                    {
                        double[] dblDepths = oGrain.Slices.Depths;
                        double[] dblRates = oGrain.Slices.Rates;
                        double dblWeb = oGrain.InitialWebThickness;
                        double dblSum = 0;
                        // Example: web 0.5, depth 0.499 and rate·Step 0.003 give min(0.502, 0.5) =
                        // 0.5; a depth already past the web keeps its value.
                        for (int iSlice = 0; iSlice < dblDepths.Length; iSlice++)
                        {
                            // A slice burnt through stays at the web.
                            dblDepths[iSlice] = Math.Min(dblDepths[iSlice] + dblRates[iSlice] * Step, Math.Max(dblWeb, dblDepths[iSlice]));
                            dblSum = dblSum + dblDepths[iSlice];
                        }

                        // The grain's own depth is its mean slice depth; its port and surface follow that.
                        oGrain.BurnDepth = dblSum / dblDepths.Length;
                    }
                    else
                    {
                        // Plain burn: the rate computed at this step's pressure with the grain's
                        // own propellant.
                        oGrain.BurnDepth = oGrain.BurnDepth + dblGrainRate[iGrain] * Step;
                    }

                    // The deepest grain drives the progress report.
                    dblDeepest = Math.Max(dblDeepest, oGrain.BurnDepth);
                }

                // Throat diameter change: a fixed erosion rate, plus erosion in proportion to Pc (in/s/psi) and slag
                // deposit in inverse proportion to it (in·psi/s); those two are rates of the throat wall, so the
                // diameter changes by twice them. The throat never closes past zero.
                double dblDiameterRate = mdblNozzleErosionRate + 2.0 * (mdblNozzleErosionCoeff * dblPressure - (dblPressure > 0 ? mdblNozzleSlagCoeff / dblPressure : 0));
                // Example: an erosion coefficient of 1e-5 at 500 psi, with no fixed rate or slag,
                // gives 0.01 per second, 0.0001 per 0.01 s step.
                if (dblDiameterRate != 0)
                {
                    // The clamp keeps the eroded diameter at or above zero.
                    mdblNozzleErosion = Math.Max(mdblNozzleErosion + dblDiameterRate * Step, -mdblNozzleDia);
                }

                if (oProgress != null && dblMaxWeb > 0)
                {
                    // Progress climbs from 90 to 99 with the deepest burn over the largest web and
                    // is reported only when the whole percent changes.
                    int iPercent = 90 + (int)(9 * Math.Min(1.0, dblDeepest / dblMaxWeb));
                    if (iPercent != iLastPercent)
                    {
                        iLastPercent = iPercent;
                        oProgress.Report(iPercent);
                    }
                }
            }

            // Tail-off: with no propellant left the chamber gas blows down through the throat. For gas at the flame
            // temperature, dP/dt = -P·At·c*·Γ²/V (c* in in/s), so the pressure decays with τ = V / (At·12·c*·Γ²).
            if (!bCutOff)
            {
                // Free volume at burn-out, with the grains at their final depths.
                double dblVolume = CoreVolume;
                double dblThroat = GetEffectiveThroatArea();
                // Γ² for the blow-down.
                double dblBigGammaSquared = mdblGamma * Math.Pow(2.0 / (mdblGamma + 1.0), (mdblGamma + 1.0) / (mdblGamma - 1.0));
                // Example: V 20, At 0.196, c* 4900 and γ 1.2 (Γ² 0.421) give τ = 20/4847 ≈ 0.0041
                // s, so each 0.01 s step divides the pressure by about 11.
                double dblTau = dblVolume / (dblThroat * InchesPerFoot * CStar * dblBigGammaSquared);
                // No volume or a zero throat gives no usable τ and no tail-off rows.
                if (dblTau > 0 && !double.IsInfinity(dblTau))
                {
                    // One decay factor per Step, since τ stays fixed during the blow-down.
                    double dblDecay = Math.Exp(-Step / dblTau);
                    // Bounded by the maximum burn time, without failing the run.
                    while ((lIndex + 1) * Step <= MaxBurnTimeSeconds)
                    {
                        ct.ThrowIfCancellationRequested();
                        double dblNewPressure = dblPressure * dblDecay;
                        // Ends once the nozzle no longer runs choked, or thrust is gone or below the cut-off.
                        if (dblNewPressure <= AmbientPressure)
                        {
                            break;
                        }

                        double dblCf = ThrustCoefAt(dblNewPressure);
                        double dblUnclampedThrust = dblCf * dblNewPressure * mdblNozzleThroatArea;
                        if (dblUnclampedThrust <= 0 || (ThrustEndFraction > 0 && dblUnclampedThrust < ThrustEndFraction * msglThrustMax))
                        {
                            break;
                        }

                        dblPressure = dblNewPressure;
                        lIndex++;
                        // Tail-off rows have Kn and surface 0, no port flux, and mass flow from
                        // Pc·At·G_C/c*.
                        Record(0, 0, dblPressure, dblUnclampedThrust, dblCf, dblPressure * dblThroat * Constants.G_C / CStar, 0, dblNoFlux);
                    }
                }
            }

            // Burn time runs to the last recorded row, tail-off included.
            msglBurnTime = (float)(lIndex * Step);
            mdblCf = dblCfAtMeop;

            // Test data that runs on past the simulated burn gets rows of its own.
            if (oTest != null)
            {
                // Test-only rows keep zero simulated values, and their list entries are 0, so the
                // ramp correction leaves them at 0.
                while ((lIndex + 1) * Step <= oTest.EndTime && (lIndex + 1) * Step <= MaxBurnTimeSeconds)
                {
                    lIndex++;
                    EnsureCapacity(lIndex);
                    mvaData[Constants.DATA_TIME, lIndex] = lIndex * Step;
                    FillTestRow(lIndex, lIndex * Step);
                    colUnclampedThrust.Add(0);
                    colExitArea.Add(0);
                }
            }

            // The table ends three rows past the last sample, rows holding only their time, so readers looking
            // for the end of thrust find a zero.
            mlLastDataIndex = lIndex;
            // Resizes to exactly the used rows plus three padding rows, which may shrink the
            // table.
            mvaData = GrowDim2(mvaData, (int)lIndex + 3);
            mvaMassFlux = GrowDim2(mvaMassFlux, (int)lIndex + 3);
            // The padding rows get only their time; every other field stays 0.
            for (long lRow = lIndex + 1; lRow <= lIndex + 3; lRow++)
            {
                mvaData[Constants.DATA_TIME, lRow] = lRow * Step;
            }

            // Runs after the padding, using the lists collected in Record.
            ApplyAmbientAltitudeRamp(colUnclampedThrust.ToArray(), colExitArea.ToArray());

            if (oTest != null)
            {
                msglImpulse_Test = 0;
                // Test impulse by the same rectangle rule over every row up to the last data row.
                for (long lRow = 1; lRow <= mlLastDataIndex; lRow++)
                {
                    msglImpulse_Test = msglImpulse_Test + mvaData[Constants.DATA_THRUST_TEST, lRow] * Step;
                }
            }

            return true;
        }

        /// <summary>
        /// Sliced burn at one step: the burning surface of every slice at its own depth, with the rates
        /// GetSlicedChamberPressure left in the slices. Returns the total burning surface; fills each grain's peak
        /// port mass flux and the mass flow, and raises the peak erosive augmentation.
        /// </summary>
        private double EvaluateSlices(double dblPressure, double[] dblGrainFlux, out double dblMassFlow)
        {
            double dblArea = 0;
            double dblFlow = 0;
            dblMassFlow = 0;
            for (int iGrain = 0; iGrain < mcolGrains.Count; iGrain++)
            {
                Grain oGrain = mcolGrains[iGrain];
                // Slice count taken from the grain's existing slices, which DoPelteTix set up.
                int iSlices = oGrain.Slices.Depths.Length;
                // Base rate at this step's pressure, for the end faces and the augmentation ratio.
                double dblBaseRate = oGrain.GetBallisticA(dblPressure) * Math.Pow(dblPressure, oGrain.GetBallisticN(dblPressure));
                double dblDensity = oGrain.Density;
                double dblGrainFluxPeak = 0;
                for (int iSlice = 0; iSlice < iSlices; iSlice++)
                {
                    Grain.SliceSection oSection = oGrain.EvaluateSlice(oGrain.Slices.Depths[iSlice], iSlice, iSlices);
                    // Resets the running flow that feeds the flux, while the total mass flow keeps
                    // counting.
                    if (oSection.Blocked)
                    {
                        // as in GetSlicedChamberPressure, a blocked slice restarts the flow downstream of it
                        dblFlow = 0;
                    }

                    // Rates left by the last pass of GetSlicedChamberPressure.
                    double dblRate = oGrain.Slices.Rates[iSlice];
                    double dblSliceFlow = (oSection.RadialArea * dblRate + oSection.AxialArea * dblBaseRate) * dblDensity;
                    // Geometric area with no erosive scaling, unlike the effective area behind
                    // KnEff.
                    dblArea = dblArea + oSection.RadialArea + oSection.AxialArea;
                    dblFlow = dblFlow + dblSliceFlow;
                    dblMassFlow = dblMassFlow + dblSliceFlow;
                    if (oSection.PortArea > 0)
                    {
                        // Here the flux includes this slice's own flow, and the running flow
                        // carries over from earlier grains.
                        dblGrainFluxPeak = Math.Max(dblGrainFluxPeak, dblFlow / oSection.PortArea);
                    }

                    if (oSection.RadialArea > 0 && dblBaseRate > 0)
                    {
                        // Only radial faces count toward the peak augmentation; end faces burn at
                        // the base rate.
                        mdblPeakErosiveAugmentation = Math.Max(mdblPeakErosiveAugmentation, dblRate / dblBaseRate - 1.0);
                    }
                }

                // Each grain reports its highest slice flux.
                dblGrainFlux[iGrain] = dblGrainFluxPeak;
            }

            return dblArea;
        }

        /// <summary>
        /// A test-data table read for the burn: time-sorted rows with a readable time and pressure, sampled by
        /// linear interpolation (zero outside the recorded span).
        /// </summary>
        private sealed class TestTrace
        {
            private readonly double[] mdblTime;
            private readonly double[] mdblPressure;
            private readonly double[] mdblThrust;

            private TestTrace(List<(double Time, double Pressure, double Thrust)> colRows)
            {
                // Three parallel arrays in time order, which the binary search in Sample needs.
                mdblTime = colRows.Select(r => r.Time).ToArray();
                mdblPressure = colRows.Select(r => r.Pressure).ToArray();
                mdblThrust = colRows.Select(r => r.Thrust).ToArray();
                // A table whose thrust is missing or all zero counts as pressure-only.
                HasThrust = mdblThrust.Any(f => f > 0);
            }

            /// <summary>
            /// True when the table holds measured thrust; otherwise thrust is derived from its pressure.
            /// </summary>
            public bool HasThrust { get; }

            /// <summary>
            /// After the sort the latest time is last.
            /// </summary>
            public double EndTime { get { return mdblTime[mdblTime.Length - 1]; } }

            /// <summary>
            /// Null when there is no table or it has fewer than two readable rows.
            /// </summary>
            public static TestTrace From(DataTable dtData)
            {
                // Time and Pressure columns are needed; Thrust is optional.
                if (dtData == null || !dtData.Columns.Contains("Time") || !dtData.Columns.Contains("Pressure"))
                {
                    return null;
                }

                bool bThrust = dtData.Columns.Contains("Thrust");
                var colRows = new List<(double Time, double Pressure, double Thrust)>();
                foreach (DataRow oRow in dtData.Rows)
                {
                    // Rows whose time or pressure cannot be read are skipped.
                    if (BurnRateDatum.TryReadCell(oRow["Time"], out double dblTime) && BurnRateDatum.TryReadCell(oRow["Pressure"], out double dblPressure))
                    {
                        double dblThrust = 0;
                        if (bThrust)
                        {
                            BurnRateDatum.TryReadCell(oRow["Thrust"], out dblThrust);
                        }

                        colRows.Add((dblTime, dblPressure, dblThrust));
                    }
                }

                // Interpolation needs at least two rows.
                if (colRows.Count < 2)
                {
                    return null;
                }

                // Sorted by time; the sort is not stable, so rows with equal times may end up in
                // any order.
                colRows.Sort((x, y) => x.Time.CompareTo(y.Time));
                return new TestTrace(colRows);
            }

            public void Sample(double dblTime, out double dblPressure, out double dblThrust)
            {
                dblPressure = 0;
                dblThrust = 0;
                // Outside the recorded span both values stay 0.
                if (dblTime < mdblTime[0] || dblTime > mdblTime[mdblTime.Length - 1])
                {
                    return;
                }

                // An exact match returns that row.
                int iUpper = Array.BinarySearch(mdblTime, dblTime);
                if (iUpper >= 0)
                {
                    dblPressure = mdblPressure[iUpper];
                    dblThrust = mdblThrust[iUpper];
                    return;
                }

                // The complement is the index of the first later time, so the sample lies strictly
                // between two different times and the division below is never by zero.
                iUpper = ~iUpper;
                int iLower = iUpper - 1;
                // Example: times 0, 0.5, 1.0 with pressures 0, 400, 300 sampled at 0.75 give a
                // fraction of 0.5 and a pressure of 350.
                double dblFraction = (dblTime - mdblTime[iLower]) / (mdblTime[iUpper] - mdblTime[iLower]);
                dblPressure = mdblPressure[iLower] + (mdblPressure[iUpper] - mdblPressure[iLower]) * dblFraction;
                dblThrust = mdblThrust[iLower] + (mdblThrust[iUpper] - mdblThrust[iLower]) * dblFraction;
            }
        }

        /// <summary>
        /// Runs each grain's erosion pre-pass. Grains with the same erosion signature are solved once and the others
        /// adopt that result; independent grains run in parallel where ErosionConcurrency allows.
        /// </summary>
        private void RunErosionPrecompute(IProgress<int> oProgress, CancellationToken ct)
        {
            var colToErode = new List<Grain>();
            var colToAdopt = new List<KeyValuePair<Grain, Grain>>();
            var bySignature = new Dictionary<Grain.ErosionSignature, Grain>();
            foreach (Grain oGrain in mcolGrains)
            {
                // Grains without a signature are always eroded on their own.
                if (oGrain.TryGetErosionSignature(out Grain.ErosionSignature signature))
                {
                    if (bySignature.TryGetValue(signature, out Grain representative))
                    {
                        colToAdopt.Add(new KeyValuePair<Grain, Grain>(oGrain, representative));
                        continue; // same signature: adopt the representative's result below
                    }
                    // The first grain with a signature becomes its representative and is eroded.
                    bySignature[signature] = oGrain;
                }

                colToErode.Add(oGrain);
            }

            // Overall progress is the mean of the per-grain percentages, mapped into 5..90.
            double[] dblPercentByGrain = new double[colToErode.Count];
            // Example: two grains reporting 50% and 100% give a mean of 75%, reported as 5 +
            // 0.75·85 = 68.
            object oProgressLock = new object();
            // With no progress sink the grains get no reporter.
            Func<int, IProgress<ProgressReport>> oMakeProgress = grainIndex => oProgress == null
                ? null
                : new SyncProgress<ProgressReport>(r =>
                {
                    // Workers report from their own threads, so the shared percentages and the
                    // combined report are updated under one lock.
                    lock (oProgressLock)
                    {
                        dblPercentByGrain[grainIndex] = Math.Min(Math.Max(r.Percent, 0), 100);
                        double dblSum = 0;
                        for (int i = 0; i < dblPercentByGrain.Length; i++) { dblSum += dblPercentByGrain[i]; }
                        oProgress.Report(5 + (int)((dblSum / dblPercentByGrain.Length / 100.0) * 85.0));
                    }
                });

            // A degree of 1 runs the grains one after another on this thread.
            int degree = ErosionConcurrency(colToErode);
            if (degree > 1)
            {
                // Rethrow the first worker exception itself rather than the AggregateException.
                var options = new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct };
                try
                {
                    // Cancellation through the options token or inside DoGrainErosion ends the
                    // loop early.
                    Parallel.For(0, colToErode.Count, options,
                    iGrain => colToErode[iGrain].DoGrainErosion(oMakeProgress(iGrain), ct));
                }
                catch (AggregateException oAggregate) when (oAggregate.InnerExceptions.Count > 0)
                {
                    // Rethrows the first inner exception with its original stack trace, so callers
                    // see the same exception type as on the serial path.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(oAggregate.InnerExceptions[0]).Throw();
                }
            }
            else
            {
                for (int iGrain = 0; iGrain < colToErode.Count; iGrain++)
                {
                    colToErode[iGrain].DoGrainErosion(oMakeProgress(iGrain), ct);
                }
            }

            foreach (KeyValuePair<Grain, Grain> oPair in colToAdopt)
            {
                // Adoption happens after every representative has finished eroding.
                oPair.Key.AdoptErosionFrom(oPair.Value);
            }
        }

        /// <summary>
        /// Degree of parallelism for the erosion pre-pass: at most four cores, limited by a memory budget (192 MB on
        /// 32-bit, 768 MB on 64-bit) for the largest grain's pixel estimate, and by the grain count. 1 runs serially.
        /// </summary>
        private static int ErosionConcurrency(List<Grain> colGrains)
        {
            // At most four workers, even on larger machines.
            int logical = Math.Min(Environment.ProcessorCount, 4);
            // One grain or one core runs serially.
            if (colGrains.Count < 2 || logical < 2)
            {
                return 1;
            }
            long dblPixelsMax = 0;
            foreach (Grain oGrain in colGrains)
            {
                if (oGrain.ErosionPixelEstimate > dblPixelsMax) { dblPixelsMax = oGrain.ErosionPixelEstimate; }
            }

            // No pixel estimate: serial.
            if (dblPixelsMax <= 0)
            {
                return 1;
            }
            // IntPtr.Size of 4 means a 32-bit process.
            long lMemoryBudget = ((IntPtr.Size == 4) ? 192L : 768L) * (1024L * 1024L);
            // Example: a 5,000,000-pixel grain needs 5,000,000·28 bytes, about 140 MB, per worker,
            // so a 768 MB budget allows 5; with four cores and three grains the result is 3.
            long lByMemory = Math.Max(1, lMemoryBudget / (dblPixelsMax * 28));
            return (int)Math.Min(logical, Math.Min(lByMemory, colGrains.Count));
        }

        public void GrainMoveUp(int iGrain)
        {
            // 1-based; moving the first grain up does nothing.
            if (mcolGrains.Count > 1 && iGrain > 1 && iGrain <= mcolGrains.Count)
            {
                Grain oTemp = mcolGrains[iGrain - 2];
                mcolGrains[iGrain - 2] = mcolGrains[iGrain - 1];
                mcolGrains[iGrain - 1] = oTemp;
            }
        }

        public void GrainMoveDown(int iGrain)
        {
            // 1-based; the last grain cannot move down.
            if (mcolGrains.Count > 1 && iGrain > 0 && iGrain < mcolGrains.Count) // Need [iGrain-1] index for swap
            {
                Grain oTemp = mcolGrains[iGrain - 1];
                mcolGrains[iGrain - 1] = mcolGrains[iGrain];
                mcolGrains[iGrain] = oTemp;
            }
        }

        /// <summary>
        /// Writes a custom grain shape as a Shape element: its name, the optional Design model, and one Contour per
        /// polyline (propellant outline first, then voids). Read back by ReadCustomShape.
        /// </summary>
        private static XmlElement WriteCustomShape(XmlDocument oXML, CustomGrainShape oShape, GrainShapeDesign oDesign)
        {
            XmlElement oShapeNode = oXML.CreateElement("Shape");
            // A grain without a shape gets an empty Shape element; reading it back gives a shape
            // with an empty name and no contours.
            if (oShape == null)
            {
                return oShapeNode;
            }

            oShapeNode.SetAttribute("Name", oShape.Name);

            // The parametric designer model, when present.
            if (oDesign != null)
            {
                XmlElement oDesignNode = oXML.CreateElement("Design");
                oDesignNode.InnerText = oDesign.Format();
                oShapeNode.AppendChild(oDesignNode);
            }

            foreach (ShapeContour oContour in oShape.Contours)
            {
                XmlElement oContourNode = oXML.CreateElement("Contour");
                // Role is written as the enum name; ReadCustomShape matches it ignoring case.
                oContourNode.SetAttribute("Role", oContour.Role.ToString());
                // Contours keep their order as written: propellant outline first, voids after.
                oContourNode.InnerText = oContour.FormatPoints();
                oShapeNode.AppendChild(oContourNode);
            }

            return oShapeNode;
        }

        /// <summary>
        /// Reads a revolved grain's profile from its first Profile child; null when there is none or it is blank.
        /// </summary>
        private static MeridionalOutline ReadRevolvedProfile(XmlElement oGrainElement)
        {
            // The first Profile element is the one used.
            foreach (XmlNode oNode in oGrainElement.ChildNodes)
            {
                if (oNode is XmlElement oProfileElement && oProfileElement.Name == "Profile")
                {
                    string profile = oProfileElement.InnerText;
                    // Blank profile text reads back as no profile.
                    if (string.IsNullOrWhiteSpace(profile))
                    {
                        return null;
                    }

                    return MeridionalOutline.ParseProfile(profile);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a grain's custom shape (name + <see cref="ShapeContour"/> polylines) from its Shape child. Returns null
        /// when the grain has no Shape child; throws <see cref="InvalidOperationException"/> on an unrecognized contour Role.
        /// </summary>
        private static CustomGrainShape ReadCustomShape(XmlElement oGrainElement, out GrainShapeDesign oDesign)
        {
            oDesign = null;
            foreach (XmlNode oNode in oGrainElement.ChildNodes)
            {
                // Only the first Shape child is read.
                if (!(oNode is XmlElement oShapeElement) || oShapeElement.Name != "Shape")
                {
                    continue;
                }

                List<ShapeContour> colContours = new List<ShapeContour>();
                foreach (XmlNode oChild in oShapeElement.ChildNodes)
                {
                    // The optional Design element carries the parametric designer model.
                    if (oChild is XmlElement oDesignElement && oDesignElement.Name == "Design")
                    {
                        // A later Design element replaces an earlier one.
                        oDesign = GrainShapeDesign.Parse(oDesignElement.InnerText);
                        continue;
                    }

                    // Other child elements are skipped.
                    if (!(oChild is XmlElement oContourElement) || oContourElement.Name != "Contour")
                    {
                        continue;
                    }

                    string sRole = oContourElement.GetAttribute("Role");
                    ContourRole eRole;
                    // Role names match ignoring case; anything else stops the load.
                    if (string.Equals(sRole, "Void", StringComparison.OrdinalIgnoreCase))
                    {
                        eRole = ContourRole.Void;
                    }
                    else if (string.Equals(sRole, "Propellant", StringComparison.OrdinalIgnoreCase))
                    {
                        eRole = ContourRole.Propellant;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Custom grain contour has an unrecognized Role '" + sRole + "' - expected 'Propellant' or 'Void'.");
                    }

                    colContours.Add(ShapeContour.ParsePoints(eRole, oContourElement.InnerText));
                }

                // A missing Name attribute gives an empty name.
                return new CustomGrainShape(oShapeElement.GetAttribute("Name"), colContours);
            }

            return null;
        }

        // Rounds a double to the nearest integer, rounding exact halves to even.
        private static int R(double d) => (int)Math.Round(d, MidpointRounding.ToEven);

        /// <summary>
        /// Progress reporter that invokes its handler synchronously on the reporting thread.
        /// </summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;

            public SyncProgress(Action<T> handler)
            {
                _handler = handler;
            }

            /// <summary>
            /// Unlike Progress&lt;T&gt;, no synchronization context is captured: the handler runs
            /// at once on the reporting thread, which is why RunErosionPrecompute locks inside it.
            /// </summary>
            public void Report(T value)
            {
                _handler(value);
            }
        }
    }
}
