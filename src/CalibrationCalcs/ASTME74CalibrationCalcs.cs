/*
 * Builds on the base calibration calculations to produce, for each fitted curve order and for the
 * specific-force data, a standard deviation and an LLF. It also derives class A and AA lower force
 * ranges, recalibration dates, and a maximum allowed order of fit. Either constructor stores its
 * inputs, checks that every run is as long as the first and that no point with a reference reading
 * lacks a reading, then calls PerformCalculations. That method runs the steps in a fixed order
 * because each step reads fields the one before fills: deviations feed standard deviations, which
 * feed LLFs, which feed ranges and dates, and the UpperForceRange set there feeds the order-of-fit
 * check. Result lists are only appended to, so entry k belongs to fit order k+1.
 */
namespace CalibrationCalcs;

public class ASTME74CalibrationCalcs : CalibrationCalcs
{
    /// <summary>
    /// Range-based estimate taken across repeated runs of ReducedData, not from curve deviations.
    /// </summary>
    public double SpecificForceStandardDeviation;
    public List<double> FittedCurveStandardDeviations = new List<double>(5);
    public double SpecificForceLLF;
    public List<double> FittedCurveLLFs = new List<double>(5);
    /// <summary>
    /// Each entry pairs a lower force limit with a flag that is set when a requested recalibration
    /// date was handled; the limit is null when that date cannot be met at any range.
    /// </summary>
    public List<ValueTuple<double?, bool>> FittedCurveClassALowerForceRanges = new List<ValueTuple<double?, bool>>(5);
    public List<ValueTuple<double?, bool>> FittedCurveClassAALowerForceRanges = new List<ValueTuple<double?, bool>>(5);
    /// <summary>
    /// Null where a requested recalibration date cannot be met.
    /// </summary>
    public List<DateOnly?> ClassARecalDates = new List<DateOnly?>(5);
    public List<DateOnly?> ClassAARecalDates = new List<DateOnly?>(5);

    public double UpperForceRange;
    
    public int MaximumOrderOfFit;

    // class A parameters
    private static double ClassAStability = 0.0016;
    private static double ClassAAStability = 0.00032;
    private DateOnly? RequestedRecalDate;
    private DateOnly CurrentCalDate;
    /// <summary>
    /// When present, recalibration dates come from drift against these coefficients, and the date
    /// stored with them starts the elapsed interval.
    /// </summary>
    public (CalibrationCalcs.CalibrationCoefficients Coefs, DateOnly RecalDate)? PreviousCoefficients;

    protected ASTME74CalibrationCalcs(){}

    public ASTME74CalibrationCalcs(string serialNumber, InstrumentTypes instrumentType, LoadDirections loadDirection,
        Modes mode, ZeroMethods zeroMethod, double readability,
        (List<List<RawDataPointWithLoads>> rawData, ForceUnits units) data, ForceUnits outputUnits,
        bool forceCurveThroughZero, DateOnly currentCalDate, DateOnly? requestedRecalDate,
        (CalibrationCalcs.CalibrationCoefficients, DateOnly)? previousCoefficients, double thermalCoefficient,
        bool temperatureCompensation, double compensationTemperatureC, (double load, ForceUnits units) capacity)
    {
        SerialNumber = serialNumber;
        InstrumentType = instrumentType;
        LoadDirection = loadDirection;
        Mode = mode;
        ZeroMethod = zeroMethod;
        // This overload has no reference zero method parameter, so method A is used.
        ReferenceZeroMethod = ZeroMethods.MethodA;
        Readability = readability;
        // Each point is rebuilt as a RawDataPoint with the identity KeepUnits for both unit
        // conversions, so loads stay in the units they arrived in.
        RawData = (data.rawData.Select(x => x.Select(y => new RawDataPoint(y.load, y.intendedLoad, y.reading, y.temperatureC, KeepUnits, KeepUnits, y.GetForceUncertainty, y.GetElectricalUncertainty, y.GetTemperatureUncertainty)).ToList()).ToList(), data.units);
        OutputUnits = outputUnits;
        RequestedRecalDate = requestedRecalDate;
        PreviousCoefficients = previousCoefficients;
        CurrentCalDate = currentCalDate;
        ThermalCoefficient = thermalCoefficient;
        TemperatureCompensation = temperatureCompensation;
        ForceCurveThroughZero = forceCurveThroughZero;
        CompensationTemperatureC = compensationTemperatureC;
        Capacity = (capacity.load, capacity.units);

        // Later steps compare runs by point index, so every run must match the first run's length;
        // an empty list of runs passes unchecked.
        foreach (var sample in RawData.rawData)
        {
            if(sample.Count!=RawData.rawData[0].Count) throw new ArgumentException("Invalid Data.  All runs must be the same length");
            foreach (var point in sample)
            {
                if(point.referenceReading != null && point.reading == null) throw new ArgumentException("Invalid data.  All points must have readings for ASTM cal");
            }
        }
        
        PerformCalculations();
    }

