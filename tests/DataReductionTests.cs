using CalibrationCalcs;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class DataReductionTests
{
    private static double Rounded(double reading) => Math.Round(reading / 0.00001) * 0.00001;

    [Fact]
    public void ZeroMethodsTemperatureCompensationAndRoundingReduceTheReadings()
    {
        // The first run's last zero is at 25 °C: the points before it take temperatures between 23 °C and 25 °C.
        var runs = SampleRuns.Runs();
        runs[0][14] = runs[0][14] with { temperatureC = 25 };
        double topTemperature = 23 + 2.0 * 10 / 11;
        double factor = 1 / (1 - (23 - topTemperature) * 0.00027);

        var methodA = SampleRuns.Calibrate(runs, PoundForce, zeroMethod: ZeroMethods.MethodA).ReducedData.dataSets[0];
        var methodB = SampleRuns.Calibrate(runs, PoundForce, zeroMethod: ZeroMethods.MethodB).ReducedData.dataSets[0];

        // Method A measures from the last zero; Method B also takes the whole drift of the zero that
        // follows (0.00017) from the last point before it, measured from the re-zero before 20000.
        Assert.Equal(Rounded(1.64604 * factor), methodA[10].reading!.Value, 12);
        Assert.Equal(Rounded((1.64604 - 0.00017) * factor), methodB[10].reading!.Value, 12);
        // A lone point between two zeros takes half of their drift (0.00009): 0.032985 rounds to even.
        Assert.Equal(0.03303, methodA[0].reading!.Value, 12);
        Assert.Equal(0.03298, methodB[0].reading!.Value, 12);
    }

    [Fact]
    public void MethodBSpreadsNoDriftBetweenZerosThatReadTheSame()
    {
        // The zero moves from 0 to 0.0001 before the first load and then holds, so each run's zeros read 0, 0.0001, 0.0001.
        double[] loads = { 0, 20000, 0, 40000, 60000, 80000, 100000, 120000, 140000, 160000, 180000, 200000, 0 };
        var runs = SampleRuns.Runs(loads, (load, i, run) => i == 0 ? 0 : 8.2e-6 * load + 0.0001 + (load == 0 ? 0 : (run - 1) * 0.00001));

        var methodA = SampleRuns.Calibrate(runs, PoundForce, zeroMethod: ZeroMethods.MethodA).ReducedData.dataSets[0];
        var methodB = SampleRuns.Calibrate(runs, PoundForce, zeroMethod: ZeroMethods.MethodB).ReducedData.dataSets[0];

        Assert.Equal(200000, methodB[9].load, 6);
        Assert.Equal(1.63999, methodA[9].reading!.Value, 12);
        Assert.Equal(methodA[9].reading!.Value, methodB[9].reading!.Value, 12);
    }

    [Fact]
    public void AReadabilityOf0LeavesTheReadingsTheBandAndTheDriftUnrounded()
    {
        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, RecalibrationTests.Previous, readability: 0);

        Assert.Equal(0.032985, calcs.ReducedData.dataSets[0][0].reading!.Value, 12);
        Assert.Equal(1.6467148, calcs.SEBOutput!.Value, 7);
        // The drift at 0.00001 readability gives 2023-12-20.
        Assert.Equal(new DateOnly(2023, 12, 16), calcs.ClassARecalDates[1]);
    }
}
