// Stand-in for the host application's import library: search results and what they hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ControlledVocabulary;
using Nonlinear.Lcms.Search;

namespace MsmsImportExport
{
    public abstract class MsmsIonSearchResultsReader : IDisposable
    {
        private readonly Stream stream;

        protected MsmsIonSearchResultsReader(Stream stream)
        {
            this.stream = stream;
        }

        public abstract MsmsSearchResults ReadResults();

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    public class MsmsSearchResults
    {
        private readonly List<object> metadata = new List<object>();
        private readonly List<IPeptideModificationDefinition> fixedModifications = new List<IPeptideModificationDefinition>();
        private readonly List<IPeptideModificationDefinition> variableModifications = new List<IPeptideModificationDefinition>();

        public MsmsSearchResults()
        {
            Hits = new List<TitledPeptideSearchHit>();
            Databases = new List<IProteinSequenceDatabase>();
        }

        public IList<TitledPeptideSearchHit> Hits { get; private set; }

        public IList<IProteinSequenceDatabase> Databases { get; private set; }

        public IMassTolerance PrecursorTolerance { get; set; }

        public IMassTolerance FragmentTolerance { get; set; }

        public void AddMetadata(object item)
        {
            metadata.Add(item);
        }

        public void AddFixedModifications(IEnumerable<IPeptideModificationDefinition> definitions)
        {
            fixedModifications.AddRange(definitions);
        }

        public void AddVariableModifications(IEnumerable<IPeptideModificationDefinition> definitions)
        {
            variableModifications.AddRange(definitions);
        }

        /// <summary>
        /// One row per hit, in the order read: the hit's values, then those of the file that all
        /// its rows share. Composite values are written out as text, a name with its fields.
        /// </summary>
        public IEnumerable<IDictionary<string, object>> ToExportFormat()
        {
            return Hits.Select(hit => (IDictionary<string, object>)new Dictionary<string, object>
                {
                    { "QueryTitle", hit.QueryTitle },
                    { "Score", hit.Score },
                    { "PeptideSequence", hit.Peptide.Sequence },
                    { "PeptideMass", hit.Peptide.Mass },
                    { "Modifications", Describe(hit.Peptide.Modifications) },
                    { "ProteinAccession", hit.Protein.Accession },
                    { "ProteinDescription", hit.Protein.Description },
                    { "ProteinMass", hit.Protein.Mass },
                    { "ProteinSequence", hit.Protein.Sequence },
                    { "Database", Describe(hit.Protein.Database) },
                    { "Start", hit.Match.Start },
                    { "End", hit.Match.End },
                    { "PrecedingAminoAcid", hit.Match.PrecedingAminoAcid },
                    { "FollowingAminoAcid", hit.Match.FollowingAminoAcid },
                    { "FixedModifications", Describe(fixedModifications) },
                    { "VariableModifications", Describe(variableModifications) },
                    { "PrecursorTolerance", Describe(PrecursorTolerance) },
                    { "FragmentTolerance", Describe(FragmentTolerance) },
                    { "Databases", Describe(Databases) },
                    { "Metadata", Describe(metadata) }
                });
        }

        private static string Describe(object value)
        {
            if (value == null || value is IConvertible)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                return "[" + string.Join("; ", list.Cast<object>().Select(Describe)) + "]";
            }
            var fields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => f.Name.Replace("k__BackingField", string.Empty).Trim('<', '>') + "=" + Describe(f.GetValue(value)));
            return value.GetType().Name + "(" + string.Join(", ", fields) + ")";
        }
    }

    public class TitledPeptideSearchHit
    {
        public TitledPeptideSearchHit(ProteinInformation protein, PeptideInformation peptide, string queryTitle, double score, SequenceMatch match)
        {
            Protein = protein;
            Peptide = peptide;
            QueryTitle = queryTitle;
            Score = score;
            Match = match;
        }

        internal ProteinInformation Protein { get; private set; }

        internal PeptideInformation Peptide { get; private set; }

        internal string QueryTitle { get; private set; }

        internal double Score { get; private set; }

        internal SequenceMatch Match { get; private set; }

        public bool HasQueryTitle
        {
            get { return !string.IsNullOrEmpty(QueryTitle); }
        }
    }

    public class ProteinInformation
    {
        public ProteinInformation(string accession, string description, double mass, string sequence, IProteinSequenceDatabase database)
        {
            Accession = accession;
            Description = description;
            Mass = mass;
            Sequence = sequence;
            Database = database;
        }

        internal string Accession { get; private set; }

        public string Description { get; set; }

        public double Mass { get; set; }

        public string Sequence { get; set; }

        internal IProteinSequenceDatabase Database { get; private set; }
    }

    public class PeptideInformation
    {
        public PeptideInformation(string sequence, IEnumerable<PeptideModification> modifications, double mass)
        {
            Sequence = sequence;
            Modifications = modifications.ToList();
            Mass = mass;
        }

        internal string Sequence { get; private set; }

        internal IList<PeptideModification> Modifications { get; private set; }

        internal double Mass { get; private set; }
    }

    /// <summary>
    /// A modification at a position: -1 for the N-terminus, the residue's zero-based index, or
    /// the sequence length for the C-terminus.
    /// </summary>
    public class PeptideModification
    {
        private readonly string description;
        private readonly int position;
        private readonly object detail;

        public PeptideModification(string description, int position, object detail)
        {
            this.description = description;
            this.position = position;
            this.detail = detail;
        }
    }

    public interface IPeptideModificationDefinition
    {
        string Description { get; }
    }

    public class PeptideModificationDefinition : IPeptideModificationDefinition
    {
        private readonly double delta;
        private readonly char[] residues;
        private readonly string unimodAccession;
        private readonly string unimodName;
        private readonly PsiMs specificity;

        public PeptideModificationDefinition(string description, double delta, char[] residues, string unimodAccession, string unimodName, int specificity)
        {
            Description = description;
            this.delta = delta;
            this.residues = residues;
            this.unimodAccession = unimodAccession;
            this.unimodName = unimodName;
            this.specificity = (PsiMs)specificity;
        }

        public string Description { get; private set; }
    }

    public interface IFragmentIon
    {
    }

    public class SequenceMatch
    {
        private readonly List<IFragmentIon> fragmentIons;

        public SequenceMatch(IEnumerable<IFragmentIon> fragmentIons)
        {
            this.fragmentIons = fragmentIons.ToList();
        }

        public char PrecedingAminoAcid { get; set; }

        public char FollowingAminoAcid { get; set; }

        public int Start { get; set; }

        public int End { get; set; }
    }

    public interface IProteinSequenceDatabase
    {
    }

    public class ProteinSequenceDatabase : IProteinSequenceDatabase
    {
        private readonly string path;
        private readonly PsiMs format;

        public ProteinSequenceDatabase(string path, PsiMs format)
        {
            this.path = path;
            this.format = format;
        }

        public string Name { get; set; }

        public string Version { get; set; }
    }

    public class MassTolerance : IMassTolerance
    {
        private readonly double value;
        private readonly Unit unit;

        public MassTolerance(double value, Unit unit)
        {
            this.value = value;
            this.unit = unit;
        }
    }
}
