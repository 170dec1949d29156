using System.Collections.Generic;

namespace MascotErrorTolerantSearchMsmsReader
{
    /// <summary>
    /// Lists the chosen files that have no query titles and asks how to go on, with the same
    /// buttons as ReportNoQueryTitlesForm.
    /// </summary>
    public class ReportSomeMissingQueryTitlesForm : ReportNoQueryTitlesForm
    {
        public ReportSomeMissingQueryTitlesForm(List<string> files)
            : base("These files have no query titles, so their peptides can't be matched to the spectra by title:", files)
        {
        }
    }
}
