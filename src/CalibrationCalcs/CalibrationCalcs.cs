/*
 * Turns repeated calibration runs of a force instrument into performance metrics and fitted
 * curves. Each run is a list of points that must start at zero load. Reference readings are
 * zero-corrected and turned into loads, and instrument readings are scaled to the intended load.
 * The readings are then converted to the output units, zero-corrected, optionally
 * temperature-compensated, stripped of zero-load points, sorted ascending then descending, and
 * rounded to the readability. PerformBasicCalculations then averages the runs point by point and
 * derives nonlinearity, hysteresis, SEB, polynomial fits and their deviations. RawData (whose
 * setter is protected) and OutputUnits must be set first, because derived setters reject data
 * whose units differ from OutputUnits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;

//Class containing methods to calculate performance metrics of force measuring instruments based on static calibration data to
//USR-M-063-4 combined standard uncertainty calculations, USR-M-063 Calculation of performance metrics, 
//EN ISO 376:2011 Metallic Materials - Calibration of Force-Proving Instruments Used for the Verification of Uniaxial Testing Machines
//and Proposed Guidelines for the Determination of Calibration Data for Continuously Recording Force Measuring Instruments
//
//NuGet Required: MathNet.Numerics


namespace CalibrationCalcs
{
    /// <summary>
    /// Holds inputs, intermediate data and results as instance state; PerformBasicCalculations
    /// fills the results, and the protected setters mean only this class and its subclasses write
    /// them.
    /// </summary>
    public class CalibrationCalcs
    {
        /// <summary>
        /// A unit is a label plus the number of SI base units in one of it; ConvertUnits multiplies
        /// by the source factor and divides by the target factor. Being records, two units compare
        /// equal only when name, factor and runtime type all match, and the OutputUnits checks rely
        /// on this.
        /// </summary>
        public record LoadUnits(string name, double converstionToSIBaseUnit);

        #region Predefined units
        /// <summary>
        /// Force unit whose factor is newtons per unit, so converting between two ForceUnits
        /// divides one newton factor by the other.
        /// </summary>
        public record ForceUnits : LoadUnits
        {
            public ForceUnits(string name, double converstionToNewtons) : base(name, converstionToNewtons)
            {
                this.name = name;
                this.converstionToSIBaseUnit = converstionToNewtons;
            }
        }

        /// <summary>
        /// Factors are newtons per unit: 2 kgf becomes 2 × 9.80665 = 19.6133 N, and 1 kN becomes
        /// 1000 / 4.448221615 ≈ 224.81 lbf.
        /// </summary>
        public static readonly ForceUnits PoundForce = new("lbf", 4.448221615260500); //lb * 32.174 ft/s^2
        public static readonly ForceUnits Newtons = new("N", 1);
        public static readonly ForceUnits KiloNewtons = new("kN", 1000); // k is a unit prefex, so it stands on its own
        public static readonly ForceUnits DekaNewtons = new("daN", 10); // Deca is a unit prefex, so it stands on its own
        public static readonly ForceUnits GramForce = new("gf", 0.00980665); 
        public static readonly ForceUnits KilogramForce = new("kgf", 9.80665);
        public static readonly ForceUnits ShortTons = new("tons, short (U.S.)", 8896.443230521);
        public static readonly ForceUnits MetricTons = new("tonnes (metric)", 9806.65);

        #endregion

        #region Record Structures to store data they can be "this" as well
        /// <summary>
        /// One raw measurement: reference reading, nominal load, reading of the instrument under
        /// test and optional temperature. Each delegate maps a (value, units) pair to another;
        /// CalculateLoads calls ReferenceReadingToLoad on the zero-corrected reference reading,
        /// while the uncertainty delegates are copied unchanged into every later record. A null
        /// referenceReading leaves the computed load null, so the reading is then not scaled to the
        /// load.
        /// </summary>
        public record RawDataPoint(double? referenceReading, double intendedLoad, double? reading, double? temperatureC, Converter<(double, LoadUnits), (double, LoadUnits)> ReferenceReadingToLoad, Converter<(double, LoadUnits), (double, LoadUnits)> LoadToReferenceReading, Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty, Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty, Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty)
        {
            public double? referenceReading { get; init; } = referenceReading; //Reading from the Reference instrument
            public double intendedLoad { get; init; } = intendedLoad; //Set load point on instrument
            public double? reading { get; init; } = reading; //Instrument's reading
            public double? temperatureC { get; init; } = temperatureC; //Temperature measured during test
            public Converter<(double, LoadUnits), (double, LoadUnits)> ReferenceReadingToLoad { get; init; } = ReferenceReadingToLoad; //Converts reference readings to loads
            public Converter<(double, LoadUnits), (double, LoadUnits)> LoadToReferenceReading { get; init; } = LoadToReferenceReading; //Converts loads to reference readings
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty { get; init; } = GetForceUncertainty; //Functions to produce uncertainty
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty { get; init; } = GetElectricalUncertainty;
            public Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty { get; init; } = GetTemperatureUncertainty;
        }
        /// <summary>
        /// Raw point after the reference reading has become a load; load is 0 at zero intended load
        /// and null when there was no reference reading.
        /// </summary>
        public record RawDataPointWithLoads(double? load, double intendedLoad, double? reading, double? temperatureC, Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty, Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty, Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty)
        {
            public double? load { get; init; } = load; //Reference reading converted to input unit load
            public double intendedLoad { get; init; } = intendedLoad; //Set load point
            public double? reading { get; init; } = reading;
            public double? temperatureC { get; init; } = temperatureC;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty { get; init; } = GetForceUncertainty;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty { get; init; } = GetElectricalUncertainty;
            public Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty { get; init; } = GetTemperatureUncertainty;
        }
        /// <summary>
        /// Point after unit conversion and zero correction, still carrying the temperature
        /// CompensateTemperature needs; load here is the intended load, not the reference-derived
        /// one.
        /// </summary>
        public record DataPointWithTemperatures(double load, double? reading, double? temperatureC, Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty, Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty, Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty)
        {
            public double load { get; init; } = load; //Intended load in output units
            public double? reading { get; init; } = reading;
            public double? temperatureC { get; init; } = temperatureC;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty { get; init; } = GetForceUncertainty;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty { get; init; } = GetElectricalUncertainty;
            public Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty { get; init; } = GetTemperatureUncertainty;
        }
        /// <summary>
        /// Final point used by all metrics: nominal load in output units and a corrected, rounded
        /// reading, or null when none was taken.
        /// </summary>
        public record DataPoint(double load, double? reading, Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty, Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty, Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty)
        {
            public double load { get; init; } = load;
            public double? reading { get; init; } = reading;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetForceUncertainty { get; init; } = GetForceUncertainty;
            public Converter<(double, LoadUnits), (double, LoadUnits)> GetElectricalUncertainty { get; init; } = GetElectricalUncertainty;
            public Converter<(double, TempUnits), (double, LoadUnits)> GetTemperatureUncertainty { get; init; } = GetTemperatureUncertainty;
        }
        /// <summary>
        /// ACoefficients give reading from load and BCoefficients give load from reading, both in
        /// ascending powers starting with the constant term, as Polynomial.Evaluate expects; a
        /// through-zero fit has constant 0.
        /// </summary>
        public record CalibrationCoefficients(double[] ACoefficients, double[] BCoefficients, LoadUnits units)
        {
            public double[] ACoefficients { get; init; } = ACoefficients;
            public double[] BCoefficients { get; init; } = BCoefficients;
            public LoadUnits units { get; init; } = units;
        }
        #endregion

        #region Enums for choice fields
        public enum InstrumentTypes
        {
            LoadCell,
            ProvingRingDigital,
            ProvingRingAnalog,
            RingForceGaugeDigital,
            RingForceGaugeAnalog,
            DynamometerDigital,
            DynamometerAnalog
        }
        public enum LoadDirections
        {
            Compression,
            Tension
        }
        public enum Modes
        {
            Ascending,
            Descending,
            AscendingAndDescending
        }
        public enum TempUnits
        {
            F,
            C
        }
        /// <summary>
        /// MethodA subtracts the reading of the most recent zero-load point; MethodB also spreads
        /// the drift seen at the next zero across the loaded points in between, as ReduceData
        /// shows.
        /// </summary>
        public enum ZeroMethods
        {
            MethodA,
            MethodB
        }
        #endregion

        #region User Inputs Needed Fields
        private (List<List<RawDataPoint>>, LoadUnits) _RawData;
        /// <summary>
        /// The setter indexes the first run, so it needs at least one. It demands that every run
        /// has as many points as the first, and that the point at each index has the same intended
        /// load in every run. CalculateAverageReadings relies on this index alignment.
        /// </summary>
        public (List<List<RawDataPoint>> rawData, LoadUnits) RawData
        {
            get { return _RawData; }
            protected set
            {
                foreach (List<RawDataPoint> data in value.Item1)
                    if (data.Count != value.Item1[0].Count)
                        throw new ArgumentException("Invalid Data.  All runs must be the same length");
                for (int i = 0; i < value.Item1[0].Count; i++)
                {
                    for (int j = 0; j < value.Item1.Count; j++)
                    {
                        if (value.Item1[j][i].intendedLoad != value.Item1[0][i].intendedLoad) throw new ArgumentException("Invalid Data, each point must have the same intended load across all runs");
                    }
                }

                _RawData = value;
            }
        }
        /// <summary>
        /// Set from CalculateSEB: the sensitivity rounded to Readability and the signed largest
        /// deviation in percent; both become null when no SEB could be formed.
        /// </summary>
        public double? SEBOutput;
        public double? MaxSEBPrecent;
        /// <summary>
        /// Average over the mean points of load / mean reading; times Readability it gives
        /// Resolution, e.g. 0.5 N per count × 2 counts = 1 N.
        /// </summary>
        public double OutputLoadToReadingRatio;
        public double Resolution;
        /// <summary>
        /// Must be set before PerformBasicCalculations, since the reduced data and result setters
        /// compare their units with this value.
        /// </summary>
        public LoadUnits OutputUnits;
        public (double capacity, LoadUnits LoadUnits) Capacity;
        #endregion
        #region Optional Input Fields
        /// <summary>
        /// ZeroMethod applies to instrument readings, ReferenceZeroMethod to reference readings.
        /// </summary>
        public ZeroMethods ZeroMethod = ZeroMethods.MethodA;
        public ZeroMethods ReferenceZeroMethod = ZeroMethods.MethodA;
        public InstrumentTypes InstrumentType = InstrumentTypes.LoadCell;
        public LoadDirections LoadDirection = LoadDirections.Compression;
        public Modes Mode = Modes.Ascending;
        /// <summary>
        /// Step that readings and the SEB sensitivity are rounded to; 0 leaves them unrounded.
        /// </summary>
        public double Readability;
        public string? SerialNumber;
        /// <summary>
        /// Fractional change per °C used by TemperatureCalculation; applied only when
        /// TemperatureCompensation is true, with CompensationTemperatureC as the target
        /// temperature.
        /// </summary>
        public double ThermalCoefficient = 0;
        public bool TemperatureCompensation = false;
        public double CompensationTemperatureC;
        /// <summary>
        /// Passed to every curve fit; when true the fitted polynomials get no free constant term.
        /// </summary>
        public bool ForceCurveThroughZero = false;
        #endregion

        #region Fields to hold corrected data
        private (List<List<RawDataPointWithLoads>>, LoadUnits) _RawLoadData;
        /// <summary>
        /// Same shape checks as RawData: equal run lengths and matching intended loads at each
        /// index.
        /// </summary>
        public (List<List<RawDataPointWithLoads>>, LoadUnits) RawLoadData
        {
            get { return _RawLoadData; }
            protected set
            {
                foreach (List<RawDataPointWithLoads> data in value.Item1)
                    if (data.Count != value.Item1[0].Count)
                        throw new ArgumentException("Invalid Data.  All runs must be the same length");
                for (int i = 0; i < value.Item1[0].Count; i++)
                {
                    for (int j = 0; j < value.Item1.Count; j++)
                    {
                        if (value.Item1[j][i].intendedLoad != value.Item1[0][i].intendedLoad) throw new ArgumentException("Invalid Data, each point must have the same intended load across all runs");
                    }
                }

                _RawLoadData = value;
            }
        }
        private (List<List<RawDataPointWithLoads>>, LoadUnits) _LoadCorrectedData;
        /// <summary>
        /// Holds readings scaled by intended load over reference load, checked like RawLoadData.
        /// </summary>
        public (List<List<RawDataPointWithLoads>>, LoadUnits) LoadCorrectedData
        {
            get { return _LoadCorrectedData; }
            protected set
            {
                foreach (List<RawDataPointWithLoads> data in value.Item1)
                    if (data.Count != value.Item1[0].Count)
                        throw new ArgumentException("Invalid Data.  All runs must be the same length");
                for (int i = 0; i < value.Item1[0].Count; i++)
                {
                    for (int j = 0; j < value.Item1.Count; j++)
                    {
                        if (value.Item1[j][i].intendedLoad != value.Item1[0][i].intendedLoad) throw new ArgumentException("Invalid Data, each point must have the same intended load across all runs");
                    }
                }

                _LoadCorrectedData = value;
            }
        }
        private (List<List<DataPoint>>, LoadUnits) _ReducedData;
        /// <summary>
        /// Reduced data must hold no zero-load points
        /// (ReduceDataPointsConvertUnitsAndCorrectTemperature removes them), be in OutputUnits and
        /// have runs of equal length.
        /// </summary>
        public (List<List<DataPoint>> dataSets, LoadUnits) ReducedData
        {
            get { return _ReducedData; }
            protected set
            {
                foreach (List<DataPoint> data in value.Item1)
                    if (data.Count != value.Item1[0].Count)
                        throw new ArgumentException("Invalid Data.  All runs must be the same length");
                foreach (List<DataPoint> run in value.Item1)
                {
                    foreach (DataPoint point in run)
                        if (point.load == 0)
                            throw new ArgumentException("Invalid Data.  No zero loads allowed in reduced data.");
                }

                if (value.Item2 != OutputUnits) throw new ArgumentException("Units don't match output units");
                for (int i = 0; i < value.Item1[0].Count; i++)
                {
                    for (int j = 0; j < value.Item1.Count; j++)
                    {
                        if (value.Item1[j][i].load != value.Item1[j][i].load) throw new ArgumentException("Invalid Data, each point must have the same intended load across all runs");
                    }
                }

                _ReducedData = value;
            }
        }
        private (List<(double, double)>, LoadUnits) _MeanReadings;
        /// <summary>
        /// Mean reading per point index across runs, as (load, reading) in OutputUnits.
        /// </summary>
        public (List<(double, double reading)> readings, LoadUnits) MeanReadings
        {
            get { return _MeanReadings; }
            protected set
            {
                if (value.Item2 != OutputUnits) throw new ArgumentException("Mean readings units don't match output units");
                _MeanReadings = value;
            }
        }
        private (List<(double, double?)>, LoadUnits) _NonLinearity;
        /// <summary>
        /// NonLinearity, Hysteresis and SEB setters only check that the units equal OutputUnits.
        /// </summary>
        public (List<(double, double?)>, LoadUnits) NonLinearity
        {
            get { return _NonLinearity; }
            protected set
            {
                if (value.Item2 != OutputUnits) throw new ArgumentException("NonLinearity units don't match output units");
                _NonLinearity = value;
            }
        }
        private (List<(double, double?)>, LoadUnits) _Hysteresis;
        public (List<(double, double?)>, LoadUnits) Hysteresis
        {
            get { return _Hysteresis; }
            protected set
            {
                if (value.Item2 != OutputUnits) throw new ArgumentException("Hysteresis units don't match output units");
                _Hysteresis = value;
            }
        }
        private (List<(double, double?)>, LoadUnits) _SEB;
        public (List<(double, double?)>, LoadUnits) SEB
        {
            get { return _SEB; }
            protected set
            {
                if (value.Item2 != OutputUnits) throw new ArgumentException("SEB units don't match output units");
                _SEB = value;
            }
        }
        /// <summary>
        /// Fits are appended in order 1 upward, so index i holds order i + 1; FittedCurveValues and
        /// FittedCurveDeviations are appended in the same loop and share that indexing.
        /// </summary>
        public List<CalibrationCoefficients> FittedCurveCoefficients
        {
            get { return _FittedCurveCoefficients; }
            protected set
            {
                if (value.Any(x => x.units != OutputUnits)) throw new ArgumentException("Coefficient units don't match output units");
                _FittedCurveCoefficients = value;
            }
        }
        private List<CalibrationCoefficients> _FittedCurveCoefficients = new List<CalibrationCoefficients>(5);
        public List<(List<(double, double)>, LoadUnits)> FittedCurveValues
        {
            get { return _FittedCurveValues; }
            protected set
            {
                if (value.Any(x => x.Item2 != OutputUnits)) throw new ArgumentException("Fitted Curve Units don't match output units");
                _FittedCurveValues = value;
            }
        }
        public List<(List<(double, double)>, LoadUnits)> _FittedCurveValues = new List<(List<(double, double)>, LoadUnits)>(5);
        /// <summary>
        /// One entry per fit order; each holds, for every run, (load, reading minus fitted reading)
        /// pairs.
        /// </summary>
        public List<(List<List<(double, double?)>>, LoadUnits)> FittedCurveDeviations
        {
            get { return _FittedCurveDeviations; }
            protected set
            {
                if (value.Any(x => x.Item2 != OutputUnits)) throw new ArgumentException("Fitted Curve Units don't match output units");
                _FittedCurveDeviations = value;
            }
        }
        public List<(List<List<(double, double?)>>, LoadUnits)> _FittedCurveDeviations = new List<(List<List<(double, double?)>>, LoadUnits)>(5);
        #endregion

        //Metric Calculations

        #region Basic calculation functions
        protected void PerformBasicCalculations(bool useAveragedDataToCalculateCoefficients)
        {
            // The order matters because each step feeds the next: reduced data, then means, then
            // metrics and fits that read MeanReadings.
            CorrectCompensateReduceAndRoundData();
            MeanReadings = CalculateAverageReadings(ReducedData, OutputUnits);
            NonLinearity = CalculateNonLinearity(MeanReadings, OutputUnits);
            Hysteresis = CalculateHystersis(MeanReadings, OutputUnits);
            var tmp = CalculateSEB(MeanReadings, Readability); //Deconstructing tuples of tuples is broken
            SEB = tmp.Item1;
            SEBOutput = tmp.Item2;
            MaxSEBPrecent = tmp.Item3;
            // Fits orders 1 to min(5, n) − 1 for n mean points, so 3 points give orders 1 and 2,
            // and 5 or more give orders 1 to 4; each fit has no more coefficients than mean
            // points.
            for (int i = 1; i <= Math.Min(5, MeanReadings.Item1.Count) - 1; i++)
            {
                // The averaged choice fits one point per load; otherwise every run's points are
                // pooled into a single fit.
                if (useAveragedDataToCalculateCoefficients) FittedCurveCoefficients.Add(CalculateCoefficients(MeanReadings, i, false, ForceCurveThroughZero));
                else FittedCurveCoefficients.Add(CalculateCoefficients(ReducedData, i, false, ForceCurveThroughZero));
                // Evaluated at the mean loads with the load-to-reading coefficients just added at
                // index i − 1.
                FittedCurveValues.Add(CalculateFittedCurve(FittedCurveCoefficients[i - 1].ACoefficients, MeanReadings.Item1.Select(x => x.Item1).ToList(), FittedCurveCoefficients[i - 1].units));
                // Deviations are taken run by run against that same fit, keeping null readings as
                // null.
                FittedCurveDeviations.Add((ReducedData.Item1.Select(x => CalculateDeviations((x.Select(y => (y.load, y.reading)).ToList(), ReducedData.Item2), FittedCurveCoefficients[i-1]).Item1).ToList(), ReducedData.Item2));
            }
            // E.g. mean points (100, 50) and (200, 101) give (2 + 1.980) / 2 ≈ 1.990.
            OutputLoadToReadingRatio = (from x in MeanReadings.Item1 select x.Item1 / x.Item2).Average();
            Resolution = OutputLoadToReadingRatio * Readability;
        }

        protected void CorrectCompensateReduceAndRoundData()
        {
            // Reference readings are zero-corrected with ReferenceZeroMethod and instrument
            // readings later with ZeroMethod; rounding comes last so it acts on fully corrected
            // readings.
            RawLoadData = CalculateLoads(RawData, ReferenceZeroMethod);
            LoadCorrectedData = CorrectDataToLoad(RawLoadData);
            ReducedData = ReduceDataPointsConvertUnitsAndCorrectTemperature(LoadCorrectedData, ZeroMethod, TemperatureCompensation, CompensationTemperatureC, ThermalCoefficient);
            // RoundData replaces items in the very lists it receives, and this assignment sends
            // the result through the ReducedData checks again.
            ReducedData = RoundData(ReducedData, Readability);
        }
        /// <summary>
        /// Turns zero-corrected reference readings into loads in the raw data units; zero intended
        /// loads get load 0 without calling the converter, and points without a reference reading
        /// get null.
        /// </summary>
        protected (List<List<RawDataPointWithLoads>>, LoadUnits) CalculateLoads((List<List<RawDataPoint>>, LoadUnits) data, ZeroMethods zeroMethod)
        {
            (List<List<RawDataPointWithLoads>>, LoadUnits) output = (new List<List<RawDataPointWithLoads>>(), data.Item2);
            // ReduceData returns the same shape as its input, so tmp[i][j] lines up with
            // data.Item1[i][j].
            var tmp = ReduceData((from x in data.Item1 select (from y in x select (y.intendedLoad, y.referenceReading)).ToList()).ToList(), zeroMethod);
            for (int i = 0; i < data.Item1.Count; i++)
            {
                output.Item1.Add(new List<RawDataPointWithLoads>());
                for (int j = 0; j < data.Item1[i].Count; j++)
                {
                    // Only the value of the converter's result is kept; the units it returns are
                    // dropped and the output is labelled with data.Item2.
                    if (data.Item1[i][j].referenceReading == null) output.Item1[i].Add(new RawDataPointWithLoads(null, data.Item1[i][j].intendedLoad, data.Item1[i][j].reading, data.Item1[i][j].temperatureC, data.Item1[i][j].GetForceUncertainty, data.Item1[i][j].GetElectricalUncertainty, data.Item1[i][j].GetTemperatureUncertainty));
                    else output.Item1[i].Add(new RawDataPointWithLoads(data.Item1[i][j].intendedLoad == 0 ? data.Item1[i][j].intendedLoad : data.Item1[i][j].ReferenceReadingToLoad(((double)tmp[i][j].Item2, data.Item2)).Item1, data.Item1[i][j].intendedLoad, data.Item1[i][j].reading, data.Item1[i][j].temperatureC, data.Item1[i][j].GetForceUncertainty, data.Item1[i][j].GetElectricalUncertainty, data.Item1[i][j].GetTemperatureUncertainty));
                }
            }
            return output;
        }
        /// <summary>
        /// Scales each reading by intended load over reference load, so a reading taken at a
        /// slightly different load becomes what it would be at the nominal load.
        /// </summary>
        protected (List<List<RawDataPointWithLoads>>, LoadUnits) CorrectDataToLoad((List<List<RawDataPointWithLoads>>, LoadUnits) data)
        {
            (List<List<RawDataPointWithLoads>>, LoadUnits) output = (new List<List<RawDataPointWithLoads>>(), data.Item2);
            for (int i = 0; i < data.Item1.Count; i++)
            {
                output.Item1.Add(new List<RawDataPointWithLoads>());
                for (int j = 0; j < data.Item1[i].Count; j++)
                {
                    double? reading = data.Item1[i][j].reading;
                    // Zero or missing loads keep their raw reading, which avoids division by zero
                    // and leaves zero-load readings for the later zero correction. E.g. reading
                    // 5000 at intended 1000 with reference load 1002 becomes 5000 × 1000 / 1002 ≈
                    // 4990.02.
                    if (data.Item1[i][j].load != null && data.Item1[i][j].load != 0)
                    {
                        //Fnew=Fcell*(loadpoint/Fref)
                        //Fnew=Fcell*(1/(Fref/loadpoint))
                        reading = (data.Item1[i][j].reading * data.Item1[i][j].intendedLoad) / data.Item1[i][j].load;
                    }
                    output.Item1[i].Add(new RawDataPointWithLoads(data.Item1[i][j].load, data.Item1[i][j].intendedLoad, reading, data.Item1[i][j].temperatureC, data.Item1[i][j].GetForceUncertainty, data.Item1[i][j].GetElectricalUncertainty, data.Item1[i][j].GetTemperatureUncertainty));
                }
            }
            return output;
        }

       /// <summary>
       /// Applies TemperatureCalculation to every point that has a reading. A point without its own
       /// temperature gets one interpolated between the nearest earlier and later points that have
       /// one, weighted by the readings between them. When either side has none, the result is
       /// ArgumentException "Missing Temperature Data".
       /// </summary>
       protected (List<List<DataPoint>>, LoadUnits) CompensateTemperature((List<List<DataPointWithTemperatures>>, LoadUnits) data, double compensationTempC, double thermalCoefficient)
        {
            (List<List<DataPoint>>, LoadUnits) output = (new List<List<DataPoint>>(), data.Item2);

            for (int i = 0; i < data.Item1.Count; i++)
            {
                output.Item1.Add(new List<DataPoint>());
                for (int j = 0; j < data.Item1[i].Count; j++)
                {
                    if (data.Item1[i][j].reading == null)
                    {
                        output.Item1[i].Add(new DataPoint(data.Item1[i][j].load, data.Item1[i][j].reading, data.Item1[i][j].GetForceUncertainty, data.Item1[i][j].GetElectricalUncertainty, data.Item1[i][j].GetTemperatureUncertainty));
                        continue;  //if null reading, pass a null reading
                    }
                    if (data.Item1[i][j].temperatureC != null) output.Item1[i].Add(TemperatureCalculation(data.Item1[i][j], (double)data.Item1[i][j].temperatureC!, compensationTempC, thermalCoefficient));
                    else
                    {
                        try
                        {
                            // lastIndex searches through j, but j has no temperature here, so it
                            // finds an earlier point; nextIndex is shifted back to run indices, so
                            // a value below j means none was found.
                            int lastIndex = data.Item1[i].GetRange(0, j + 1).FindLastIndex(x => (x.temperatureC != null));
                            int nextIndex = data.Item1[i].GetRange(j, data.Item1[i].Count - j).FindIndex(x => (x.temperatureC != null)) + j;
                            // No point with a temperature before or after this one.
                            if (lastIndex < 0 || nextIndex < j) throw new ArgumentException("Missing Temperature Data");
                            // Counts readings in [lastIndex, nextIndex) and [lastIndex, j). E.g.
                            // temperatures 20 at index 0 and 23 at index 3, with readings at 0 to
                            // 3: index 1 gets 20 + 3 × 1/3 = 21 and index 2 gets 22.
                            double totalReadings = data.Item1[i].GetRange(lastIndex, nextIndex - lastIndex).Where(x => x.reading != null).Count();
                            double readingsDone = data.Item1[i].GetRange(lastIndex, j - lastIndex).Where(x => x.reading != null).Count();

                            double interpolatedTemp = (double)data.Item1[i][lastIndex].temperatureC! + ((double)data.Item1[i][nextIndex].temperatureC! - (double)data.Item1[i][lastIndex].temperatureC!) * readingsDone / totalReadings;
                            output.Item1[i].Add(TemperatureCalculation(data.Item1[i][j], interpolatedTemp, compensationTempC, thermalCoefficient));
                        }
                        catch (NullReferenceException)
                        {
                            throw new ArgumentException("Missing Temperature Data");
                        }
                    }
                }
            }
            return output;
        }

        protected (List<List<DataPoint>>, LoadUnits) ReduceDataPointsConvertUnitsAndCorrectTemperature((List<List<RawDataPointWithLoads>>, LoadUnits) data, ZeroMethods zeroMethod, bool compensateTemperature, double compensationTemperatureC, double thermalCoefficient)
        {
            (List<List<DataPointWithTemperatures>>, LoadUnits) temp = (new List<List<DataPointWithTemperatures>>(), OutputUnits);
            // Converts loads to OutputUnits, then zero-corrects the already load-scaled readings
            // with zeroMethod; from here on each point's load is its intended load.
            List<List<RawDataPointWithLoads>> loadsConverted = ConvertUnits(data, OutputUnits).Item1;
            var tmp = ReduceData((from x in loadsConverted select (from y in x select (y.intendedLoad, y.reading)).ToList()).ToList(), zeroMethod);
            for (int i = 0; i < loadsConverted.Count(); i++)
            {
                temp.Item1.Add(new List<DataPointWithTemperatures>());
                for (int j = 0; j < loadsConverted[i].Count(); j++)
                {
                    temp.Item1[i].Add(new DataPointWithTemperatures(loadsConverted[i][j].intendedLoad, tmp[i][j].Item2, loadsConverted[i][j].temperatureC, loadsConverted[i][j].GetForceUncertainty, loadsConverted[i][j].GetElectricalUncertainty, loadsConverted[i][j].GetTemperatureUncertainty));
                }
            }
            (List<List<DataPoint>>, LoadUnits) n;
            if (compensateTemperature) n = CompensateTemperature(temp, compensationTemperatureC, thermalCoefficient);
            else n = (temp.Item1.Select(x => x.Select(y => new DataPoint(y.load, y.reading, y.GetForceUncertainty, y.GetElectricalUncertainty, y.GetTemperatureUncertainty)).ToList()).ToList(), temp.Item2);
            // Zero-load points are removed only now, after zero correction and temperature
            // interpolation have both used them.
            n = (n.Item1.Select(x => x.Where(y => y.load != 0).ToList()).ToList(), n.Item2);
            // Orders each run ascending then descending, as the DataPoint SortData overload
            // describes.
            n = (SortData(n.Item1), n.Item2);
            return n;
        }

        protected (List<List<DataPoint>>, LoadUnits) RoundData((List<List<DataPoint>>, LoadUnits) data, double readability)
        {
            // The tuple copy shares its lists with data, so the input lists are changed in place
            // and then returned.
            var output = data;
            for (int i = 0; i < data.Item1.Count; i++)
            {
                for (int j = 0; j < data.Item1[i].Count; j++)
                {
                    if (output.Item1[i][j].reading != null) output.Item1[i][j] = new DataPoint(output.Item1[i][j].load, RoundToReadability((double)output.Item1[i][j].reading!, readability), output.Item1[i][j].GetForceUncertainty, output.Item1[i][j].GetElectricalUncertainty, output.Item1[i][j].GetTemperatureUncertainty);
                }
            }
            return output;
        }

        /// <summary>
        /// Rounds to the nearest multiple of the readability; a readability of 0 leaves the value as
        /// it is.
        /// </summary>
        protected static double RoundToReadability(double value, double readability)
        {
            // Math.Round rounds halves to even by default; e.g. 12.37 with readability 0.05 gives
            // 247.4, then 247, then 12.35.
            return readability == 0 ? value : Math.Round(value / readability) * readability;
        }
        #endregion

        #region Temperature calculation
        /// <summary>
        /// Divides the reading by 1 − (compensation temperature − measured temperature) ×
        /// coefficient. E.g. target 23 °C, measured 28 °C and coefficient 0.0001 give a divisor of
        /// 1.0005, so 10000 becomes about 9995.00.
        /// </summary>
        protected DataPoint TemperatureCalculation(DataPointWithTemperatures point, double temperatureC, double compensationTempC, double thermalCoeff)
        {
            double factor = 1 / (1 - (compensationTempC - temperatureC) * thermalCoeff);
            return new DataPoint(point.load, (point.reading == null ? null : point.reading * factor), point.GetForceUncertainty, point.GetElectricalUncertainty, point.GetTemperatureUncertainty);
        }
        #endregion

        #region Data Reduction Methods
        /// <summary>
        /// Averages the readings at each point index over all runs, skipping nulls, and labels the
        /// result with the first run's load, so runs are matched purely by index. A point whose
        /// readings are all null divides 0 by 0 and averages to NaN.
        /// </summary>
        protected (List<(double, double)>, LoadUnits) CalculateAverageReadings((List<List<DataPoint>>, LoadUnits) data, LoadUnits outputUnits)
        {
            List<(double, double)> averagedData = new List<(double, double)>();
            //for each index, take each run at index, average it, add load value and average, return list
            for (int i = 0; i < data.Item1[0].Count; i++) //Take first run
            {
                double sum = 0;
                List<double?> readings = (from x in data.Item1 select x[i].reading).ToList();
                foreach (var reading in readings)
                {
                    if (reading == null) continue;
                    else sum += (double)reading;
                }
                sum /= readings.Where(x => x != null).Count();
                // With data units and outputUnits both OutputUnits, as in
                // PerformBasicCalculations, the conversion factor is 1.
                averagedData.Add((ConvertUnits(data.Item1[0][i].load, data.Item2, outputUnits), sum));
            }
            return (averagedData, outputUnits);
        }  //assumes first run is abscissa

        /// <summary>
        /// Measures each ascending point against the straight line from the origin through the
        /// maximum-load mean. The deviation is divided by the reading at maximum load. Descending points get
        /// null. Exactly one point may sit at the maximum load, because Single throws otherwise.
        /// </summary>
        protected (List<(double, double?)>, LoadUnits) CalculateNonLinearity((List<(double, double)>, LoadUnits) data, LoadUnits units)
        {
            double maxLoad = data.Item1.Max(x => x.Item1);
            double AscendingITotalPR = data.Item1.Single(x => x.Item1 == maxLoad).Item2 / data.Item1.Single(x => x.Item1 == maxLoad).Item1;
            (List<(double, double?)>, LoadUnits) output = (new List<(double, double?)>(), units);
            // The first index at maximum load separates ascending from descending points, since
            // runs are sorted ascending then descending.
            int AscendingMaximumLoadIndex = data.Item1.FindIndex(x => x.Item1 == maxLoad);
            for (int i = 0; i < data.Item1.Count; i++)
            {
                // E.g. maximum mean reading 2000 at load 1000 gives slope 2; a point at 500
                // reading 1003 gives |1003 − 1000| / 2000 = 0.0015, a fraction, not a percent.
                output.Item1.Add((ConvertUnits(data.Item1[i].Item1, data.Item2, units), (i <= AscendingMaximumLoadIndex ? Math.Abs(data.Item1[i].Item2 - data.Item1[i].Item1 * AscendingITotalPR) / data.Item1[AscendingMaximumLoadIndex].Item2 : null)));
            }
            return output;
        }

        /// <summary>
        /// Each descending point after the maximum is matched with the single ascending point
        /// before the maximum at the same load. The absolute reading difference is divided by the
        /// reading at maximum load, while points up to the maximum and zero loads get null. E.g.
        /// ascending 500 → 1003, descending 500 → 1009 and maximum reading 2000 give (1009 − 1003)
        /// / 2000 = 0.003.
        /// </summary>
        protected (List<(double, double?)>, LoadUnits) CalculateHystersis((List<(double, double)>, LoadUnits) data, LoadUnits outputUnits)
        {
            double maxLoad = data.Item1.Max(y => y.Item1);
            int AscendingMaximumLoadIndex = data.Item1.FindIndex(x => x.Item1 == maxLoad);
            List<(double, double?)> output = new List<(double, double?)>();

            for (int i = 0; i < data.Item1.Count; i++)
            {
                if (i <= AscendingMaximumLoadIndex || data.Item1[i].Item1 == 0) output.Add((data.Item1[i].Item1, null));
                else
                {
                    try
                    {
                        // Single throws InvalidOperationException when no ascending point, or more
                        // than one, has this load; that is reported as ArgumentException.
                        output.Add((ConvertUnits(data.Item1[i].Item1, data.Item2, outputUnits), Math.Abs(data.Item1[i].Item2 - (from x in data.Item1.GetRange(0, AscendingMaximumLoadIndex) where x.Item1 == data.Item1[i].Item1 select x.Item2).Single()) / data.Item1[AscendingMaximumLoadIndex].Item2));
                    }
                    catch (InvalidOperationException)
                    {
                        throw new ArgumentException("Invalid Data, no matching ascending point.");
                    }
                }
            }
            return (output, outputUnits);
        }

        /// <summary>
        /// Searches for the sensitivity E that minimises the worst relative deviation of any point
        /// from reading = E × (load / maximum load). Each candidate comes from a pair of points, P
        /// = (r_i + r_j) / (n_i + n_j), and the pair with the smallest worst deviation wins.
        /// Returns per-point deviations in percent, E rounded to readability, and the winning worst
        /// deviation in percent with its sign.
        /// </summary>
        protected ((List<(double, double?)>, LoadUnits), double?, double?) CalculateSEB((List<(double, double)>, LoadUnits) data, double readability)
        {
            List<(double, double)> readingAndLoads = data.Item1;
            List<(double, double?)> output = new List<(double, double?)>();
            double SEBOutput = 0, OutputPrecent = 0;
            // The list starts with a (0, null) entry, so it has one more item than the data.
            output.Add((0, null));
            double maxForceApplied = readingAndLoads.Max(point => point.Item1);
            double[] normalisedLoads = (from point in readingAndLoads select point.Item1 / maxForceApplied).ToArray();
            double[] readingsArray = (from point in readingAndLoads select point.Item2).ToArray();
            double Q = Double.MaxValue;
            double E = 0;
            for (int i = 0; i < readingAndLoads.Count; i++)
            {
                for (int j = 1 + i; j < readingAndLoads.Count; j++)
                {
                    // Since j starts at i + 1, i != j always holds; a zero normalised-load sum
                    // would divide by zero and is skipped.
                    if (i != j && normalisedLoads[i] + normalisedLoads[j] != 0)
                    {
                        double qtemp = 0;
                        double Ptemp = (readingsArray[i] + readingsArray[j]) / (normalisedLoads[i] + normalisedLoads[j]);
                        if (Ptemp == 0) continue;
                        for (int k = 0; k < readingAndLoads.Count; k++)
                        {
                            double qtemp2 = (readingsArray[k] - Ptemp * normalisedLoads[k]) / Ptemp;
                            // Keeps the largest-magnitude deviation, and ties keep the earlier
                            // one, which then sets Q's sign. E.g. loads 500 and 1000 with readings
                            // 1001 and 2000 give n = 0.5 and 1. P = 3001 / 1.5 ≈ 2000.667, the
                            // deviations are +0.000333 and −0.000333, so Q ≈ +0.0333%.
                            if (Math.Abs(qtemp2) > Math.Abs(qtemp)) qtemp = qtemp2;
                        }
                        if (Math.Abs(qtemp) < Math.Abs(Q))
                        {
                            Q = qtemp;
                            E = Ptemp;
                        }
                    }
                }
            }
            // E stays 0 when no candidate was formed, for instance with a single point, and then
            // an empty list with both values null is returned.
            if (E == 0) return ((new List<(double, double?)>(), data.Item2), null, null);
            // Each point's deviation from E × normalised load as a percentage of E, paired with
            // its unnormalised load.
            for (int i = 0; i < readingAndLoads.Count; i++) output.Add((readingAndLoads[i].Item1, (readingsArray[i] - E * normalisedLoads[i]) / E * 100));
            OutputPrecent = Q * 100;
            SEBOutput = RoundToReadability(E, readability);
            return ((output, data.Item2), SEBOutput, OutputPrecent);
        }
        #endregion

        #region Curve Fitting

        /// <summary>
        /// Core fitter that the other two overloads feed. It drops zero loads unless includeZeroes
        /// is set and always drops pairs with a null load or reading. Then it fits both directions:
        /// A maps load to reading and B maps reading to load.
        /// </summary>
        protected CalibrationCoefficients CalculateCoefficients((List<(double? load, double? reading)>, LoadUnits) data, int order, bool includeZeroes, bool forceThroughZero)
        {
            List<(double? load, double? reading)> dataList = data.Item1;
            if (!includeZeroes) dataList = dataList.Where(x => x.load != 0).ToList();
            dataList = dataList.Where(x => x.reading != null && x.load != null).ToList();
            double[] loadArray = (from x in dataList select (double)x.load).ToArray();
            double[] readingsArray = (from x in dataList select (double)x.reading).ToArray();
            if (order == 1)
            {
                // Fit.LineThroughOrigin returns only the slope, so 0 is placed as the constant
                // term.
                if (forceThroughZero) return new CalibrationCalcs.CalibrationCoefficients(new double[] { 0, Fit.LineThroughOrigin(loadArray, readingsArray) }, new double[] { 0, Fit.LineThroughOrigin(readingsArray, loadArray) }, data.Item2);
                else
                {
                    (double, double) tempA = Fit.Line(loadArray, readingsArray);
                    // Fit.Line returns (intercept, slope), so a and c are constant terms and b and
                    // d are slopes.
                    double a = tempA.Item1;
                    double b = tempA.Item2;
                    (double, double) tempB = Fit.Line(readingsArray, loadArray);
                    double c = tempB.Item1;
                    double d = tempB.Item2;
                    return new CalibrationCoefficients(new double[] { a, b }, new double[] { c, d }, data.Item2);
                }
            }
            else
            {
                // Without forcing through zero, Fit.Polynomial by QR returns order + 1
                // coefficients with the constant first.
                if (forceThroughZero)
                {
                    // !forceThroughZero is false in this branch, so MultiDim fits no intercept on
                    // the columns x, x², …; the prepended 0 fills the constant slot.
                    double[] ATemp = Fit.MultiDim(CreateMultiDegreeValues(loadArray, order), readingsArray, !forceThroughZero, DirectRegressionMethod.NormalEquations);
                    double[] A = ATemp.Prepend(0).ToArray();
                    double[] BTemp = Fit.MultiDim(CreateMultiDegreeValues(readingsArray, order), loadArray, !forceThroughZero, DirectRegressionMethod.NormalEquations);
                    double[] B = BTemp.Prepend(0).ToArray();
                    return new CalibrationCoefficients(A, B, data.Item2);
                }
                else return new CalibrationCoefficients(Fit.Polynomial(loadArray, readingsArray, order, DirectRegressionMethod.QR), Fit.Polynomial(readingsArray, loadArray, order, DirectRegressionMethod.QR), data.Item2); 
            }
        }
        /// <summary>
        /// Builds the design matrix for a fit without intercept: row i is [v, v², …, v^degree],
        /// e.g. v = 2 and degree 3 give [2, 4, 8].
        /// </summary>
        private static double[][] CreateMultiDegreeValues(double[] values, int degree)
        {
            int originalLength = values.Length;
            double[][] newValues = new double[originalLength][];
            for (int i = 0; i < originalLength; i++)
            {
                newValues[i] = new double[degree];
                double value = values[i];
                for (int j = 0; j < degree; j++) newValues[i][j] = Math.Pow(value, j + 1);
            }
            return newValues;
        }
        /// <summary>
        /// Pools every run's points into one list, so the fit sees all repetitions at each load.
        /// </summary>
        protected CalibrationCoefficients CalculateCoefficients((List<List<DataPoint>>, LoadUnits) data, int order, bool includeZeroes, bool forceThroughZero)
        {
            List<List<DataPoint>> dataLists = data.Item1;
            List<(double? load, double? reading)> dataList = new List<(double? load, double? reading)>();
            dataLists.ForEach(x => x.ForEach(y => dataList.Add((y.load, y.reading))));
            return CalculateCoefficients((dataList, data.Item2), order, includeZeroes, forceThroughZero);
        }

        /// <summary>
        /// Lifts the non-null pairs to nullable ones so the core overload can be reused.
        /// </summary>
        protected CalibrationCoefficients CalculateCoefficients((List<(double load, double reading)>, LoadUnits) data, int order, bool includeZeroes, bool forceThroughZero)
        {
            List<(double load, double reading)> dataList = data.Item1;
            List<(double? load, double? reading)> dataListConvert = new List<(double? load, double? reading)>();
            dataList.ForEach(x => dataListConvert.Add((x.Item1, x.Item2)));

            return CalculateCoefficients((dataListConvert, data.Item2), order, includeZeroes, forceThroughZero);
        }

        /// <summary>
        /// Evaluates the load-to-reading polynomial at each load; the units are passed through as a
        /// label without any conversion.
        /// </summary>
        protected (List<(double, double)>, LoadUnits) CalculateFittedCurve(double[] coeffs, List<double> loads, LoadUnits units)
        {
            return (loads.Select(x => (x, Polynomial.Evaluate(x, coeffs))).ToList(), units);
        }

        /// <summary>
        /// E.g. coefficients [0, 2] in N with a load of 1 kN evaluate at 1000 N and give 2000.
        /// </summary>
        protected double CalculateFittedCurve(CalibrationCoefficients coeffs, double load, LoadUnits units)
        {
            //convert units to fitted curve units
            return Polynomial.Evaluate(ConvertUnits(load, units, coeffs.units), coeffs.ACoefficients);
        }

        /// <summary>
        /// Reading minus fitted reading at each load, with null readings staying null; a positive
        /// value means the reading lies above the curve.
        /// </summary>
        protected (List<(double nominal, double? deviation)> deviations, LoadUnits units) CalculateDeviations((List<(double, double?)>, LoadUnits) data, CalibrationCoefficients coeffs)
        {
            return (data.Item1.Select(x => (x.Item1, x.Item2 == null ? null : x.Item2 - CalculateFittedCurve(coeffs, x.Item1, data.Item2))).ToList(), data.Item2);
        }
        #endregion

        //Imports/Outputs

        #region Input and Output functions
        public static double ConvertUnits(double number, LoadUnits unitsFrom, LoadUnits unitsTo)
        {
            // E.g. 10 kN to lbf: 10 × 1000 / 4.448221615 ≈ 2248.09.
            return number * unitsFrom.converstionToSIBaseUnit / unitsTo.converstionToSIBaseUnit;
        }

        /// <summary>
        /// Only load and intendedLoad are converted; readings stay in the instrument's own units
        /// and temperatures stay in °C.
        /// </summary>
        public (List<List<RawDataPointWithLoads>>, LoadUnits) ConvertUnits((List<List<RawDataPointWithLoads>>, LoadUnits) data, LoadUnits unitsTo)
        {
            List<List<RawDataPointWithLoads>> convertedData = (from x in data.Item1 select (from y in x select new RawDataPointWithLoads(y.load == null ? null : ConvertUnits((double)y.load!, data.Item2, unitsTo), ConvertUnits(y.intendedLoad, data.Item2, unitsTo), y.reading, y.temperatureC, y.GetForceUncertainty, y.GetElectricalUncertainty, y.GetTemperatureUncertainty)).ToList()).ToList();

            return (convertedData, unitsTo);
        }

        /// <summary>
        /// Zero-corrects every run, which must start at zero load or ArgumentException is thrown;
        /// the first point becomes 0, and null readings stay null.
        /// </summary>
        protected List<List<(double, double?)>> ReduceData(List<List<(double, double?)>> data, ZeroMethods zeroMethod) //returns a list of (row0, correctedindication)_ready to be turned into datapoint
        {
            List<List<(double, double?)>> output = new List<List<(double, double?)>>();
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i][0].Item1 != 0) throw new ArgumentException("Invalid data.  Run does not start with 0");
                output.Add(new List<(double, double?)> { (data[i][0].Item1, 0) });

                for (int j = 1; j < data[i].Count; j++)
                {
                    //Find the most recent 0 load, and subtract its reading from all subsequent readings
                    double? zeroReading = data[i].GetRange(0, j).FindLast(x => x.Item1 == 0).Item2;
                    // A zero right after another zero is measured against itself and becomes 0. A
                    // zero after loaded points keeps its difference from the previous zero, which
                    // is the drift MethodB spreads. E.g. loads 0, 100, 200, 0 with readings 2, 52,
                    // 102, 4 give 0, 50, 100, 2.
                    if (data[i][j].Item1 == 0) if (data[i][j - 1].Item1 == 0) zeroReading = data[i][j].Item2;
                    output[i].Add((data[i][j].Item1, data[i][j].Item2 - zeroReading));
                }
            }
            switch (zeroMethod)
            {
                case ZeroMethods.MethodA:
                    return output;
                // MethodB subtracts a share of the drift at the next zero. The share rises
                // linearly from none at the first loaded point after a zero to all of it at the
                // last point before the next zero. It expects a zero-load point after each loaded
                // point.
                default:
                    List<List<(double, double?)>> finalOutput = new List<List<(double, double?)>>();
                    for (int i = 0; i < output.Count; i++)
                    {
                        finalOutput.Add(new List<(double, double?)>());
                        for (int j = 0; j < output[i].Count; j++)
                        {
                            if (output[i][j].Item1 == 0) finalOutput[i].Add(output[i][j]); //if loadpoint = 0, then we don't have interpolation issues
                            else
                            {
                                int lastIndex = output[i].GetRange(0, j).FindLastIndex(x => (x.Item1 == 0));//Get the last index of zero load
                                int nextIndex = output[i].GetRange(j, output[i].Count - j).FindIndex(x => (x.Item1 == 0)) + j; //Get the next index of zero load
                                int readingsDone = output[i].GetRange(lastIndex + 1, j - lastIndex).Where(x => x.Item2 != null).Count(); //How many readings since the last zero, including the current point
                                int totalReadings = output[i].GetRange(lastIndex + 1, nextIndex - lastIndex - 1).Where(x => x.Item2 != null).Count(); //How many readings between the two zero loads
                                double? zeroDrift;
                                // A single reading between zeros takes half the drift. In the
                                // example above, points 50 and 100 with a next-zero drift of 2
                                // have 0 and 2 subtracted, giving 50 and 98.
                                if (totalReadings == 1) zeroDrift = output[i][nextIndex].Item2 / 2;
                                else zeroDrift = output[i][nextIndex].Item2 * (readingsDone - 1) / (double)(totalReadings - 1);
                                //Subtract the interpolated zero drift from the current point
                                finalOutput[i].Add((output[i][j].Item1, output[i][j].Item2 - zeroDrift));
                            }
                        }
                    }
                    return finalOutput;
            }
        }
        /// <summary>
        /// Drops zero-load points and splits each run into two groups. A point joins the ascending
        /// group when its intended load is at least the previous point's, and the descending group
        /// otherwise. Ascending points are sorted upward and descending points downward, then the
        /// groups are joined. E.g. 0, 100, 200, 300, 200, 100, 0 gives 100, 200, 300, 200, 100.
        /// </summary>
        protected List<List<RawDataPointWithLoads>> SortData(List<List<RawDataPointWithLoads>> data)
        {
            //Algorithim stated originally: while unload point < max load, do not sort.  After that point, sort.
            //This seems to work beter.
            List<List<RawDataPointWithLoads>> output = new List<List<RawDataPointWithLoads>>();
            foreach (List<RawDataPointWithLoads> run in data)
            {
                List<RawDataPointWithLoads> ascending = new List<RawDataPointWithLoads>();
                List<RawDataPointWithLoads> descending = new List<RawDataPointWithLoads>();
                // The comparison is with the immediately preceding raw point, zero-load ones
                // included, so a load right after a return to zero counts as ascending.
                for (int i = 0; i < run.Count; i++)
                {
                    if (run[i].intendedLoad == 0) continue;
                    else if (i == 0) ascending.Add(run[i]);
                    else if (run[i - 1].intendedLoad <= run[i].intendedLoad) ascending.Add(run[i]);
                    else descending.Add(run[i]);
                }
                ascending.Sort((x, y) => x.intendedLoad.CompareTo(y.intendedLoad));
                descending.Sort((x, y) => y.intendedLoad.CompareTo(x.intendedLoad));
                output.Add(ascending.Concat(descending).ToList());
            }
            return output;
        }

        protected List<List<(double, double?)>> SortData(List<List<(double, double?)>> data)
        {
            // Each pair is wrapped in a RawDataPointWithLoads with these zero-returning delegates,
            // sorted by the shared overload, and unwrapped to (intended load, reading).
            static (double, LoadUnits) ZeroUncertainty((double, LoadUnits) input) => (0, input.Item2);
            static (double, LoadUnits) ZeroTemperatureUncertainty((double, TempUnits) input) => (0, PoundForce);

            return SortData(data.Select(x => x.Select(y => new RawDataPointWithLoads(y.Item1, y.Item1, y.Item2, null, ZeroUncertainty, ZeroUncertainty, ZeroTemperatureUncertainty)).ToList()).ToList()).Select(x => x.Select(y => (y.intendedLoad, y.reading)).ToList()).ToList();
        }
        /// <summary>
        /// Uses each point's load as both load and intended load for sorting, then rebuilds
        /// DataPoints; the wrapped load comes from a non-null double, so the cast holds.
        /// </summary>
        protected List<List<DataPoint>> SortData(List<List<DataPoint>> data)
        {
            return SortData(data.Select(x => x.Select(y => new RawDataPointWithLoads(y.load, y.load, y.reading, null, y.GetForceUncertainty, y.GetElectricalUncertainty, y.GetTemperatureUncertainty)).ToList()).ToList()).Select(x => x.Select(y => new DataPoint((double)y.load!, y.reading, y.GetForceUncertainty, y.GetElectricalUncertainty, y.GetTemperatureUncertainty)).ToList()).ToList();
        }
        #endregion
    }
}
