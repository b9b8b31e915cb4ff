/*
 * Builds Plotly.Blazor chart objects from device data: a scatter trace of one sensor over time, a
 * 3D mesh of bin counts against bin sizes, up to four live scatter traces chosen by flags, bar
 * traces grouped by device name, and text annotations. Each public method stands alone and shares
 * only the logger and the unit divisor. Every method logs any exception under its own name and
 * rethrows it. Reading and alarm timestamps are converted to local time, while dashboard
 * timestamps and annotation dates are used as given.
 */
using Breathe.Blazor.Interfaces;
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Microsoft.Extensions.Logging;
using Plotly.Blazor.Traces;
using Plotly.Blazor.Traces.Mesh3DLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Plotly.Blazor.Traces.ScatterLib;
using Plotly.Blazor.LayoutLib;

namespace Breathe.Blazor.Services;

/// <summary>
/// Holds no state beyond the injected logger, so results depend only on the arguments of each call.
/// </summary>
public class ChartService : IChartService
{
    /// <summary>
    /// Divisor applied to a reading value whenever the requested units are not PmUnits.ug, turning
    /// µg/m3 into mg/m3.
    /// </summary>
    private const int mgConversion = 1000;
    private readonly ILogger<ChartService> _logger;

    public ChartService(ILogger<ChartService> logger)
    {
    _logger = logger;
    }

    /// <summary>
    /// Scans each reading's Rdgs for the key equal to selectedSensor and adds one point per reading
    /// that has it. Readings with null Rdgs or without that key add nothing, so X and Y keep the
    /// same length. Any units value other than ug takes the mg path.
    /// </summary>
    public Scatter CreateReadingVsTimeSeries(List<IReading> readings, IDevice device,
    string selectedSensor, PmUnits units)
    {
        try
        {
            List<object> timeStamps = [];
            List<object> values = [];

            foreach (var r in readings)
            {
                if (r.Rdgs != null)
                {
                    foreach (var sensorPair in r.Rdgs)
                    {
                        if (sensorPair.Key == selectedSensor)
                        {
                            // The timestamp is added only once a matching key is found, keeping it
                            // paired with the value added just below.
                            timeStamps.Add(r.Ts.ToLocalTime());

                            var calibratedValue = sensorPair.Value;

                            if (units == PmUnits.ug) // Scenario for Ug/m3
                            {
                                values.Add(calibratedValue);
                                // Stopping at the first match means each reading contributes at
                                // most one point.
                                break;
                            }

                            // Scenario for mg/m3
                            values.Add(calibratedValue / mgConversion);
                            break;
                        }
                    }
                }
            }

            // The trace is named from the device name and the sensor key, so traces for different
            // devices on one chart stay apart.
            var scatter = new Scatter
            {
                X = timeStamps,
                Y = values,
                Name = $"{device.Name} {selectedSensor}" // Name the line with device and sensor name
            };

            return scatter;
        }
        catch (Exception ex)
        {
            // The method name is the whole log message; the bare throw keeps the original
            // exception and its stack trace for the caller.
            _logger.LogError(ex, nameof(CreateReadingVsTimeSeries));
            throw;
        }
    }

