/*
 * Builds three calibration runs of raw readings, pairs them with PoundForce, and times the
 * construction of an ASTME74CalibrationCalcs over them. It then prints the load of every point in
 * the reduced data sets, followed by the elapsed construction time, and waits for Enter. Each raw
 * point carries three delegates that the calculation can call to get force, electrical and
 * temperature uncertainty. The four static helpers at the end supply those delegates.
 */
using System.Diagnostics;
using CalibrationCalcs;
using static CalibrationCalcs.CalibrationCalcs;
class Program
{
    static void Main(string[] args)
    {
        // Each inner list is one run, and all three share the same layout. A run starts with zero,
        // 4000 and zero points that use ProportionalForceUncertainty. Then it steps from zero up to
        // 200000 in 20000 increments using FixedForceUncertainty, and ends with a return to zero.
        // Only the zero points carry a temperature of 23; the loaded points pass null.
        List<List<RawDataPointWithLoads>> reps = new List<List<RawDataPointWithLoads>>();

        // First run; its readings rise steadily with load, from 0.16528 at 20000 up to 1.64604 at
        // 200000. It ends with a small residual of 0.00017 at the closing zero.
        reps.Add(new List<RawDataPointWithLoads>
        {
            new(0, 0, 0, 23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(4000, 4000, 0.03303, null, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0.00009,23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(20000,20000,0.16528,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(40000,40000,0.33027,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(60000,60000,0.49507,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(80000,80000,0.65975,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(100000,100000,0.8244,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(120000,120000,0.9889,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(140000,140000,1.15336,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(160000,160000,1.31765,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(180000,180000,1.48196,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(200000,200000,1.64604,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0.00017,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty)
        });
        // Second run, with the same loads and delegates as the first; only the readings differ,
        // including a negative closing zero of -0.00015 and a third-point zero of exactly 0.
        reps.Add(new List<RawDataPointWithLoads>
        {
            new(0, 0, 0, 23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(4000, 4000, 0.03292, null, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0,23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(20000,20000,0.16524,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(40000,40000,0.33005,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(60000,60000,0.49497,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(80000,80000,0.65956,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(100000,100000,0.82419,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(120000,120000,0.98862,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(140000,140000,1.15309,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(160000,160000,1.31731,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(180000,180000,1.48159,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(200000,200000,1.6456,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,-0.00015,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty)
        });
        // Third run, again the same layout; its closing zero reads -0.00019.
        reps.Add(new List<RawDataPointWithLoads>
        {
            new(0, 0, 0, 23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(4000, 4000, 0.03293, null, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0,23, ProportionalForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,0,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(20000,20000,0.16518,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(40000,40000,0.32989,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(60000,60000,0.49484,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(80000,80000,0.65944,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(100000,100000,0.82409,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(120000,120000,0.98855,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(140000,140000,1.15288,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(160000,160000,1.31715,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(180000,180000,1.4814,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(200000,200000,1.64546,null, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty),
            new(0,0,-0.00019,23, FixedForceUncertainty, NoElectricalUncertainty, NoTemperatureUncertainty)
        });

        // The tuple's first element takes the name reps from the variable, which is why the
        // capacity expression reads reps_with_units.reps. The unit is read back through Item2.
        var reps_with_units = (reps, PoundForce);
        // Only the constructor on the next line falls between Start and Stop.
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        // The stopwatch brackets only this constructor, so the printed time covers just the work
        // the constructor does. capacity is the largest intended load of the first run,
        // 200000, paired with the runs' unit.
        var testCalcs = new ASTME74CalibrationCalcs("", InstrumentTypes.LoadCell, LoadDirections.Compression, Modes.Ascending, ZeroMethods.MethodB, 0.00001, reps_with_units, PoundForce, false, new DateOnly(2023, 8, 14), new DateOnly(2024, 8, 14), null, 0.00027, true, compensationTemperatureC: 23, capacity: (reps_with_units.reps[0].Select(x => x.intendedLoad).Max(), reps_with_units.Item2));
        stopwatch.Stop();

        // Reading ReducedData happens after the stopwatch has stopped, so any work done by that
        // property's getter is not in the printed time.
        var outputs = testCalcs.ReducedData;

        // dataSets is walked as a nested sequence: the outer loop takes one set at a time and the
        // inner loop takes each point in it.
        foreach (var rep in outputs.dataSets)
        {
            foreach (var d in rep)
            {
                // Prints one load per line and no labels, so sets are told apart only by their
                // order in the output.
                Console.WriteLine(d.load);
            }
        }
        // Printed after every load, using the TimeSpan's default text format.
        Console.WriteLine(stopwatch.Elapsed.ToString());
        // Holds the console open until the user presses Enter.
        Console.ReadLine();
    }

    /// <summary>
    /// Force uncertainty that scales with the value and keeps the input's unit. For example, 4000
    /// gives 4000 × 0.00002 = 0.08.
    /// </summary>
    internal static (double, LoadUnits) ProportionalForceUncertainty((double, LoadUnits) input)
    {
        return (input.Item1 * 0.00002, input.Item2);
    }

    /// <summary>
    /// Force uncertainty that ignores the input's magnitude. It returns the same 14 PoundForce
    /// every time, expressed in the input's unit, so that unit is passed to ConvertUnits as the
    /// target.
    /// </summary>
    internal static (double, LoadUnits) FixedForceUncertainty((double, LoadUnits) input)
    {
        return (ConvertUnits(14, PoundForce, input.Item2), input.Item2);
    }

    /// <summary>
    /// Always returns zero, whatever the temperature or its unit. The zero is tagged PoundForce,
    /// because the return type is a load unit even though the input is a temperature.
    /// </summary>
    internal static (double, LoadUnits) NoTemperatureUncertainty((double, TempUnits) input)
    {
        return (0, PoundForce);
    }

    /// <summary>
    /// Always returns zero tagged PoundForce, even when the input is in another load unit; the
    /// input is never read.
    /// </summary>
    internal static (double, LoadUnits) NoElectricalUncertainty((double, LoadUnits) input)
    {
        return (0, PoundForce);
    }
}
