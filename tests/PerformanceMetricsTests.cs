/*
 * Checks non-linearity, hysteresis and the static error band computed from the mean readings of
 * runs that go up and then come back down. Every run goes up through ten loads to 200000 and comes
 * back through four of them. A shifted set of return loads checks that a descending point must
 * match an ascending one.
 */
using CalibrationCalcs;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class PerformanceMetricsTests
{
    // The sample runs' loaded points up to 200000, then back down through 160000 … 40000 reading 0.0002
    // higher than on the way up, between zeros that read 0.
    private static List<List<RawDataPointWithLoads>> AscendingAndDescendingRuns(double descendingLoadOffset = 0) =>
        SampleRuns.Readings.Select(readings =>
        {
            // Each run opens and closes with a zero at 23 °C, so the fourteen loaded points sit
            // between them.
            var run = new List<RawDataPointWithLoads> { SampleRuns.Point(0, 0, 0, 23) };
            // Indices 4 to 13 of the sample loads are 20000 to 200000 in steps of 20000.
            for (int i = 4; i <= 13; i++) run.Add(SampleRuns.Point(SampleRuns.Loads[i], SampleRuns.Loads[i], readings[i], null));
            // These indices give the return loads 160000, 120000, 80000 and 40000.
            foreach (int i in new[] { 11, 9, 7, 5 })
            {
                // A non-zero offset moves the return loads away from every ascending load.
                double load = SampleRuns.Loads[i] + descendingLoadOffset;
                run.Add(SampleRuns.Point(load, load, readings[i] + 0.0002, null));
            }
            run.Add(SampleRuns.Point(0, 0, 0, 23));
            return run;
        }).ToList();

    [Fact]
    public void NonLinearityHysteresisAndStaticErrorBandComeFromTheMeanReadings()
    {
        var calcs = SampleRuns.Calibrate(AscendingAndDescendingRuns(), PoundForce, mode: Modes.AscendingAndDescending);
        var means = calcs.MeanReadings.readings;
        Assert.Equal(14, means.Count);
        // The tenth mean point (index 9) is the top load of 200000, and indices 10 to 13 are the
        // return points.
        var top = means[9];
        Assert.Equal(200000, top.Item1, 6);

        var nonLinearity = calcs.NonLinearity.Item1;
        // Non-linearity is the distance of a mean reading from the straight line through zero and
        // the top point, as a fraction of the top reading.
        Assert.Equal(Math.Abs(means[2].reading - means[2].Item1 * top.reading / top.Item1) / top.reading, nonLinearity[2].Item2!.Value, 15);
        Assert.All(nonLinearity.Skip(10), x => Assert.Null(x.Item2));

        var hysteresis = calcs.Hysteresis.Item1;
        Assert.All(hysteresis.Take(10), x => Assert.Null(x.Item2));
        Assert.Equal(160000, hysteresis[10].Item1, 6);
        // The return point at 160000 is compared with the ascending mean at index 7, which is also
        // 160000.
        Assert.Equal(Math.Abs(means[10].reading - means[7].reading) / top.reading, hysteresis[10].Item2!.Value, 12);
        // Each run reads 0.0002 higher on the way down, so the hysteresis at 40000 is 0.0002 over
        // the top reading.
        Assert.Equal(0.0002 / top.reading, hysteresis[13].Item2!.Value, 6);

        var band = calcs.SEB.Item1;
        // The band has an entry for the zero and each of the fourteen loaded points, and the zero
        // entry carries no value.
        Assert.Equal(15, band.Count);
        Assert.Equal((0, (double?)null), band[0]);
        Assert.Equal(band.Skip(1).Max(x => Math.Abs(x.Item2!.Value)), Math.Abs(calcs.MaxSEBPrecent!.Value), 12);
        // The band output is a whole number of readability steps.
        Assert.Equal(0, calcs.SEBOutput!.Value / 0.00001 - Math.Round(calcs.SEBOutput!.Value / 0.00001), 6);
        Assert.Equal(top.reading, calcs.SEBOutput!.Value, 2);
    }

    [Fact]
    public void ADescendingLoadWithoutItsAscendingPointIsRejected()
    {
        // With an offset of 10000 the return loads become 170000, 130000, 90000 and 50000, and
        // none of them was applied on the way up.
        var error = Assert.Throws<ArgumentException>(() =>
            SampleRuns.Calibrate(AscendingAndDescendingRuns(descendingLoadOffset: 10000), PoundForce, mode: Modes.AscendingAndDescending));
        Assert.Equal("Invalid Data, no matching ascending point.", error.Message);
    }
}
