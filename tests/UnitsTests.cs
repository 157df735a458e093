/*
 * Checks that results come out in the chosen output units and that ConvertUnits gives the expected
 * factors between pairs of force units. The sample runs are fitted once in lbf and once in N.
 * Loads, limits and lower limit factors in N must equal the lbf values times 4.4482216152605.
 */
using CalibrationCalcs;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class UnitsTests
{
    [Fact]
    public void ResultsComeInTheOutputUnits()
    {
        var inPounds = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce);
        var inNewtons = SampleRuns.Calibrate(SampleRuns.Runs(), Newtons);

        Assert.Equal(Newtons, inNewtons.ReducedData.Item2);
        // The first reduced load, 4000 lbf, is about 17792.9 N.
        Assert.Equal(17792.9, inNewtons.ReducedData.dataSets[0][0].load, 1);
        Assert.Equal(889644.3, inNewtons.MeanReadings.readings[10].Item1, 1);
        // The upper force range follows the 200000 lbf top load into newtons.
        Assert.Equal(889644.3, inNewtons.UpperForceRange, 1);
        Assert.Equal(inPounds.SpecificForceLLF * 4.4482216152605, inNewtons.SpecificForceLLF, 6);
        Assert.Equal(inPounds.FittedCurveClassALowerForceRanges[1].Item1!.Value * 4.4482216152605, inNewtons.FittedCurveClassALowerForceRanges[1].Item1!.Value, 4);
    }

    [Fact]
    public void ConvertUnitsGoesThroughNewtons()
    {
        // One short ton converts to 2000 lbf, one metric ton to 1000 kgf, one kN to 100 daN, and
        // one kgf to 1000 gf.
        Assert.Equal(4.4482216152605, ConvertUnits(1, PoundForce, Newtons), 12);
        Assert.Equal(2000, ConvertUnits(1, ShortTons, PoundForce), 6);
        Assert.Equal(1000, ConvertUnits(1, MetricTons, KilogramForce), 9);
        Assert.Equal(100, ConvertUnits(1, KiloNewtons, DekaNewtons), 12);
        Assert.Equal(1000, ConvertUnits(1, KilogramForce, GramForce), 9);
    }
}
