/*
 * Exposes Mascot XML import as two MEF exports that turn result files into the export dictionary
 * format. The interactive export lets the user pick files. When some or all files have hits but no
 * query titles, it asks whether to continue, pick other files or cancel. The options export takes
 * file paths directly and shows no dialog. Both go through Import, which reads each file with
 * MascotSearchResultsReader.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;

namespace MascotErrorTolerantSearchMsmsReader
{
    using MsmsImportExport;
    using Properties;

    public static class ReaderApi
    {
        /// <summary>
        /// Both overloads share the same contract name and metadata, so the host treats them as one
        /// import method with and without options.
        /// </summary>
        [Export("Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2")]
        [ExportMetadata("Title", "Mascot")]
        [ExportMetadata("Identifier", "MascotErrorTolerant")]
        [ExportMetadata("MsmsExportMethod", "MgfFileBuiltIn")]
        [ExportMetadata("OverridesBuiltInMethod", "Mascot")]
        public static IEnumerable<IDictionary<string, object>> ImportFromXml()
        {
            var results = new List<MsmsSearchResults>();
            var chooseFiles = true;
            while (chooseFiles)
            {
                using (var dialog = new OpenFileDialog
                {
                    Filter = Resources.ImportFilesDialogFilter,
                    Multiselect = true,
                    SupportMultiDottedExtensions = true,
                    Title = Resources.ImportFilesDialogTitle
                })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        // Closing the file dialog without choosing files cancels the import and
                        // returns null.
                        return null;
                    }

                    var filesWithMissingQueryTitle = new List<string>();
                    // Import also fills the list with the files whose hits all lack a query title.
                    results.AddRange(Import(dialog.FileNames, filesWithMissingQueryTitle));

                    if (!filesWithMissingQueryTitle.Any())
                    {
                        chooseFiles = false;
                        continue;
                    }

                    IReportLackOfQueryTitleInResults reporter;
                    // If every selected file lacks titles, the "no titles" form is shown;
                    // otherwise the form lists only the affected files.
                    if (filesWithMissingQueryTitle.Count == dialog.FileNames.Count())
                    {
                        reporter = new ReportNoQueryTitlesForm();
                    }
                    else
                    {
                        reporter = new ReportSomeMissingQueryTitlesForm(filesWithMissingQueryTitle);
                    }

                    var result = reporter.ReportLackOfQueryTitles();
                    (reporter as IDisposable)?.Dispose();

                    switch (result)
                    {
                        case ContinuationAction.ContinueAnyway:
                            chooseFiles = false;
                            break;
                        case ContinuationAction.ChooseOtherFiles:
                            // The current selection is discarded and the dialog is shown again, so
                            // only files from the final selection are returned.
                            results.Clear();
                            break;
                        case ContinuationAction.Cancel:
                            return null;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // The conversion to the export format runs lazily, when the caller enumerates the
            // result.
            return results.SelectMany(result => result.ToExportFormat());
        }

        [Export("Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2")]
        [ExportMetadata("Title", "Mascot")]
        [ExportMetadata("Identifier", "MascotErrorTolerant")]
        [ExportMetadata("MsmsExportMethod", "MgfFileBuiltIn")]
        [ExportMetadata("OverridesBuiltInMethod", "Mascot")]
        public static IEnumerable<IDictionary<string, object>> ImportFromXml(object options)
        {
            // The options must be a string array of file paths; files without query titles are not
            // reported on this path.
            return Import((string[])options, new Collection<string>()).SelectMany(result => result.ToExportFormat());
        }

        /// <summary>
        /// Reads every file in order; an exception from any file stops the whole import.
        /// </summary>
        private static IEnumerable<MsmsSearchResults> Import(IEnumerable<string> files, ICollection<string> filesWithMissingQueryTitle)
        {
            var results = new List<MsmsSearchResults>();
            foreach (var info in files.Select(f => new FileInfo(f)))
            {
                using (var stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new MascotSearchResultsReader(stream))
                {
                    var result = reader.ReadResults();
                    // A file is flagged only when it has at least one hit and none of its hits has
                    // a query title; a file with no hits is never flagged.
                    if (result.Hits.Any() && !result.Hits.Any(hit => hit.HasQueryTitle))
                    {
                        filesWithMissingQueryTitle.Add(info.FullName);
                    }

                    results.Add(result);
                }
            }

            return results;
        }
    }
}
