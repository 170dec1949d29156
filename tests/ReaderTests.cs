using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MascotErrorTolerantSearchMsmsReader;
using MascotErrorTolerantSearchMsmsReader.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// This opens the root and declares modification 1 only. Each case appends the rest and
        /// closes the root.
        /// </summary>
        private const string VariableMods = "<mascot_search_results><variable_mods><modification identifier='1'><name>Oxidation (M)</name></modification></variable_mods>";

        internal static string DataFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        private static List<IDictionary<string, object>> Read(Stream stream)
        {
            using (var reader = new MascotSearchResultsReader(stream))
            {
                return reader.ReadResults().ToExportFormat().ToList();
            }
        }

        private static List<IDictionary<string, object>> Read(string xml)
        {
            return Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void ReadsAResultsFile()
        {
            var rows = Read(File.OpenRead(DataFile("results.xml")));

            Assert.Equal(2, rows.Count);
            var row = rows[0];
            // Position -1 is the N-terminus. The other positions are zero-based residue indexes.
            Assert.Equal("[PeptideModification(description=Oxidation (M), position=0, detail=); " +
                         "PeptideModification(description=Methyl (D), position=5, detail=); " +
                         "PeptideModification(description=Acetyl (Protein N-term), position=-1, detail=)]", row["Modifications"]);
            Assert.Equal("P02769", row["ProteinAccession"]);
            Assert.Equal("Serum albumin", row["ProteinDescription"]);
            // Row values are boxed objects, so the expected value must be a double. An int 69293
            // would not be equal to it.
            Assert.Equal(69293.0, row["ProteinMass"]);
            Assert.Contains("Name=SwissProt,", (string)row["Database"]);
            Assert.Contains("Name=contaminants,", (string)rows[1]["Database"]);
            Assert.Equal("MassTolerance(value=0.5, unit=DaltonMassUnit)", row["FragmentTolerance"]);
            Assert.Contains("Enzyme(name=Trypsin, missedCleavages=1)", (string)row["Metadata"]);
            Assert.Contains("Audit(kind=Person, id=PERSON_DOC_OWNER, Name=A. Chemist,", (string)row["Metadata"]);
        }

        [Fact]
        public void TakesTheDatabaseThatTheAccessionPrefixNumbers()
        {
            // The names run "1::db1" to "12::db12". The prefix "12" must pick db12 and not be
            // taken as "1".
            var names = string.Join(" ", Enumerable.Range(1, 12).Select(n => n + "::db" + n));
            var rows = Read("<mascot_search_results><header><DB>" + names + "</DB></header>" +
                            "<hits><hit><protein accession='12::P1'><peptide/></protein></hit></hits></mascot_search_results>");

            Assert.Contains("Name=db12,", (string)rows[0]["Database"]);
        }

        [Theory]
        [InlineData("<results/>", "ExpectedRootElementNotFound")]
        [InlineData("<mascot_search_results><hits></mascot_search_results>", "IncorrectlyFormattedFile")]
        [InlineData(VariableMods + "<hits><hit><protein accession='P1'><peptide><pep_var_mod_pos>0.20.0</pep_var_mod_pos></peptide></protein></hit></hits></mascot_search_results>", "UnrecognisedModifierId")]
        [InlineData(VariableMods + "<variable_mods><modification identifier='1'><name>Phospho (ST)</name></modification></variable_mods></mascot_search_results>", "ErrorReadingModifications")]
        [InlineData("<mascot_search_results><fixed_mods><modification identifier='1'><name>Unsited</name></modification></fixed_mods></mascot_search_results>", "ErrorReadingModifications")]
        public void RefusesAFaultyFile(string xml, string message)
        {
            var exception = Assert.Throws<InvalidOperationException>(() => Read(xml));

            // Each message resource is formatted with '2' for its placeholder. Only the start of
            // the exception message is compared.
            Assert.StartsWith(string.Format(Resources.ResourceManager.GetString(message), '2'), exception.Message);
        }

        [Fact]
        public void PlacesFixedModificationsAtTheirSites()
        {
            // ACK follows "-", so the protein N-terminal acetyl applies at -1. Its C is at 1, and
            // the C-terminus sits at 3, the sequence length.
            var rows = Read("<mascot_search_results><fixed_mods>" +
                            "<modification identifier='1'><name>Acetyl (Protein N-term)</name></modification>" +
                            "<modification identifier='2'><name>Carbamidomethyl (C)</name></modification>" +
                            "<modification identifier='3'><name>Amidated (C-term)</name></modification></fixed_mods>" +
                            "<hits><hit><protein accession='P1'>" +
                            "<peptide><pep_res_before>-</pep_res_before><pep_seq>ACK</pep_seq><pep_res_after>L</pep_res_after></peptide>" +
                            "<peptide><pep_res_before>K</pep_res_before><pep_seq>LC</pep_seq><pep_res_after>-</pep_res_after></peptide>" +
                            "</protein></hit></hits></mascot_search_results>");

            Assert.Equal("[PeptideModification(description=Acetyl (Protein N-term), position=-1, detail=); " +
                         "PeptideModification(description=Carbamidomethyl (C), position=1, detail=); " +
                         "PeptideModification(description=Amidated (C-term), position=3, detail=)]", rows[0]["Modifications"]);
            // LC follows K, so it gets no N-terminal acetyl. Its C is at 1 and its C-terminus at
            // 2.
            Assert.Equal("[PeptideModification(description=Carbamidomethyl (C), position=1, detail=); " +
                         "PeptideModification(description=Amidated (C-term), position=2, detail=)]", rows[1]["Modifications"]);
        }
    }
}