    public ASTME74CalibrationCalcs(string serialNumber, InstrumentTypes instrumentType, LoadDirections loadDirection,
        Modes mode, ZeroMethods zeroMethod, ZeroMethods referenceZeroMethod, double readability,
        (List<List<RawDataPoint>> rawData, ForceUnits units) data, ForceUnits outputUnits,
        bool forceCurveThroughZero, DateOnly currentCalDate, DateOnly? requestedRecalDate,
        (CalibrationCalcs.CalibrationCoefficients, DateOnly)? previousCoefficients, double thermalCoefficient,
        bool temperatureCompensation, double compensationTemperatureC, (double load, ForceUnits units) capacity)
    {
        SerialNumber = serialNumber;
        InstrumentType = instrumentType;
        LoadDirection = loadDirection;
        Mode = mode;
        ZeroMethod = zeroMethod;
        ReferenceZeroMethod = referenceZeroMethod;
        Readability = readability;
        RawData = (data.rawData, data.units);
        OutputUnits = outputUnits;
        RequestedRecalDate = requestedRecalDate;
        PreviousCoefficients = previousCoefficients;
        CurrentCalDate = currentCalDate;
        ThermalCoefficient = thermalCoefficient;
        TemperatureCompensation = temperatureCompensation;
        ForceCurveThroughZero = forceCurveThroughZero;
        CompensationTemperatureC = compensationTemperatureC;
        Capacity = (capacity.load, capacity.units);
        
        // Same checks as the other overload, made on the input list itself.
        foreach (var sample in data.rawData)
        {
            if(sample.Count!=data.rawData[0].Count) throw new ArgumentException("Invalid Data.  All runs must be the same length");
            foreach (var point in sample)
            {
                if (point.referenceReading != null && point.reading == null)
                    throw new ArgumentException("Invalid data.  All points must have readings for ASTM cal");
            }
        }
        
        PerformCalculations();
    }

    protected void PerformCalculations()
    {
        PerformBasicCalculations(false);
        CalculateAllStandardDeviations();
        CalculateAllLLFs();
        CalculateAllRecalDatesAndForceRanges();
        MaximumOrderOfFit = CalculateMaximumOrderOfFit(ReducedData, UpperForceRange, Resolution);
    }

    protected void CalculateAllStandardDeviations()
    {
        // i is the fit order, so it sets the degrees of freedom used for that curve.
        for (int i = 1; i <= FittedCurveDeviations.Count; i++)
        {
            FittedCurveStandardDeviations.Add(CalculateStandardDeviation(FittedCurveDeviations[i-1], i));
        }

        SpecificForceStandardDeviation = CalculateStandardDeviation(ReducedData);
    }

    protected void CalculateAllLLFs()
    {
        for (int i = 1; i <= FittedCurveDeviations.Count; i++)
        {
            FittedCurveLLFs.Add(CalculateLLF(FittedCurveStandardDeviations[i-1], Readability, OutputLoadToReadingRatio,
                false));
        }

        // The specific-force LLF adds the readability to twice the deviation, while fitted curves
        // use 2.4 times the deviation.
        SpecificForceLLF = CalculateLLF(SpecificForceStandardDeviation, Readability, OutputLoadToReadingRatio, true);
    }

