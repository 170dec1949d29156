// Stand-in for the host application's import library: the controlled vocabularies it names.
using System.Globalization;

namespace ControlledVocabulary
{
    /// <summary>
    /// PSI-MS terms; default(PsiMs), which no term has, means "no term".
    /// </summary>
    public enum PsiMs
    {
        FASTA = 1,
        PeptideEvidenceFile,
        MaximumMassHeightPairLibraryStructure,
        Monoisotopic,
        Average,
        RawData,
        DataProcessingSoftware,
        InclusionList,
        SignificanceGapThreshold,
        MaximumProteinHitsThreshold,
        ProteinScoringStyle,
        MinimumPeakIntensityThreshold,
        ScoringSchemaThreshold,
        GroupProteinEnabled,
        RequireBoldRedEnabled,
        UseSameSet,
        ShowSubsets,
        ModificationSpecificityProteinNTerm,
        ModificationSpecificityProteinCTerm,
        ModificationSpecificityPeptideNTerm,
        ModificationSpecificityPeptideCTerm
    }

    /// <summary>
    /// A few common Unimod modifications; each value is its Unimod accession number.
    /// </summary>
    public enum Unimod
    {
        Acetyl = 1,
        Carbamidomethyl = 4,
        Deamidated = 7,
        Phospho = 21,
        Methyl = 34,
        Oxidation = 35
    }

    public static class UnimodExtensions
    {
        /// <summary>
        /// The vocabulary name, which the member's name spells.
        /// </summary>
        public static string ToCvName(this Unimod unimod)
        {
            return unimod.ToString();
        }

        /// <summary>
        /// The accession number in a numeric format: "UNIMOD:0" gives "UNIMOD:35".
        /// </summary>
        public static string ToAccessionString(this Unimod unimod, string format)
        {
            return ((int)unimod).ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
