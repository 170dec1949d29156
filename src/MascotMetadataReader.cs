/*
 * Converts three sections of a search-result XML file into metadata, tolerances and database
 * entries on an MsmsSearchResults object: the header, the search parameters and the format
 * parameters. Element names are added once to the caller's XmlNameTable. Each read method walks
 * the subtree of the current element and compares every local name by reference against those
 * stored names; an element that matches none gets no handling. Some records are built only after
 * the walk, once related values such as a tolerance and its unit, or a database name and its
 * version, are both known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using ControlledVocabulary;
using MsmsImportExport.Metadata;
using Nonlinear.Lcms.Search;
using ProteinSequenceDatabase = MsmsImportExport.ProteinSequenceDatabase;

namespace MascotErrorTolerantSearchMsmsReader
{
    public class MascotMetadataReader
    {
        /// <summary>
        /// Element names from the name table, compared by reference rather than by string content
        /// in the read methods.
        /// </summary>
        private readonly object headerUserName;
        private readonly object headerEmailName;
        private readonly object headerUriName;
        private readonly object headerMascotVersionName;
        private readonly object headerDbName;
        private readonly object headerFastaVerName;
        private readonly object searchTaxonomyName;
        private readonly object searchCleavageEnzymeName;
        private readonly object searchMissedCleavagesName;
        private readonly object searchToleranceValueName;
        private readonly object searchToleranceUnitName;
        private readonly object searchFragmentToleranceValueName;
        private readonly object searchFragmentToleranceUnitName;
        private readonly object searchPeptideIsotopeErrorName;
        private readonly object searchMassTypeName;
        private readonly object searchInstrumentName;
        private readonly object userParameterName;
        private readonly object formatSignificanceThresholdName;
        private readonly object formatMaxProteinHitsName;
        private readonly object formatMudpitName;
        private readonly object formatIonScoreThresholdName;
        private readonly object formatShowSamesetsName;
        private readonly object formatShowSubsetsName;
        private readonly object formatRequireBoldRedName;
        private readonly object formatUseHomologyName;
        private readonly object formatGroupProteinFamiliesName;

        /// <summary>
        /// Splits a multi-database value on numeric prefixes followed by a double colon and absorbs
        /// the whitespace before each prefix. For example, "1::dbA 2::dbB" gives an empty first
        /// piece, then dbA and dbB, and the callers filter out the empty piece. A value with no
        /// prefix stays whole.
        /// </summary>
        private readonly Regex splitMultipleDbs = new Regex(@"\s*[0-9]+::");
        /// <summary>
        /// Picks the file-format term from a database path's extension, ignoring case; ReadHeader
        /// falls back to FASTA for any extension not listed.
        /// </summary>
        private readonly IDictionary<string, PsiMs> fileFormats = new Dictionary<string, PsiMs>(StringComparer.OrdinalIgnoreCase)
            {
                { ".msp",   PsiMs.MaximumMassHeightPairLibraryStructure }, // NIST MSP format
                { ".peff",  PsiMs.PeptideEvidenceFile }, // Proteomics Extended FASTA format
                { ".fasta", PsiMs.FASTA }
            };
        /// <summary>
        /// Mass-type values that have a vocabulary term of their own; any other value is kept as
        /// free text.
        /// </summary>
        private readonly IDictionary<string, PsiMs> massTypeSettings = new Dictionary<string, PsiMs>(StringComparer.OrdinalIgnoreCase)
            {
                { "Monoisotopic", PsiMs.Monoisotopic },
                { "Average", PsiMs.Average }
            };

        /// <summary>
        /// The name table must be the one behind the XmlReaderHelper passed in later. The read
        /// methods match element names by reference, so names from another table would never match.
        /// </summary>
        public MascotMetadataReader(XmlNameTable nameTable)
        {
            this.headerUserName = nameTable.Add("USERNAME");
            this.headerEmailName = nameTable.Add("USEREMAIL");
            this.headerUriName = nameTable.Add("URI");
            this.headerMascotVersionName = nameTable.Add("MascotVer");
            this.headerDbName = nameTable.Add("DB");
            this.headerFastaVerName = nameTable.Add("FastaVer");
            this.searchTaxonomyName = nameTable.Add("TAXONOMY");
            this.searchCleavageEnzymeName = nameTable.Add("CLE");
            this.searchMissedCleavagesName = nameTable.Add("PFA");
            this.searchToleranceValueName = nameTable.Add("TOL");
            this.searchToleranceUnitName = nameTable.Add("TOLU");
            this.searchFragmentToleranceValueName = nameTable.Add("ITOL");
            this.searchFragmentToleranceUnitName = nameTable.Add("ITOLU");
            this.searchPeptideIsotopeErrorName = nameTable.Add("PEP_ISOTOPE_ERROR");
            this.searchInstrumentName = nameTable.Add("INSTRUMENT");
            this.searchMassTypeName = nameTable.Add("MASS");
            this.userParameterName = nameTable.Add("user_parameter");
            this.formatSignificanceThresholdName = nameTable.Add("sigthreshold");
            this.formatMaxProteinHitsName = nameTable.Add("REPORT");
            this.formatMudpitName = nameTable.Add("mudpit");
            this.formatIonScoreThresholdName = nameTable.Add("ignoreionsscorebelow");
            this.formatShowSamesetsName = nameTable.Add("show_same_sets");
            this.formatShowSubsetsName = nameTable.Add("showsubsets");
            this.formatRequireBoldRedName = nameTable.Add("requireboldred");
            this.formatUseHomologyName = nameTable.Add("use_homology");
            this.formatGroupProteinFamiliesName = nameTable.Add("group_family");
        }

        /// <summary>
        /// Reads the header subtree and then emits records. The two audit entries are always added,
        /// even when user name and email are absent. A source file is added only for a non-empty
        /// URI, one database for each name found, and a software record only for a non-empty
        /// version.
        /// </summary>
        public void ReadHeader(XmlReaderHelper xml, MsmsImportExport.MsmsSearchResults results)
        {
            string userName = null, userEmail = null, sourceUri = null, mascotVersion = null;
            var databaseNames = new List<string>();
            var databaseVersions = new List<string>();

            using (var headerXml = xml.ReadSubtree())
            {
                while (headerXml.ReadToNextStartElement())
                {
                    if (object.ReferenceEquals(headerXml.LocalNameObject, headerUserName))
                    {
                        userName = headerXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(headerXml.LocalNameObject, headerEmailName))
                    {
                        userEmail = headerXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(headerXml.LocalNameObject, headerUriName))
                    {
                        sourceUri = headerXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(headerXml.LocalNameObject, headerMascotVersionName))
                    {
                        mascotVersion = headerXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(headerXml.LocalNameObject, headerDbName))
                    {
                        // One DB element can list several databases, and repeated DB elements add
                        // to the same list.
                        databaseNames.AddRange(
                            splitMultipleDbs.Split(headerXml.Reader.ReadElementContentAsString())
                                .Where(s => !string.IsNullOrEmpty(s))
                        );
                    }
                    else if (object.ReferenceEquals(headerXml.LocalNameObject, headerFastaVerName))
                    {
                        // Versions are split the same way so that they can pair with names by
                        // index below.
                        databaseVersions.AddRange(
                            splitMultipleDbs.Split(headerXml.Reader.ReadElementContentAsString())
                                .Where(s => !string.IsNullOrEmpty(s))
                        );
                    }
                }
            }

            results.AddMetadata(new Audit("Person", "PERSON_DOC_OWNER") { Name = userName, Email = userEmail });
            // The software record further down refers to the organization identifier set here.
            results.AddMetadata(new Audit("Organization", "ORG_MSL") { Name = "Matrix Science Limited", Email = "support@matrixscience.com", Address = "64 Baker Street, London W1U 7GB, UK", Phone = "+44 (0)20 7486 1050", Fax = "+44 (0)20 7224 1344" });
            if (!string.IsNullOrEmpty(sourceUri))
            {
                results.AddMetadata(new SourceFile(PsiMs.RawData, sourceUri));
            }

            for (var x = 0; x < databaseNames.Count; ++x)
            {
                // Names and versions pair up only when their counts match; otherwise the name
                // serves as the path. Names [dbA] with versions [dbA_v5.fasta] give the path
                // dbA_v5.fasta, the FASTA format and the version dbA_v5.
                var path = databaseNames.Count == databaseVersions.Count ? databaseVersions[x] : databaseNames[x];

                PsiMs psiMs;
                // GetExtension returns an empty string for a path without an extension, and the
                // map has no such key, so those paths also become FASTA.
                if (!fileFormats.TryGetValue(Path.GetExtension(path) ?? String.Empty, out psiMs))
                {
                    psiMs = PsiMs.FASTA;
                }

                results.Databases.Add(new ProteinSequenceDatabase(path, psiMs)
                    {
                        Name = databaseNames[x],
                        Version = Path.GetFileNameWithoutExtension(path)
                    }
                );
            }

            if (!string.IsNullOrEmpty(mascotVersion))
            {
                results.AddMetadata(
                    new AnalysisSoftware("AS_mascot_server", "Mascot Server", mascotVersion,
                        "http://www.matrixscience.com/search_form_select.html", "ORG_MSL",
                        PsiMs.DataProcessingSoftware)
                );
            }
        }

        /// <summary>
        /// Reads the search-parameters subtree. Taxonomy, isotope error, mass type, instrument and
        /// unclaimed user parameters are recorded as soon as each is read. Enzyme, tolerances and
        /// the filtering object are recorded only after the walk, because each needs values from
        /// more than one element.
        /// </summary>
        public void ReadSearchParameters(XmlReaderHelper xml, MsmsImportExport.MsmsSearchResults results)
        {
            string cleavageEnzyme = null;
            int? missedCleavages = null;
            double? toleranceValue = null;
            string toleranceUnit = null;
            double? fragmentToleranceValue = null;
            string fragmentToleranceUnit = null;
            string massType = null;
            // Collects filtering settings from user_parameter elements and is added to the results
            // after the walk, even when it read none.
            var filtering = new MsmsFiltering();

            using (var parametersXml = xml.ReadSubtree())
            {
                while (parametersXml.ReadToNextStartElement())
                {
                    if (object.ReferenceEquals(parametersXml.LocalNameObject, searchTaxonomyName))
                    {
                        // Leading and trailing dots and spaces are trimmed, so " . . Mammals"
                        // becomes Mammals; every TAXONOMY element adds its own inclusion filter.
                        var taxon = parametersXml.Reader.ReadElementContentAsString().Trim('.', ' ');
                        var taxonFilter = new DatabaseFilter(PsiMs.InclusionList);
                        taxonFilter.Include(default(PsiMs), taxon);
                        results.AddMetadata(taxonFilter);
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchCleavageEnzymeName))
                    {
                        cleavageEnzyme = parametersXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchMissedCleavagesName))
                    {
                        // ReadElementContentAsInt throws on empty or non-numeric content.
                        missedCleavages = parametersXml.Reader.ReadElementContentAsInt();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchToleranceValueName))
                    {
                        toleranceValue = parametersXml.Reader.ReadElementContentAsDouble();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchToleranceUnitName))
                    {
                        toleranceUnit = parametersXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchFragmentToleranceValueName))
                    {
                        fragmentToleranceValue = parametersXml.Reader.ReadElementContentAsDouble();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchFragmentToleranceUnitName))
                    {
                        fragmentToleranceUnit = parametersXml.Reader.ReadElementContentAsString();
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchPeptideIsotopeErrorName))
                    {
                        results.AddMetadata(new AdditionalSearchParameter("Peptide isotope error",
                            parametersXml.Reader.ReadElementContentAsInt()));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchMassTypeName))
                    {
                        massType = parametersXml.Reader.ReadElementContentAsString();
                        // A listed mass type is stored as its vocabulary term with no value; any
                        // other text is kept under a generic name.
                        results.AddMetadata(massTypeSettings.ContainsKey(massType)
                                            ? new AdditionalSearchParameter(massTypeSettings[massType], null)
                                            : new AdditionalSearchParameter("mass type", massType));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, searchInstrumentName))
                    {
                        results.AddMetadata(new AdditionalSearchParameter("Mascot Instrument Name",
                            parametersXml.Reader.ReadElementContentAsString()));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, userParameterName) &&
                             !filtering.TryRead(parametersXml.Reader))
                    {
                        // Reached only for a user_parameter element for which filtering.TryRead
                        // returned false; it is kept as a name and value pair. The name attribute
                        // is read first, while the reader still sits on the start element, because
                        // reading the content moves the reader past it.
                        results.AddMetadata(new AdditionalSearchParameter(
                            parametersXml.Reader.GetAttribute("name"),
                            parametersXml.Reader.ReadElementContentAsString()));
                    }
                }
            }

            // Maps unit text, ignoring case, to a unit and a factor applied to the value. For
            // example, mmu becomes daltons, so a tolerance of 500 mmu is stored as 0.5 Da.
            var toleranceUnitFactors = new Dictionary<string, Tuple<Unit, double>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Da", Tuple.Create(Unit.DaltonMassUnit, 1d) },
                    { "mmu", Tuple.Create(Unit.DaltonMassUnit, 0.001d) },
                    { "%", Tuple.Create(Unit.PercentMassErrorUnit, 1d) },
                    { "ppm", Tuple.Create(Unit.PartsPerMillion, 1d) }
                };
            // Both tolerances are assigned even when they come out null, which replaces any
            // earlier value.
            results.PrecursorTolerance = CreateTolerance(toleranceUnitFactors, toleranceValue, toleranceUnit);
            results.FragmentTolerance = CreateTolerance(toleranceUnitFactors, fragmentToleranceValue, fragmentToleranceUnit);

            // The enzyme record needs both the enzyme name and the missed-cleavage count; if
            // either element is missing, no enzyme is recorded.
            if (!string.IsNullOrEmpty(cleavageEnzyme) && missedCleavages.HasValue)
            {
                results.AddMetadata(Enzyme.FromMascot(cleavageEnzyme, missedCleavages.Value));
            }
            results.AddMetadata(filtering);
        }

        /// <summary>
        /// Returns null when the value or the unit is missing or the unit is not in the table.
        /// Otherwise it scales the value by the unit's factor and pairs the result with the unit.
        /// </summary>
        private static IMassTolerance CreateTolerance(IDictionary<string, Tuple<Unit, double>> units,
            double? value, string unitText)
        {
            if (value == null || unitText == null || !units.ContainsKey(unitText))
            {
                return null;
            }
            var unit = units[unitText];
            return new MsmsImportExport.MassTolerance(value.Value * unit.Item2, unit.Item1);
        }

        /// <summary>
        /// Reads the format-parameters subtree and turns each recognised element into a search
        /// parameter. The significance threshold and the scoring scheme also produce a threshold
        /// record. Integer switches are mapped to readable labels where a label exists.
        /// </summary>
        public void ReadFormatParameters(XmlReaderHelper xml, MsmsImportExport.MsmsSearchResults results)
        {
            using (var parametersXml = xml.ReadSubtree())
            {
                while (parametersXml.ReadToNextStartElement())
                {
                    if (object.ReferenceEquals(parametersXml.LocalNameObject, formatSignificanceThresholdName))
                    {
                        var significanceThreshold = parametersXml.Reader.ReadElementContentAsDouble();
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.SignificanceGapThreshold, significanceThreshold));
                        results.AddMetadata(new Threshold(PsiMs.SignificanceGapThreshold, significanceThreshold));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatMaxProteinHitsName))
                    {
                        var maxDescriptiveHits = parametersXml.Reader.ReadElementContentAsInt();
                        // A count of zero or below is recorded as the text Auto instead of a
                        // number.
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.MaximumProteinHitsThreshold,
                            maxDescriptiveHits > 0 ? maxDescriptiveHits : (object)"Auto"));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatMudpitName))
                    {
                        var mudpitSwitch = parametersXml.Reader.ReadElementContentAsInt();
                        // Zero means Standard and any other value means MudPIT.
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.ProteinScoringStyle,
                            mudpitSwitch == 0 ? "Standard" : "MudPIT"));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatIonScoreThresholdName))
                    {
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.MinimumPeakIntensityThreshold,
                            parametersXml.Reader.ReadElementContentAsDouble()));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatUseHomologyName))
                    {
                        var scoringScheme = parametersXml.Reader.ReadElementContentAsInt();
                        // Zero means identity and any other value means homology; the same string
                        // feeds both the parameter and the threshold.
                        var scoringSchemeString = scoringScheme == 0 ? "identity" : "homology";
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.ScoringSchemaThreshold, scoringSchemeString));
                        results.AddMetadata(new Threshold(PsiMs.ScoringSchemaThreshold, scoringSchemeString));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatGroupProteinFamiliesName))
                    {
                        // Only 0 and 1 are mapped; any other value is read and dropped without a
                        // record.
                        switch (parametersXml.Reader.ReadElementContentAsInt())
                        {
                            case 0:
                                results.AddMetadata(new AdditionalSearchParameter(PsiMs.GroupProteinEnabled, "Occam's razor"));
                                break;
                            case 1:
                                results.AddMetadata(new AdditionalSearchParameter(PsiMs.GroupProteinEnabled, "family clustering"));
                                break;
                        }
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatRequireBoldRedName))
                    {
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.RequireBoldRedEnabled, parametersXml.Reader.ReadElementContentAsInt()));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatShowSamesetsName))
                    {
                        var showSameSets = parametersXml.Reader.ReadElementContentAsString();
                        // Unlike the other integer elements, empty content is accepted here and
                        // treated as 0, because XmlConvert is called only for non-empty text.
                        var showSameSetsInt = string.IsNullOrEmpty(showSameSets) ? 0 : XmlConvert.ToInt32(showSameSets);
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.UseSameSet, showSameSetsInt));
                    }
                    else if (object.ReferenceEquals(parametersXml.LocalNameObject, formatShowSubsetsName))
                    {
                        results.AddMetadata(new AdditionalSearchParameter(PsiMs.ShowSubsets, parametersXml.Reader.ReadElementContentAsInt()));
                    }
                }
            }
        }
    }
}
