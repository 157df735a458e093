/*
 * Checks the full set of results that the calibration class derives from three runs of readings.
 * The sample runs are the base case; other runs are built point by point, either with a reference
 * reading turned into a load or with readings worked out from each load. Each case then compares
 * the class's outputs with values recomputed from its other outputs, such as reduced data, mean
 * readings, fitted curves, deviations, standard deviations, lower force limits and recal dates.
 * Fixed numbers pin the sample results.
 */
using CalibrationCalcs;
using MathNet.Numerics;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class CalibrationTests
{
    /// <summary>
    /// Turns a reference reading into a load by scaling it by 1000 and keeping its units; 4.008
    /// above the reference zero becomes 4008.
    /// </summary>
    private static (double, LoadUnits) ToLoad((double, LoadUnits) input) => (input.Item1 * 1000, input.Item2);

    // Readings with a cubic term, 0.00001 apart from run to run, for the maximum order of fit.
    private static double Cubic(double load, int i, int run) => load == 0 ? 0 : 8.2e-6 * load + 2e-18 * Math.Pow(load, 3) + (run - 1) * 0.00001;

    /// <summary>
    /// The sample runs have eleven loaded points per run, so each fit uses 33 points.
    /// </summary>
    [Fact]
    public void AppliedLoadsGiveTheFullSetOfResults()
    {
        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce);
        // The zeros drop out of the reduced data and leave the eleven loaded points in the order
        // they were applied.
        double[] loads = { 4000, 20000, 40000, 60000, 80000, 100000, 120000, 140000, 160000, 180000, 200000 };

        Assert.Equal(PoundForce, calcs.ReducedData.Item2);
        Assert.All(calcs.ReducedData.dataSets, run => Assert.Equal(loads, run.Select(x => x.load), (a, b) => Math.Abs(a - b) < 1e-6));
        Assert.Equal(loads.Length, calcs.MeanReadings.readings.Count);
        // The mean reading at each load is the average of the three runs' reduced readings at that
        // index; index 10 is 200000.
        Assert.Equal(calcs.ReducedData.dataSets.Average(run => run[10].reading!.Value), calcs.MeanReadings.readings[10].reading, 12);

        // There are four fitted curves, and curve i has i + 2 coefficients, so the polynomial
        // orders run from 1 to 4.
        Assert.Equal(4, calcs.FittedCurveCoefficients.Count);
        for (int i = 0; i < 4; i++)
        {
            var coefficients = calcs.FittedCurveCoefficients[i].ACoefficients;
            Assert.Equal(i + 2, coefficients.Length);
            var (load, value) = calcs.FittedCurveValues[i].Item1[5];
            Assert.Equal(Polynomial.Evaluate(load, coefficients), value, 12);
            // A deviation is the run's reduced reading minus the fitted value at the same load,
            // here run 1 at 100000.
            var deviation = calcs.FittedCurveDeviations[i].Item1[1][5];
            Assert.Equal(calcs.ReducedData.dataSets[1][5].reading!.Value - value, deviation.Item2!.Value, 12);
            var sumOfSquares = calcs.FittedCurveDeviations[i].Item1.SelectMany(x => x).Sum(x => x.Item2!.Value * x.Item2!.Value);
            // The degrees of freedom are 33 points less the order less 1, which gives 31 for order
            // 1 and 28 for order 4.
            Assert.Equal(Math.Sqrt(sumOfSquares / (33 - (i + 1) - 1)), calcs.FittedCurveStandardDeviations[i], 12);
            // The lower limit factor turns the scatter in reading units into load units through
            // the load-to-reading ratio and widens it by 2.4.
            Assert.Equal(calcs.FittedCurveStandardDeviations[i] * 2.4 * calcs.OutputLoadToReadingRatio, calcs.FittedCurveLLFs[i], 9);
            // With no previous coefficients, the Class A limit is 400 times the lower limit factor
            // and Class AA is 2000 times. Both recal dates fall one year after the calibration
            // date.
            Assert.Equal((400 * calcs.FittedCurveLLFs[i], false), calcs.FittedCurveClassALowerForceRanges[i]);
            Assert.Equal((2000 * calcs.FittedCurveLLFs[i], false), calcs.FittedCurveClassAALowerForceRanges[i]);
            Assert.Equal(new DateOnly(2024, 8, 14), calcs.ClassARecalDates[i]);
            Assert.Equal(new DateOnly(2024, 8, 14), calcs.ClassAARecalDates[i]);
        }
        Assert.Equal(8.2281e-6, calcs.FittedCurveCoefficients[0].ACoefficients[1], 9);
        Assert.Equal(32.147, calcs.FittedCurveLLFs[1], 3);

        // For each of the eleven loads, this takes the spread between the highest and lowest run
        // reading and then averages the spreads.
        var meanRange = Enumerable.Range(0, 11).Average(i => calcs.ReducedData.dataSets.Max(x => x[i].reading!.Value) - calcs.ReducedData.dataSets.Min(x => x[i].reading!.Value));
        Assert.Equal(meanRange * 0.591, calcs.SpecificForceStandardDeviation, 12);
        // The readability of 0.00001 is added once to twice the standard deviation before the sum
        // is scaled to load units.
        Assert.Equal((2 * calcs.SpecificForceStandardDeviation + 0.00001) * calcs.OutputLoadToReadingRatio, calcs.SpecificForceLLF, 9);
        Assert.Equal(28.072, calcs.SpecificForceLLF, 3);

        // The ratio is the average over the mean points of load divided by reading, about 121337
        // lbf per unit of reading here.
        Assert.Equal(calcs.MeanReadings.readings.Average(x => x.Item1 / x.reading), calcs.OutputLoadToReadingRatio, 9);
        Assert.Equal(121336.8, calcs.OutputLoadToReadingRatio, 1);
        // The resolution is one readability step in load units, about 1.21 lbf.
        Assert.Equal(calcs.OutputLoadToReadingRatio * 0.00001, calcs.Resolution, 12);
        Assert.Equal(200000, calcs.UpperForceRange, 6);
        // These nearly linear sample readings support fits only up to order 2.
        Assert.Equal(2, calcs.MaximumOrderOfFit);
    }

    /// <summary>
    /// The reference readings carry a zero offset, a drift and a 0.2 % gain. The loads must come
    /// out 1.002 times the intended ones, and the readings are scaled back by the same factor.
    /// </summary>
    [Fact]
    public void ReferenceReadingsAreZeroCorrectedTurnedIntoLoadsAndReadingsScaledToTheIntendedLoad()
    {
        // The reference reads 0.5 at zero, drifts to 0.51 by the last zero and reads 0.2 % high; Method B
        // takes the drift out again, so each load is 1.002 times the intended load.
        var runs = SampleRuns.Readings.Select(readings => SampleRuns.Loads.Select((load, i) =>
        {
            // No drift is added before index 4. From there the drift grows from 0 at the 20000
            // point to 0.01 at the 200000 point (index 13), and the closing zero also reads 0.01
            // higher.
            double drift = i < 4 ? 0 : load == 0 ? 0.01 : 0.01 * (i - 4) / 9;
            double reference = (load == 0 ? 0.5 : 0.5 + 1.002 * load / 1000) + drift;
            return new RawDataPoint(reference, load, readings[i], load == 0 ? 23 : null, ToLoad, ToLoad,
                SampleRuns.NoUncertainty, SampleRuns.NoUncertainty, SampleRuns.NoTemperatureUncertainty);
        }).ToList()).ToList();

        // Both zero methods are Method B, and the output units match the input units, so no unit
        // conversion mixes in.
        var calcs = new ASTME74CalibrationCalcs("", InstrumentTypes.LoadCell, LoadDirections.Compression, Modes.Ascending,
            ZeroMethods.MethodB, ZeroMethods.MethodB, 0.00001, (runs, PoundForce), PoundForce, false,
            new DateOnly(2023, 8, 14), null, null, 0.00027, true, 23, (200000, PoundForce));

        for (int i = 0; i < SampleRuns.Loads.Length; i++)
        {
            Assert.Equal(1.002 * SampleRuns.Loads[i], calcs.RawLoadData.Item1[2][i].load!.Value, 6);
            // A loaded reading is divided by 1.002 to bring it to the intended load, while a zero
            // reading is divided by 1 and stays as it is.
            Assert.Equal(SampleRuns.Readings[2][i] / (SampleRuns.Loads[i] == 0 ? 1 : 1.002), calcs.LoadCorrectedData.Item1[2][i].reading!.Value, 12);
        }
        Assert.Equal(PoundForce, calcs.RawLoadData.Item2);
        // The instrument's own zero returns at -0.00019, which Method B adds back in full at the top load.
        Assert.Equal(Math.Round((1.64546 / 1.002 + 0.00019) / 0.00001) * 0.00001, calcs.ReducedData.dataSets[2][10].reading!.Value, 12);
        // The scaling and zeroing leave all four fitted curves in place.
        Assert.Equal(4, calcs.FittedCurveLLFs.Count);
    }

    [Fact]
    public void ReducedPointsPairTheLoadCorrectedReadingsWithTheIntendedLoad()
    {
        // The reference reads 0.2 % high; the instrument reads 0.0002 per kN of the load actually applied.
        double[] loads = { 0, 1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000, 10000, 0 };
        // Each reading is 0.0002 times the applied load of 1.002 × intended, rounded to 5 places.
        // Loaded points in runs 0 and 2 read 0.00001 below and above run 1.
        var runs = Enumerable.Range(0, 3).Select(run => loads.Select(load =>
            new RawDataPoint(1.002 * load / 1000, load, Math.Round(0.0002 * 1.002 * load + (load == 0 ? 0 : (run - 1) * 0.00001), 5), 20,
                ToLoad, ToLoad, SampleRuns.NoUncertainty, SampleRuns.NoUncertainty, SampleRuns.NoTemperatureUncertainty)).ToList()).ToList();

        var calcs = new ASTME74CalibrationCalcs("", InstrumentTypes.LoadCell, LoadDirections.Compression, Modes.Ascending,
            ZeroMethods.MethodA, ZeroMethods.MethodA, 0.00001, (runs, KiloNewtons), KiloNewtons, false,
            new DateOnly(2023, 8, 14), null, null, 0.00027, false, 20, (10000, KiloNewtons));

        // A reference reading of 5.01 becomes 5010 kN, which is 1.002 × 5000.
        Assert.Equal(5010, calcs.RawLoadData.Item1[0][5].load!.Value, 6);
        // The reduced points keep the intended loads with the opening and closing zeros removed.
        Assert.All(calcs.ReducedData.dataSets, run => Assert.Equal(loads[1..^1], run.Select(x => x.load), (a, b) => Math.Abs(a - b) < 1e-6));
        // Because the readings are scaled back to the intended load, the order-1 slope returns to
        // 0.0002 per kN.
        Assert.Equal(0.0002, calcs.FittedCurveCoefficients[0].ACoefficients[1], 8);
    }

    /// <summary>
    /// The same cubic readings give a maximum order of 5 in both lbf and N, with Method A as the
    /// zero method.
    /// </summary>
    [Fact]
    public void TheMaximumOrderOfFitDoesNotDependOnTheOutputUnits()
    {
        var runs = SampleRuns.Runs(SampleRuns.Loads, Cubic);

        Assert.Equal(5, SampleRuns.Calibrate(runs, PoundForce, zeroMethod: ZeroMethods.MethodA).MaximumOrderOfFit);
        Assert.Equal(5, SampleRuns.Calibrate(runs, Newtons, zeroMethod: ZeroMethods.MethodA).MaximumOrderOfFit);
    }

    /// <summary>
    /// Five loaded points per run give only five mean points, so the cubic data stop at a maximum
    /// order of 3.
    /// </summary>
    [Fact]
    public void RunsOfFiveLoadsTestOnlyTheOrdersTheirMeanPointsCanFit()
    {
        double[] loads = { 0, 40000, 80000, 120000, 160000, 200000, 0 };
        var runs = SampleRuns.Runs(loads, Cubic);

        Assert.Equal(3, SampleRuns.Calibrate(runs, PoundForce).MaximumOrderOfFit);
    }

    [Fact]
    public void TheLowerForceLimitsAreNoLowerThanTheSmallestLoadApplied()
    {
        // Readings proportional to the load scatter only through rounding to 5 places, which gives
        // a small lower limit factor.
        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(SampleRuns.Loads, (load, i, run) => 8.2e-6 * load), PoundForce);

        Assert.Equal(1.2195, calcs.FittedCurveLLFs[0], 4);
        // 400 × 1.2195 is about 488 and 2000 × 1.2195 is about 2439. Both are below the 4000
        // applied at the smallest load, so both limits are raised to 4000.
        Assert.Equal(4000, calcs.FittedCurveClassALowerForceRanges[0].Item1!.Value, 6);
        Assert.Equal(4000, calcs.FittedCurveClassAALowerForceRanges[0].Item1!.Value, 6);
    }
}
