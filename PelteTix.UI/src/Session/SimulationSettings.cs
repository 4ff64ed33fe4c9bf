/*
 * Copies persisted AppSettings values into static settings of the core Grain, Motor and voxel
 * raster classes, converting percentages and megabytes along the way.
 */
using System;
using PelteTix.Core;
using CoreErosiveRateModel = PelteTix.Core.ErosiveRateModel;
using CoreGrain = PelteTix.Core.Grain;
using CoreMotor = PelteTix.Core.Motor;
using CoreTaperedFinocylRaster = PelteTix.Core.Voxel.TaperedFinocylRaster;

namespace PelteTix.UI.Session;

internal static class SimulationSettings
{
    public static void ApplyToCore(AppSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        CoreGrain.UseEroderForSA = settings.UseEroderForSurfaceArea;
        CoreMotor.UseSlicedBurn = settings.UseSlicedBurn;
        CoreMotor.BurnSlicesPerGrain = settings.BurnSlicesPerGrain;
        CoreMotor.Step = settings.SimulationStepSeconds;
        // A zero or negative cap leaves the core's current value in place.
        if (settings.MaxBurnTimeSeconds > 0) CoreMotor.MaxBurnTimeSeconds = settings.MaxBurnTimeSeconds;
        // Casting to long before multiplying keeps large MB values from overflowing int.
        CoreTaperedFinocylRaster.SimulationBudgetBytes = (long)settings.VoxelMemoryBudgetMB * 1024L * 1024L;
        // Reads the budget back from the raster in whole MB, so the setting holds what the
        // property now holds; 512 MB goes out as 536870912 bytes.
        settings.VoxelMemoryBudgetMB = (int)(CoreTaperedFinocylRaster.SimulationBudgetBytes / (1024L * 1024L));
        // An unknown or empty name falls back to LenoirRobillard.
        CoreMotor.ErosiveModel = Enum.TryParse<CoreErosiveRateModel>(settings.ErosiveModel, out var m)
            ? m
            : CoreErosiveRateModel.LenoirRobillard;
        // Percent to fraction: 1.0 becomes 0.01.
        CoreMotor.ThrustEndFraction = settings.ThrustCutoffPercent / 100.0;
    }
}
