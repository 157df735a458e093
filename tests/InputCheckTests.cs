/*
 * Checks that malformed runs make the calibration constructor throw an ArgumentException with an
 * exact message. Each case changes one part of the sample runs: run length, intended load, a
 * missing reading, or the opening zero. A separate case builds runs with reference readings in
 * which one point has a load but no instrument reading.
 */
using CalibrationCalcs;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class InputCheckTests
{
    /// <summary>
    /// Builds fresh sample runs, applies one change to them and expects the calibration to reject
    /// them with exactly the given message.
    /// </summary>
    private static void AssertRejected(string message, Action<List<List<RawDataPointWithLoads>>> change)
    {
        var runs = SampleRuns.Runs();
        change(runs);
        var error = Assert.Throws<ArgumentException>(() => SampleRuns.Calibrate(runs, PoundForce));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void InvalidRunsAreRejectedWithTheirReason()
    {
        // Removing the closing zero of run 1 leaves it with 14 points against 15 in the other
        // runs.
        AssertRejected("Invalid Data.  All runs must be the same length", runs => runs[1].RemoveAt(14));
        AssertRejected("Invalid Data, each point must have the same intended load across all runs",
            runs => runs[2][5] = runs[2][5] with { intendedLoad = 45000 });
        AssertRejected("Invalid data.  All points must have readings for ASTM cal", runs => runs[0][6] = runs[0][6] with { reading = null });
        // Removing the first point of every run keeps the lengths equal but makes each run open
        // with 4000 instead of a zero.
        AssertRejected("Invalid data.  Run does not start with 0", runs => runs.ForEach(run => run.RemoveAt(0)));
    }

    [Fact]
    public void AReferenceReadingWithoutAReadingIsRejected()
    {
        // Passes the reference reading through unchanged as the load.
        static (double, LoadUnits) Same((double, LoadUnits) input) => input;
        // Every point at 100000 keeps its load but loses its reading.
        var runs = SampleRuns.Runs().Select(run => run.Select(x => new RawDataPoint(x.load, x.intendedLoad, x.intendedLoad == 100000 ? null : x.reading,
            x.temperatureC, Same, Same, x.GetForceUncertainty, x.GetElectricalUncertainty, x.GetTemperatureUncertainty)).ToList()).ToList();

        var error = Assert.Throws<ArgumentException>(() => new ASTME74CalibrationCalcs("", InstrumentTypes.LoadCell, LoadDirections.Compression,
            Modes.Ascending, ZeroMethods.MethodB, ZeroMethods.MethodA, 0.00001, (runs, PoundForce), PoundForce, false,
            new DateOnly(2023, 8, 14), null, null, 0.00027, true, 23, (200000, PoundForce)));
        Assert.Equal("Invalid data.  All points must have readings for ASTM cal", error.Message);
    }
}