    /// <summary>
    /// Emits one mesh vertex per bin per reading: X is the time of day, Y the configured size for
    /// that bin position, Z the count. device.Settings.BinSizes must have at least as many entries
    /// as any reading's Bins, because the same index reads both. A null device raises a plain
    /// Exception, which is logged and rethrown like any other.
    /// </summary>
    public Mesh3D CreateMeshSeries(List<IReading> readings, IDevice device)
    {
        try
        {
            if (device == null)
            {
                throw new Exception("The device cannot be null");
            }

            const string colorA = "rgb(300,100,200)"; // Purple

            List<object> timeStamps = [];
            List<object> sizes = [];
            List<object> counts = [];

            foreach (var r in readings)
            {
                // Reset for every reading so bin i always pairs with BinSizes[i]; a reading with
                // three bins yields three vertices with sizes BinSizes[0], [1] and [2].
                var index = 0;

                // Iterate over each row of the bins array of the reading and append 
                // that data to the mesh series
                foreach (var bin in r.Bins)
                {
                    // Formatted as HH:mm:ss, so readings from different days at the same second
                    // share one X label.
                    timeStamps.Add(r.Ts.ToLocalTime().ToString("HH:mm:ss"));
                    sizes.Add(device.Settings.BinSizes[index]);
                    counts.Add(r.Bins[index]);

                    index++;
                }
            }

            var mesh = new Mesh3D
            {
                X = timeStamps,
                Y = sizes,
                Z = counts,
                Name = device.Name,
                Color = colorA,
                Lighting = new Lighting
                {
                    Fresnel = 0.1M,
                    Roughness = 0.1M
                },
                FlatShading = true
            };

            return mesh;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateMeshSeries));
            throw;
        }
    }

    /// <summary>
    /// sensorIndex is the position of the first of four consecutive entries in each Rdgs; flags A
    /// to D read offsets 0 to 3 from it. With sensorIndex 2 and only B and D set, entries 3 and 5
    /// are read. Each Rdgs needs an entry at the highest selected offset, or ElementAt throws and
    /// the error is logged and rethrown. Units come from device.Settings.Units, not from a
    /// parameter.
    /// </summary>
    public List<Scatter> CreateLiveChart(List<Reading> readings, IDevice device,
    int sensorIndex, bool pmaSelected, bool pmbSelected,
    bool pmcSelected, bool pmdSelected)
    {
        try
        {
            var scatterList = new List<Scatter>();

            List<object> pmA_Timestamps = [];
            List<object> pmA_Values = [];

            List<object> pmB_Timestamps = [];
            List<object> pmB_Values = [];

            List<object> pmC_Timestamps = [];
            List<object> pmC_Values = [];

            List<object> pmD_Timestamps = [];
            List<object> pmD_Values = [];

            // A reading with null Rdgs is skipped for all four series, so each series' timestamps
            // and values stay aligned.
            foreach (var r in readings)
            {
                if (r.Rdgs != null)
                {
                    if (pmaSelected)
                    {
                        pmA_Timestamps.Add(r.Ts.ToLocalTime());

                        if (device.Settings.Units == PmUnits.ug) // Scenario for Ug/m3
                        {
                            pmA_Values.Add(r.Rdgs.ElementAt(sensorIndex).Value);
                        }
                        else // Scenario for mg/m3
                        {
                            pmA_Values.Add(r.Rdgs.ElementAt(sensorIndex).Value / mgConversion);
                        }
                    }

                    if (pmbSelected)
                    {
                        pmB_Timestamps.Add(r.Ts.ToLocalTime());

                        if (device.Settings.Units == PmUnits.ug) // Scenario for Ug/m3
                        {
                            pmB_Values.Add(r.Rdgs.ElementAt(sensorIndex + 1).Value);
                        }
                        else // Scenario for mg/m3
                        {
                            pmB_Values.Add(r.Rdgs.ElementAt(sensorIndex + 1).Value / mgConversion);
                        }
                    }

                    if (pmcSelected)
                    {
                        pmC_Timestamps.Add(r.Ts.ToLocalTime());

                        if (device.Settings.Units == PmUnits.ug) // Scenario for Ug/m3
                        {
                            pmC_Values.Add(r.Rdgs.ElementAt(sensorIndex + 2).Value);
                        }
                        else // Scenario for mg/m3
                        {
                            pmC_Values.Add(r.Rdgs.ElementAt(sensorIndex + 2).Value / mgConversion);
                        }
                    }

                    if (pmdSelected)
                    {
                        pmD_Timestamps.Add(r.Ts.ToLocalTime());

                        if (device.Settings.Units == PmUnits.ug) // Scenario for Ug/m3
                        {
                            pmD_Values.Add(r.Rdgs.ElementAt(sensorIndex + 3).Value);
                        }
                        else // Scenario for mg/m3
                        {
                            pmD_Values.Add(r.Rdgs.ElementAt(sensorIndex + 3).Value / mgConversion);
                        }
                    }
                }
            }

            // Only the selected traces are built, and none while ReadingHistory is empty, because
            // their names read keys from device.ReadingHistory[0] at their own offsets.
            var hasHistory = device.ReadingHistory.Count > 0;
            var pmAScatterPlot = pmaSelected && hasHistory ? new Scatter
            {
                X = pmA_Timestamps,
                Y = pmA_Values,
                Name = $"{device.Name} {device.ReadingHistory[0].Rdgs.ElementAt(sensorIndex).Key} {device.Settings.Units}/m3" // Name the line with device and sensor name
            } : null;

            var pmBScatterPlot = pmbSelected && hasHistory ? new Scatter
            {
                X = pmB_Timestamps,
                Y = pmB_Values,
                Name = $"{device.Name} {device.ReadingHistory[0].Rdgs.ElementAt(sensorIndex + 1).Key} {device.Settings.Units}/m3" // Name the line with device and sensor name
            } : null;

            var pmCScatterPlot = pmcSelected && hasHistory ? new Scatter
            {
                X = pmC_Timestamps,
                Y = pmC_Values,
                Name = $"{device.Name} {device.ReadingHistory[0].Rdgs.ElementAt(sensorIndex + 2).Key} {device.Settings.Units}/ m3" // Name the line with device and sensor name
            } : null;

            var pmDScatterPlot = pmdSelected && hasHistory ? new Scatter
            {
                X = pmD_Timestamps,
                Y = pmD_Values,
                Name = $"{device.Name} {device.ReadingHistory[0].Rdgs.ElementAt(sensorIndex + 3).Key} {device.Settings.Units}/m3" // Name the line with device and sensor name
            } : null;

            // Traces are added in A to D order, and only those built above. With no flags set, or
            // no history, the result is an empty list.
            if (pmAScatterPlot != null) scatterList.Add(pmAScatterPlot);
            if (pmBScatterPlot != null) scatterList.Add(pmBScatterPlot);
            if (pmCScatterPlot != null) scatterList.Add(pmCScatterPlot);
            if (pmDScatterPlot != null) scatterList.Add(pmDScatterPlot);

            return scatterList;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateLiveChart));
            throw;
        }
    }

    /// <summary>
    /// Creates one annotation per alarm at its local start time and its Rdg value, labelled Alarm,
    /// with the arrow tail 40 px straight above the point. An empty list gives an empty result.
    /// </summary>
    public List<Annotation> CreateAlarmAnnotations(List<IAlarm> alarms)
    {
        try
        {
            var annotations = new List<Annotation>();

            foreach (var alarm in alarms)
            {
                var annotation = new Annotation
                {
                    X = alarm.StartTime.ToLocalTime(),
                    Y = alarm.Rdg,
                    Text = "Alarm",
                    ShowArrow = true,
                    Arrowhead = 1,
                    Ax = 0,
                    Ay = -40,
                    XRef = "X",
                    YRef = "y",
                };

                annotations.Add(annotation);
            }

            return annotations;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateAlarmAnnotations));
            throw;
        }
    }

    /// <summary>
    /// Produces one bar trace per distinct device name, each holding every non-null reading with
    /// that name. Readings named A, B, A give two traces: A with two bars and B with one. Each name
    /// rescans the whole list, so the work grows with names times readings.
    /// </summary>
    public List<Bar> CreateDashboardChart(List<IReadingHistory> readings)
    {
        try
        {
            // With a null list the lifted comparison is false, so null and empty input both fall
            // through to the default return.
            if (readings?.Count > 0)
            {
                List<Bar> barList = new();

                // Null entries are skipped here as in the loop below.
                IEnumerable<string> devices = readings.Where(x => x != null).Select(x => x.Name).Distinct();

                foreach (var name in devices)
                {
                    // Null and empty names are distinct both for Distinct and for the equality
                    // test below, so input with both yields two separate traces labelled No Data.
                    var dataName = string.IsNullOrEmpty(name) ? "No Data" : name;

                    List<object> timestamps = new();
                    List<object> dashboardRdg = new();

                    foreach (var reading in readings)
                    {
                        if (reading != null && reading.Name == name)
                        {
                            timestamps.Add(reading.Timestamp);
                            dashboardRdg.Add(reading.Rdg);
                        }
                    }

                    barList.Add(new Bar
                    {
                        X = timestamps,
                        Y = dashboardRdg,
                        Name = dataName ?? ""
                    });
                }

                return barList;
            }

            // Returns null rather than an empty list when there is no input, so callers must check
            // for null.
            return default;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateDashboardChart));
            throw;
        }
    }

    /// <summary>
    /// Marks a point in time at Y = 0, with arrowhead style 1. The default offset of -40 places
    /// the label 40 px above the point. An empty or null text throws ArgumentNullException, and
    /// that exception is logged and rethrown.
    /// </summary>
    public Annotation CreateChartAnnotation(DateTime date, string text, int xOffset = 0, int yOffset = -40)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentNullException(nameof(text));
            }

            // The date is used as given, without the local-time conversion CreateAlarmAnnotations
            // applies to alarm start times.
            var annotation = new Annotation
            {
                X = date,
                Y = 0,
                Text = text,
                ShowArrow = true,
                Arrowhead = 1,
                Ax = xOffset,
                Ay = yOffset,
                XRef = "X",
                YRef = "y"
            };

            return annotation;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateChartAnnotation));
            throw;
        }
    }
}
