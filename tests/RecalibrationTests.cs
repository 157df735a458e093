/*
 * Checks how coefficients from a previous calibration set the Class A and Class AA recal dates and
 * lower force limits. The cases cover drift against the previous coefficients, the same previous
 * coefficients in newtons, no drift, and a requested recal date. Where the drift is too large for
 * a requested date, the lower force limit rises and its flag turns true.
 */
using CalibrationCalcs;
using Xunit;
using static CalibrationCalcs.CalibrationCalcs;

namespace CalibrationCalcs.Tests;

public class RecalibrationTests
{
    /// <summary>
    /// Holds the previous calibration's coefficient pair in lbf and its date, which is one year
    /// before the calibration date.
    /// </summary>
    internal static readonly (CalibrationCoefficients, DateOnly) Previous =
        (new CalibrationCoefficients(new[] { 0, 0.00000823 }, new[] { 0, 121500.0 }, PoundForce), new DateOnly(2022, 8, 14));

    [Fact]
    public void DriftAgainstPreviousCoefficientsSetsTheRecalDates()
    {
        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, Previous);

        Assert.Equal(new DateOnly(2023, 12, 20), calcs.ClassARecalDates[1]);
        Assert.Equal(new DateOnly(2023, 9, 8), calcs.ClassAARecalDates[1]);
        // Drift alone leaves the Class A limit at 400 times the lower limit factor and leaves its
        // flag false.
        Assert.Equal((400 * calcs.FittedCurveLLFs[1], false), calcs.FittedCurveClassALowerForceRanges[1]);
    }

    [Fact]
    public void PreviousCoefficientsInOtherUnitsGiveTheSameRecalDates()
    {
        // There are about 4.448 N in one lbf.
        const double newtonsPerPound = 4.4482216152605;
        // These are the same coefficients expressed in newtons. The per-load coefficient is
        // divided by the factor and the per-reading coefficient is multiplied by it, so the drift,
        // and therefore the dates, stay the same.
        var inNewtons = (new CalibrationCoefficients(new[] { 0, 0.00000823 / newtonsPerPound }, new[] { 0, 121500 * newtonsPerPound }, Newtons), new DateOnly(2022, 8, 14));

        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, inNewtons);

        Assert.Equal(new DateOnly(2023, 12, 20), calcs.ClassARecalDates[1]);
        Assert.Equal(new DateOnly(2023, 9, 8), calcs.ClassAARecalDates[1]);
    }

    [Fact]
    public void NoDriftIsCappedAtTwoYearsWithoutARequestedDate()
    {
        // Uses this calibration's own order-1 fit as the previous coefficients, so the drift is
        // zero.
        var fitted = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce).FittedCurveCoefficients[0];

        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, (fitted, new DateOnly(2022, 8, 14)));

        // With no drift, the date is capped at two years after the calibration date.
        Assert.Equal(new DateOnly(2025, 8, 14), calcs.ClassARecalDates[0]);
        Assert.Equal(new DateOnly(2025, 8, 14), calcs.ClassAARecalDates[0]);
    }

    [Fact]
    public void ARequestedDateRaisesTheLowerForceLimitOrCannotBeMet()
    {
        var requested = new DateOnly(2024, 8, 14);

        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, Previous, requested);

        // Order 2: the limit moves to the load above the last point that drifts too much for the date.
        Assert.Equal(((double?)100000, true), calcs.FittedCurveClassALowerForceRanges[1]);
        // The Class AA limit has to rise much higher, to 180000, to meet the same requested date.
        Assert.Equal(((double?)180000, true), calcs.FittedCurveClassAALowerForceRanges[1]);
        Assert.Equal(requested, calcs.ClassARecalDates[1]);
        Assert.Equal(requested, calcs.ClassAARecalDates[1]);
        // Order 1: the top load drifts too much for Class AA, so there is neither a limit nor a date.
        Assert.Equal(((double?)80000, true), calcs.FittedCurveClassALowerForceRanges[0]);
        // The true flag marks the limit as driven by the requested date, even where no limit can
        // be found.
        Assert.Equal(((double?)null, true), calcs.FittedCurveClassAALowerForceRanges[0]);
        Assert.Null(calcs.ClassAARecalDates[0]);
    }

    [Fact]
    public void ARequestedDateBeforeTheDriftDateIsTakenAsItIs()
    {
        // This requested date comes before the date the drift allows, so it is used as it is and
        // the limits stay unchanged.
        var requested = new DateOnly(2023, 10, 14);

        var calcs = SampleRuns.Calibrate(SampleRuns.Runs(), PoundForce, Previous, requested);

        Assert.Equal(requested, calcs.ClassARecalDates[1]);
        Assert.Equal((400 * calcs.FittedCurveLLFs[1], false), calcs.FittedCurveClassALowerForceRanges[1]);
    }
}
