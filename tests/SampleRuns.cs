using CalibrationCalcs;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

// The three sample runs of src/Program.cs, with zeros at 23 °C and loaded points without a temperature.
internal static class SampleRuns
{
    internal static readonly double[] Loads = { 0, 4000, 0, 0, 20000, 40000, 60000, 80000, 100000, 120000, 140000, 160000, 180000, 200000, 0 };
    internal static readonly double[][] Readings =
    {
        new[] { 0, 0.03303, 0.00009, 0, 0.16528, 0.33027, 0.49507, 0.65975, 0.8244, 0.9889, 1.15336, 1.31765, 1.48196, 1.64604, 0.00017 },
        new[] { 0, 0.03292, 0, 0, 0.16524, 0.33005, 0.49497, 0.65956, 0.82419, 0.98862, 1.15309, 1.31731, 1.48159, 1.6456, -0.00015 },
        new[] { 0, 0.03293, 0, 0, 0.16518, 0.32989, 0.49484, 0.65944, 0.82409, 0.98855, 1.15288, 1.31715, 1.4814, 1.64546, -0.00019 }
    };

    internal static (double, LoadUnits) NoUncertainty((double, LoadUnits) input) => (0, input.Item2);
    internal static (double, LoadUnits) NoTemperatureUncertainty((double, TempUnits) input) => (0, PoundForce);

    internal static RawDataPointWithLoads Point(double? load, double intendedLoad, double? reading, double? temperatureC) =>
        new(load, intendedLoad, reading, temperatureC, NoUncertainty, NoUncertainty, NoTemperatureUncertainty);

    internal static List<List<RawDataPointWithLoads>> Runs() =>
        Readings.Select(run => Loads.Select((load, i) => Point(load, load, run[i], load == 0 ? 23 : null)).ToList()).ToList();

    // Three runs of the given loads, each reading worked out from the load, its index and the run (0, 1, 2) and
    // rounded to the readability.
    internal static List<List<RawDataPointWithLoads>> Runs(double[] loads, Func<double, int, int, double> reading) =>
        Enumerable.Range(0, 3).Select(run => loads.Select((load, i) => Point(load, load, Math.Round(reading(load, i, run), 5), load == 0 ? 23 : null)).ToList()).ToList();

    // The program's calibration, with the output units, previous coefficients, requested date and readability to vary.
    internal static ASTME74CalibrationCalcs Calibrate(List<List<RawDataPointWithLoads>> runs, ForceUnits outputUnits,
        (CalibrationCoefficients, DateOnly)? previousCoefficients = null, DateOnly? requestedRecalDate = null,
        ZeroMethods zeroMethod = ZeroMethods.MethodB, Modes mode = Modes.Ascending, double readability = 0.00001) =>
        new("", InstrumentTypes.LoadCell, LoadDirections.Compression, mode, zeroMethod, readability, (runs, PoundForce),
            outputUnits, false, new DateOnly(2023, 8, 14), requestedRecalDate, previousCoefficients, 0.00027, true, 23,
            (200000, PoundForce));
}
