// Stand-in for the host application's import library: the metadata items of search results.
using System;
using System.Collections.Generic;
using System.Xml;
using ControlledVocabulary;

namespace MsmsImportExport.Metadata
{
    public class Audit
    {
        private readonly string kind;
        private readonly string id;

        public Audit(string kind, string id)
        {
            this.kind = kind;
            this.id = id;
        }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Address { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }
    }

    public class SourceFile
    {
        private readonly PsiMs format;
        private readonly string location;

        public SourceFile(PsiMs format, string location)
        {
            this.format = format;
            this.location = location;
        }
    }

    public class AnalysisSoftware
    {
        private readonly string id;
        private readonly string name;
        private readonly string version;
        private readonly string uri;
        private readonly string organisationId;
        private readonly PsiMs role;

        public AnalysisSoftware(string id, string name, string version, string uri, string organisationId, PsiMs role)
        {
            this.id = id;
            this.name = name;
            this.version = version;
            this.uri = uri;
            this.organisationId = organisationId;
            this.role = role;
        }
    }

    public class DatabaseFilter
    {
        private readonly PsiMs kind;
        private readonly List<KeyValuePair<PsiMs, string>> included = new List<KeyValuePair<PsiMs, string>>();

        public DatabaseFilter(PsiMs kind)
        {
            this.kind = kind;
        }

        public void Include(PsiMs term, string value)
        {
            included.Add(new KeyValuePair<PsiMs, string>(term, value));
        }
    }

    public class AdditionalSearchParameter
    {
        private readonly string name;
        private readonly PsiMs term;
        private readonly object value;

        public AdditionalSearchParameter(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public AdditionalSearchParameter(PsiMs term, object value)
        {
            this.term = term;
            this.value = value;
        }
    }

    public class Threshold
    {
        private readonly PsiMs term;
        private readonly object value;

        public Threshold(PsiMs term, object value)
        {
            this.term = term;
            this.value = value;
        }
    }

    public class Enzyme
    {
        private readonly string name;
        private readonly int missedCleavages;

        private Enzyme(string name, int missedCleavages)
        {
            this.name = name;
            this.missedCleavages = missedCleavages;
        }

        public static Enzyme FromMascot(string name, int missedCleavages)
        {
            return new Enzyme(name, missedCleavages);
        }
    }

    /// <summary>
    /// The filter settings that a search's user parameters give.
    /// </summary>
    public class MsmsFiltering
    {
        private static readonly string[] knownSettings = { "MinimumPeptideLength", "MinimumIonScore", "MaximumExpectValue" };
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Keeps the value of a user_parameter that names a known setting and returns true;
        /// otherwise returns false and leaves the reader where it stands.
        /// </summary>
        public bool TryRead(XmlReader reader)
        {
            var name = reader.GetAttribute("name");
            if (reader.LocalName != "user_parameter" || Array.IndexOf(knownSettings, name) < 0)
            {
                return false;
            }
            settings[name] = reader.ReadElementContentAsString();
            return true;
        }
    }
}
