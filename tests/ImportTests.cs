using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows.Forms;
using MascotErrorTolerantSearchMsmsReader;
using MascotErrorTolerantSearchMsmsReader.Properties;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Calls the import methods as the host does: found through MEF by the contract name.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// The host finds the import methods by this contract name. Single() fails the test unless
        /// exactly one export of the asked delegate type carries it.
        /// </summary>
        private const string ContractName = "Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2";

        private static Lazy<T, IDictionary<string, object>> ImportMethod<T>(CompositionContainer container)
        {
            var import = container.GetExports<T, IDictionary<string, object>>(ContractName).Single();
            Assert.Equal("Mascot", import.Metadata["Title"]);
            Assert.Equal("MascotErrorTolerant", import.Metadata["Identifier"]);
            Assert.Equal("MgfFileBuiltIn", import.Metadata["MsmsExportMethod"]);
            Assert.Equal("Mascot", import.Metadata["OverridesBuiltInMethod"]);
            return import;
        }

        [Fact]
        public void ImportsTheNamedFiles()
        {
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(ReaderApi).Assembly)))
            {
                var import = ImportMethod<Func<object, IEnumerable<IDictionary<string, object>>>>(container);

                // results.xml gives two rows and untitled.xml one, in the order the files are
                // named.
                var rows = import.Value(new[] { ReaderTests.DataFile("results.xml"), ReaderTests.DataFile("untitled.xml") }).ToList();

                Assert.Equal(new[] { "MEPTIDSK", "ASTK", "VHLTPEEK" }, rows.Select(row => row["PeptideSequence"]));
                // The hit of untitled.xml is expected with an empty title, not null.
                Assert.Equal(new[] { "scan 101", "scan 102", "" }, rows.Select(row => row["QueryTitle"]));
            }
        }

        /// <summary>
        /// Answers each window in turn: the file dialog with the files named (a space between two,
        /// none to cancel it), a report form with the button named.
        /// </summary>
        [Theory]
        [InlineData(new[] { "untitled.xml", "Choose other files", "results.xml" }, "ReportNoQueryTitlesForm", 2)]
        [InlineData(new[] { "untitled.xml", "Continue anyway" }, "ReportNoQueryTitlesForm", 1)]
        [InlineData(new[] { "results.xml untitled.xml", "Cancel" }, "ReportSomeMissingQueryTitlesForm", null)]
        [InlineData(new[] { "" }, "", null)]
        public void ImportsTheFilesChosenInTheDialog(string[] answers, string reportForm, int? rowCount)
        {
            var reports = new List<string>();
            var pending = new Queue<string>(answers);
            Form answered = null;
            // A Windows Forms timer ticks only while a message loop runs. Here that is the modal
            // windows the import opens, so the answers arrive while the Value() call below is
            // still waiting.
            using (var timer = new Timer { Interval = 200 })
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(ReaderApi).Assembly)))
            {
                timer.Tick += (sender, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    // A form that was already answered may stay open a while, so it is skipped.
                    // This keeps one answer per window.
                    if (form == null || form == answered || pending.Count == 0)
                    {
                        return;
                    }
                    answered = form;
                    var answer = pending.Dequeue();
                    // The file dialog is told apart by its title. Every other window is taken as a
                    // report, and its type name is recorded for the assertion.
                    if (form.Text != Resources.ImportFilesDialogTitle)
                    {
                        reports.Add(form.GetType().Name);
                        ReportFormTests.Press(form, answer);
                        return;
                    }
                    // Each path is quoted and the paths are joined by spaces, which is how several
                    // files are typed into the file name box.
                    var files = answer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(f => "\"" + ReaderTests.DataFile(f) + "\"");
                    ReportFormTests.Descendants(form).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = string.Join(" ", files);
                    ReportFormTests.Press(form, answer.Length == 0 ? "Cancel" : "Open");
                };
                timer.Start();

                // The argument-free import opens the dialog itself. A null result stands for a
                // cancelled import.
                var rows = ImportMethod<Func<IEnumerable<IDictionary<string, object>>>>(container).Value();

                Assert.Equal(rowCount, rows == null ? (int?)null : rows.Count());
                Assert.Equal(reportForm, string.Join(" ", reports));
                // All answers must have been used, so every expected window did appear.
                Assert.Empty(pending);
            }
        }
    }
}