    protected void CalculateAllRecalDatesAndForceRanges()
    {
        // Set here because CalculateMaximumOrderOfFit reads it in the next step.
        UpperForceRange = ConvertUnits(Capacity.capacity, Capacity.LoadUnits, OutputUnits);
        for (int i = 1; i <= FittedCurveDeviations.Count; i++)
        {
            // The minimum mean load is passed as the smallest applied force.
            var retVal = CalculateRecalDatesAndForceRanges(FittedCurveLLFs[i-1], Readability, OutputLoadToReadingRatio, MeanReadings.readings.Select(x=>x.Item1).Min(),FittedCurveValues[i-1], CurrentCalDate,RequestedRecalDate,PreviousCoefficients);
            FittedCurveClassALowerForceRanges.Add(retVal.classALowerForceRange);
            FittedCurveClassAALowerForceRanges.Add(retVal.classAALowerForceRange);
            ClassARecalDates.Add(retVal.classARecalDate);
            ClassAARecalDates.Add(retVal.classAARecalDate);
        }
    }
    
    /// <summary>
    /// Class A lower range is the larger of the smallest applied force and 400×LLF, and AA uses
    /// 2000×LLF; for example, LLF 0.5 and minimum 100 give 200 and 1000. Without previous
    /// coefficients both dates are one year ahead and the ranges stay unflagged.
    /// </summary>
    protected ((double?, bool) classALowerForceRange, (double?, bool) classAALowerForceRange, DateOnly?
        classARecalDate, DateOnly? classAARecalDate) CalculateRecalDatesAndForceRanges(double llf, double readability,
            double forceToReadingRatio, double minAppliedForce, (List<(double nominal, double value)> values, LoadUnits units) curveValues,  DateOnly currentDate, DateOnly? requestedReCalDate, (CalibrationCoefficients Coefs, DateOnly RecalDate)? previousCoefficients)
    {
        (double?, bool) aRange = (Math.Max(minAppliedForce,400*llf),false);
        (double?, bool) aaRange = (Math.Max(minAppliedForce,2000*llf),false);
        DateOnly? recalDateA;
        DateOnly? recalDateAA;
        
        if (previousCoefficients.HasValue)
        {
            // Drift per point is the deviation against the previous coefficients, rounded to whole
            // readability steps (unrounded for a readability of 0), converted to force and divided
            // by the nominal load, so it is a fraction of the load.
            var percentChanges = CalculateDeviations((curveValues.values.Select(x=>(x.nominal,(double?)x.value)).ToList(),curveValues.units),previousCoefficients.Value.Coefs).deviations.Select(x=>RoundToReadability(Math.Abs(x.deviation.Value), readability)*forceToReadingRatio/x.nominal).ToList();
            try
            {
                // Allowed interval scales the elapsed days by stability over the worst drift; for
                // example, 365 days, stability 0.0016 and max drift 0.0008 give 730 days (146 for
                // AA).
                recalDateA = currentDate.AddDays((int)((currentDate.DayNumber - previousCoefficients.Value.RecalDate.DayNumber) * ClassAStability / percentChanges.Max()));
            }
            catch (Exception e ) when (e is ArgumentOutOfRangeException)
            {
                // A date beyond DateOnly's range becomes MaxValue, which the caps below bring back
                // to a real date.
                recalDateA = DateOnly.MaxValue;
            }

            try
            {
                recalDateAA = currentDate.AddDays((int)((currentDate.DayNumber - previousCoefficients.Value.RecalDate.DayNumber) * ClassAAStability / percentChanges.Max()));
            }
            catch (Exception e ) when (e is ArgumentOutOfRangeException)
            {
                recalDateAA = DateOnly.MaxValue;
            }

            if (!requestedReCalDate.HasValue)
            {
                // With no requested date, computed dates are capped at two years ahead.
                if (recalDateA > currentDate.AddYears(2)) recalDateA = currentDate.AddYears(2);
                if (recalDateAA>currentDate.AddYears(2)) recalDateAA = currentDate.AddYears(2);
            }
            else
            {
                if(recalDateA > requestedReCalDate) recalDateA = requestedReCalDate.Value;
                if(recalDateAA > requestedReCalDate) recalDateAA = requestedReCalDate.Value;
                // Drift is too large to reach the requested date, so the lower range is raised
                // above the points that drift too fast and the requested date is kept.
                if (recalDateA < requestedReCalDate)
                {
                    try
                    {
                        var index = CalculateLowerRangeIndex(percentChanges, ClassAStability,
                            previousCoefficients.Value.RecalDate, currentDate, requestedReCalDate.Value);
                        // index+1 is the first curve value after the last point over the limit;
                        // with no point over it, index is −1 and the first value is used.
                        aRange = (Math.Max(curveValues.values[index + 1].nominal, aRange.Item1!.Value), true);
                        recalDateA = requestedReCalDate;
                    }
                    catch (ArgumentException)
                    {
                        // Thrown when even the last point drifts too fast, so no lower range can
                        // meet the date.
                        aRange = (null, true);
                        recalDateA = null;
                    }
                    
                }
                if (recalDateAA < requestedReCalDate)
                {
                    try
                    {
                        var index = CalculateLowerRangeIndex(percentChanges, ClassAAStability,
                            previousCoefficients.Value.RecalDate, currentDate, requestedReCalDate.Value);
                        aaRange = (Math.Max(curveValues.values[index + 1].nominal, aaRange.Item1!.Value), true);
                        recalDateAA = requestedReCalDate;
                    }
                    catch (ArgumentException)
                    {
                        aaRange = (null, true);
                        recalDateAA = null;
                    }
                }
            }
        }
        else
        {
            recalDateA = currentDate.AddYears(1);
            recalDateAA = currentDate.AddYears(1);
        }


        return (aRange, aaRange, recalDateA, recalDateAA);
    }
    
