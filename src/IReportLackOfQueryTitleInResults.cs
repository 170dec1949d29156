namespace MascotErrorTolerantSearchMsmsReader
{
    /// <summary>
    /// Tells the user that chosen files lack query titles and asks how to go on.
    /// </summary>
    public interface IReportLackOfQueryTitleInResults
    {
        ContinuationAction ReportLackOfQueryTitles();
    }
}
