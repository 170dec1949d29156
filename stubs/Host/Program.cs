// Stand-in for the host LC-MS application: it finds the plug-in's import methods through MEF in the
// folder that holds it, calls one and prints the rows it returns.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;

namespace Host
{
    public static class Program
    {
        private const string ContractName = "Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2";

        /// <summary>
        /// With file paths, calls the import method that takes them; with none, the one that asks
        /// for files in a dialog.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            using (var container = new CompositionContainer(new DirectoryCatalog(folder)))
            {
                var fromDialog = container.GetExports<Func<IEnumerable<IDictionary<string, object>>>, IDictionary<string, object>>(ContractName).Single();
                var fromFiles = container.GetExports<Func<object, IEnumerable<IDictionary<string, object>>>, IDictionary<string, object>>(ContractName).Single();
                foreach (var metadata in new[] { fromDialog.Metadata, fromFiles.Metadata })
                {
                    Console.WriteLine("Import method: " + string.Join(", ", metadata.Select(m => m.Key + "=" + m.Value)));
                }

                var rows = args.Length == 0 ? fromDialog.Value() : fromFiles.Value(args);
                if (rows == null)
                {
                    Console.WriteLine("The import was cancelled.");
                    return 1;
                }
                foreach (var row in rows)
                {
                    Console.WriteLine();
                    foreach (var value in row)
                    {
                        Console.WriteLine(value.Key + ": " + value.Value);
                    }
                }
            }
            return 0;
        }
    }
}
