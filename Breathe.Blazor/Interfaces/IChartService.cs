/*
 * Declares the chart-building contract the pages depend on. Each method turns readings, alarms or
 * reading histories into Plotly traces or annotations, and Program.cs registers ChartService for
 * it as a singleton.
 */
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Plotly.Blazor.LayoutLib;
using Plotly.Blazor.Traces;

namespace Breathe.Blazor.Interfaces;

/// <summary>
/// Builds the Plotly traces and annotations that the pages draw.
/// </summary>
public interface IChartService
{
    Scatter CreateReadingVsTimeSeries(List<IReading> readings, IDevice device, string selectedSensor, PmUnits units);
    Mesh3D CreateMeshSeries(List<IReading> readings, IDevice device);
    List<Scatter> CreateLiveChart(List<Reading> readings, IDevice device, int sensorIndex, bool pmaSelected, bool pmbSelected,
        bool pmcSelected, bool pmdSelected);
    List<Annotation> CreateAlarmAnnotations(List<IAlarm> alarms);
    List<Bar> CreateDashboardChart(List<IReadingHistory> readings);
    /// <summary>
    /// When a caller leaves xOffset and yOffset out, they default to 0 and -40.
    /// </summary>
    Annotation CreateChartAnnotation(DateTime date, string text, int xOffset = 0, int yOffset = -40);
}