    /// <summary>
    /// Finds the largest drift that still reaches the desired date: elapsed days × stability ÷ days
    /// until that date. For example, 365 elapsed, 0.0016 and 730 days ahead give 0.0008. It then
    /// returns the last index whose drift exceeds it, so all later points stay within the limit.
    /// </summary>
    private int CalculateLowerRangeIndex(List<double> percentChanges, double desiredStability, DateOnly previousDate, DateOnly currentDate, DateOnly desiredRecalDate)
    {
        var maxPercentChange = ((currentDate.DayNumber - previousDate.DayNumber) * desiredStability /
                                (desiredRecalDate.DayNumber - currentDate.DayNumber));
        var index = -1;
        for (int i = percentChanges.Count-1; i >= 0; i--)
        {
            if (percentChanges[i] > maxPercentChange)
            {
                index = i;
                break;
            }
        }

        // If the final point exceeds the limit, no later points remain to form a range.
        if (index == percentChanges.Count-1)
            throw new ArgumentException("Cannot meet requested recal date");

        return index;
    }
    
    protected int CalculateMaximumOrderOfFit(
        (List<List<DataPoint>> value, LoadUnits units) reducedData, double capacity,
        double resolution)
    {
        // Mean reading per distinct load across all runs; Average skips null readings.
        var flattendedData = reducedData.value.SelectMany(x => x).ToList();
        var periodicLoads = flattendedData.Select(y => y.load).Distinct().ToList();
        List<(double load, double? reading)> meanPoints = periodicLoads
            .Select(x => (x, flattendedData.Where(y => y.load == x).Select(z => z.reading).Average())).ToList();

        List<double> standardDeviations = new List<double>();
        List<double> cFactors = new List<double>();
        // With fewer than five points in the first run, no fitting is done and the result is the
        // run count minus one.
        if (reducedData.value[0].Count < 5) return reducedData.value.Count - 1;
        // Each order keeps at least one degree of freedom over the mean points, as CFactor needs.
        for (int order = 1; order <= Math.Min(5, meanPoints.Count - 2); order++)
        {
            var coefs = CalculateCoefficients((meanPoints.Select(x => ((double?)x.load, x.reading)).ToList(), reducedData.units), order,false,false);
            var deviations = CalculateDeviations((meanPoints, reducedData.units), coefs);
            var standardDeviation = CalculateStandardDeviation((new() { deviations.deviations }, deviations.units), order);
            var cFactor = CFactor(meanPoints.Count, order);
            standardDeviations.Add(standardDeviation);
            cFactors.Add(cFactor);
        }

        int maxOrder;
        // Starting from the highest order fitted, the highest order whose deviation ratio to the
        // order below passes the C factor is kept; order 1 is returned when none pass.
        for (maxOrder = standardDeviations.Count; maxOrder > 1; maxOrder--)
        {
            if (standardDeviations[maxOrder - 2] / standardDeviations[maxOrder - 1] > cFactors[maxOrder - 1])
            {
                break;
            }
        }

        // Orders above 2 need capacity ÷ resolution of at least 50000; for example, 10000 ÷ 1 caps
        // the order at 2.
        if (maxOrder > 2 && capacity / resolution < 50000)
            maxOrder = 2;

        return maxOrder;
    }

    /// <summary>
    /// Root of the summed squared deviations over count − order − 1, skipping null deviations; for
    /// example, 10 deviations at order 2 divide by 7.
    /// </summary>
    protected double CalculateStandardDeviation((List<List<(double nominal, double? deviation)>> deviations, LoadUnits units) deviations, int order)
    {
        int count = 0;
        double sum = 0;
        foreach (var curve in deviations.deviations)
        {
            foreach (var point in curve)
            {
                if (point.deviation != null)
                {
                    sum += Math.Pow(point.deviation.Value, 2);
                    count++;
                }
            }
        }

        return Math.Sqrt(sum / (count - order - 1));
    }

    /// <summary>
    /// For each point index, takes the range of readings across runs, then scales the mean range by
    /// a factor chosen by run count. For example, ranges 2 and 4 from three runs give 3 × 0.591 =
    /// 1.773.
    /// </summary>
    protected double CalculateStandardDeviation((List<List<DataPoint>> data, LoadUnits units) data)
    {
        List<double> w = new List<double>();
        // Indexed by run count; only 3 to 6 runs have nonzero factors, and more than 6 runs index
        // past the list.
        var C = new List<double>(){0, 0, 0, .591, .486, .430, .395};

        for (int i = 0; i < data.data[0].Count; i++)
        {
            List<double> Wi = new List<double>();
            for (int j = 0; j < data.data.Count; j++)
            {
                Wi.Add(data.data[j][i].reading.Value);
            }

            w.Add(Wi.Max() - Wi.Min());
        }

        return w.Average() * C[data.data.Count];
    }

    /// <summary>
    /// Result is floored at one readability step in output units; for example, deviation 0.3,
    /// readability 1 and ratio 2 give a fitted 1.44, which is raised to 2.
    /// </summary>
    protected double CalculateLLF(double standardDeviation, double readability, double outputToReadingRaio, bool specificForces)
    {
        double llf;
        if (specificForces)
            llf = (2 * standardDeviation + readability) * outputToReadingRaio;
        else
            llf = (standardDeviation * 2.4) * outputToReadingRaio;

        if (llf < readability * outputToReadingRaio)
            llf = readability * outputToReadingRaio;

        return llf;
    }

    /// <summary>
    /// C factor for n mean points and order m, taken from the 97.5% point of an F distribution with
    /// 1 and n−m−1 degrees of freedom. The order-of-fit loop compares the ratio of successive
    /// standard deviations against it.
    /// </summary>
    protected double CFactor(int n, int m)
    {
        var snedecor = new MathNet.Numerics.Distributions.FisherSnedecor(1, n - m - 1);

        var snefisherFactor = snedecor.InverseCumulativeDistribution(.975);
        return Math.Sqrt(1 + (snefisherFactor - 1) / (n - m));
    }

    /// <summary>
    /// Identity conversion, handed to RawDataPoint so loads are not converted.
    /// </summary>
    internal static (double,LoadUnits) KeepUnits((double,LoadUnits) input)
    {
        return input;
    }
}
