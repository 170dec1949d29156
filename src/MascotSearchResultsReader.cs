/*
 * Reads a Mascot XML search results stream into an MsmsSearchResults object: header and parameter
 * sections, fixed and variable modification definitions, and protein hits with their peptide
 * matches. Element names are put into one shared name table, and the reader compares each
 * element's name to the stored table entries by reference. ReadResults walks the document once and
 * builds the modification tables as it goes. It then reads the hits, which look up those tables as
 * each peptide is parsed. Because of this, the modification sections and the database list must
 * come before the hits element in the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace MascotErrorTolerantSearchMsmsReader
{
    using ControlledVocabulary;
    using MsmsImportExport;
    using Nonlinear.Lcms.Search;
    using Properties;
  
    public class MascotSearchResultsReader : MsmsIonSearchResultsReader
    {
        private readonly XmlReaderHelper xml;
        private readonly MascotMetadataReader metadataReader;

        /// <summary>
        /// Maps each Unimod enum value's CV name to that value, so a parsed modification name can
        /// be given a Unimod accession; ToDictionary throws if two values share a CV name.
        /// </summary>
        private readonly IDictionary<string, Unimod> modificationAccessions;
        /// <summary>
        /// Built from the variable_mods section and kept on the instance, so peptide hits read
        /// later can turn modification identifier characters into definitions; it is also handed to
        /// the results once reading ends.
        /// </summary>
        private readonly Dictionary<char, IPeptideModificationDefinition> variableModificationTable = new Dictionary<char, IPeptideModificationDefinition>();
        /// <summary>
        /// Holds the descriptions of every fixed modification read so far; each peptide's fixed
        /// modifications are worked out from it, not read from the peptide element.
        /// </summary>
        private readonly FixedModificationsTable fixedModificationsTable = new FixedModificationsTable();
        /// <summary>
        /// Case-insensitive lookup from the terminus text captured by modificationNameParser to a
        /// specificity; a terminus text not listed here leaves the specificity at 0.
        /// </summary>
        private readonly IDictionary<string, PsiMs> specificities = new Dictionary<string, PsiMs>(StringComparer.OrdinalIgnoreCase)
            {
                { "Protein N-term", PsiMs.ModificationSpecificityProteinNTerm },
                { "Protein C-term", PsiMs.ModificationSpecificityProteinCTerm },
                { "N-term", PsiMs.ModificationSpecificityPeptideNTerm },
                { "C-term", PsiMs.ModificationSpecificityPeptideCTerm },
            };

        /// <summary>
        /// Atomized names from the shared name table, stored as object so the checks below compare
        /// references, not string contents; they are only set once CreateNameTable has run.
        /// </summary>
        private object proteinDescriptionNode;
        private object proteinSequenceNode;
        private object proteinMassNode;
        private object peptideNode;
        private object queryTitleName;
        private object peptideMassName;
        private object peptideScoreName;
        private object peptideVariableModificationsName;
        private object peptideStartName;
        private object peptideEndName;
        private object precedingAminoName;
        private object followingAminoName;
        private object sequenceName;
        private object rootName;
        private object variableModificationPositionName;
        private object variableModificationsName;
        private object fixedModificationsName;
        private object hitsNode;
        private object modificationName;
        private object modificationDelta;
        private object modificationNeutralLoss;
        private string hitNode;
        private string modificationNode;
        private string proteinNode;
        private string accessionAttribute;
        private string identifierAttribute;
        private object headerName;
        private object searchParametersName;
        private object formatParametersName;

        /// <summary>
        /// Splits a Mascot modification title into name, optional terminus and optional residues,
        /// e.g. "Phospho (ST)" gives name "Phospho" and residue "ST", "Acetyl (Protein N-term)"
        /// gives terminus "Protein N-term", and "Gln-&gt;pyro-Glu (N-term Q)" gives terminus
        /// "N-term" and residue "Q".
        /// </summary>
        private static readonly Regex modificationNameParser = new Regex(@"(?<name>.+)\s\((?<terminus>.*term)?\s*(?<residue>[A-Z]+)?\)$");
        /// <summary>
        /// Splits a protein accession with an optional numeric prefix, e.g. "2::P12345" gives index
        /// "2" and accession "P12345", while "P12345" gives only the accession.
        /// </summary>
        private static readonly Regex accessionParser = new Regex(@"(?:(?<index>[0-9]+)::)?(?<accession>.*)");

        public MascotSearchResultsReader(Stream stream)
            : base(stream)
        {
            try
            {
                // Only CV names that exactly match (case-sensitive) a parsed modification name get
                // an accession later.
                modificationAccessions = typeof(Unimod).GetEnumValues().OfType<Unimod>().ToDictionary(unimod => unimod.ToCvName());
                // The name table has to be filled before the metadata reader and the XML helper
                // are created, because they all share it and the root check below relies on the
                // same atomized instances.
                var nameTable = CreateNameTable();
                metadataReader = new MascotMetadataReader(nameTable);
                xml = new XmlReaderHelper(stream, nameTable, false);
                xml.ReadToNextStartElement();

                // A reference comparison, so the root element must be named exactly
                // mascot_search_results.
                if (rootName != xml.LocalNameObject)
                {
                    throw new InvalidOperationException(Resources.ExpectedRootElementNotFound);
                }
            }
            catch (XmlException ex)
            {
                // XML parse errors during construction are wrapped so that callers only need to
                // handle InvalidOperationException.
                throw new InvalidOperationException(Resources.IncorrectlyFormattedFile, ex);
            }
        }

        private XmlNameTable CreateNameTable()
        {
            var nameTable = new NameTable();

            proteinDescriptionNode = nameTable.Add("prot_desc");
            proteinSequenceNode = nameTable.Add("prot_seq");
            proteinMassNode = nameTable.Add("prot_mass");
            hitNode = nameTable.Add("hit");
            hitsNode = nameTable.Add("hits");
            proteinNode = nameTable.Add("protein");
            accessionAttribute = nameTable.Add("accession");
            peptideNode = nameTable.Add("peptide");
            queryTitleName = nameTable.Add("pep_scan_title");
            peptideScoreName = nameTable.Add("pep_score");
            peptideVariableModificationsName = nameTable.Add("pep_var_mod");
            peptideStartName = nameTable.Add("pep_start");
            peptideEndName = nameTable.Add("pep_end");
            precedingAminoName = nameTable.Add("pep_res_before");
            followingAminoName = nameTable.Add("pep_res_after");
            sequenceName = nameTable.Add("pep_seq");
            rootName = nameTable.Add("mascot_search_results");
            variableModificationPositionName = nameTable.Add("pep_var_mod_pos");
            variableModificationsName = nameTable.Add("variable_mods");
            fixedModificationsName = nameTable.Add("fixed_mods");
            modificationNode = nameTable.Add("modification");
            identifierAttribute = nameTable.Add("identifier");
            modificationName = nameTable.Add("name");
            modificationDelta = nameTable.Add("delta");
            modificationNeutralLoss = nameTable.Add("neutral_loss");
            peptideMassName = nameTable.Add("pep_calc_mr");
            headerName = nameTable.Add("header");
            searchParametersName = nameTable.Add("search_parameters");
            formatParametersName = nameTable.Add("format_parameters");
            return nameTable;
        }

    
        /// <summary>
        /// Dispatches on each start element in document order. The variable and fixed modification
        /// sections must appear before the hits, because peptide parsing consults both tables and
        /// ReadHitNodes reads forward to the end of the stream.
        /// </summary>
        public override MsmsSearchResults ReadResults()
        {
            try
            {
                var results = new MsmsSearchResults();
                while (xml.ReadToNextStartElement())
                {
                    var ln = xml.LocalNameObject;
                    if (ln == fixedModificationsName)
                    {                     
                        // Each fixed_mods element gets its own dictionary, so identifier
                        // characters only need to be unique within that element; the descriptions
                        // are then added to the shared fixed table.
                        var localModifications = new Dictionary<char, IPeptideModificationDefinition>();
                        ReadModifications(localModifications);
                        results.AddFixedModifications(localModifications.Values);
                        fixedModificationsTable.AddRange(localModifications.Select(m => m.Value.Description));
                    }
                    else if (ln == headerName)
                    {
                        metadataReader.ReadHeader(xml, results);
                    }
                    else if (ln == searchParametersName)
                    {
                        metadataReader.ReadSearchParameters(xml, results);
                    }
                    else if (ln == formatParametersName)
                    {
                        metadataReader.ReadFormatParameters(xml, results);                        
                    }
                    else if (ln == variableModificationsName)
                    {                        
                        // Adds to the shared table, so a second variable_mods element that reuses
                        // an identifier character fails on the duplicate key.
                        ReadModifications(variableModificationTable);                                   
                    }
                    else if (ln == hitsNode)
                    {
                        // After this call the reader has scanned to the end of the document, so
                        // any element after the hits section is never dispatched.
                        ReadHitNodes(results);
                    }
                }

                // Variable definitions are added once, after the whole document is read, so
                // definitions from every variable_mods element are included.
                results.AddVariableModifications(variableModificationTable.Values);

                return results;
            }
            catch (XmlException ex)
            {
                throw new InvalidOperationException(Resources.IncorrectlyFormattedFile, ex);
            }
        }  

        /// <summary>
        /// Reads each modification element under the current element's subtree into the given
        /// table, keyed by the identifier's first character.
        /// </summary>
        private void ReadModifications(IDictionary<char, IPeptideModificationDefinition> modificationTable)
        {
            using (var modificationsXml = xml.ReadSubtree())
            {
                while (modificationsXml.Reader.ReadToFollowing(modificationNode))
                {
                    ReadModification(modificationsXml, modificationTable);
                }
            } 
        }

        private void ReadModification(XmlReaderHelper node, IDictionary<char, IPeptideModificationDefinition> modificationTable)
        {
            // The identifier attribute must be read while the reader is still on the modification
            // element, before the subtree is entered.
            string identifier = node.Reader.GetAttribute(identifierAttribute);
            using (var modificationXml = node.ReadSubtree())
            {
                string modificationText = null;
                // Defaults used when a child element is missing or does not parse: residues ".",
                // delta mass 0 and specificity 0.
                string residues = ".";
                var mass = 0.0;
                var neutralLossList = new List<double>();
                var specificity = 0;
                string unimodAccession = null;
                string unimodName = null;

                while (modificationXml.ReadToNextStartElement())
                {
                    if (modificationXml.LocalNameObject == modificationName)
                    {
                        modificationText = modificationXml.Reader.ReadString();
                        var match = modificationNameParser.Match(modificationText);
                        // A title that does not match the parser keeps its raw text, so the
                        // modification is still added later with the default residues, specificity
                        // and no Unimod accession.
                        if (!match.Success)
                        {
                            continue;
                        }

                        modificationText = match.Value;
                        
                        var residueMatch = match.Groups["residue"];
                        var terminalMatch = match.Groups["terminus"];
                        if (residueMatch.Success)
                        {
                            residues = residueMatch.Value;
                        }

                        // A terminus outside the specificities map, such as a misspelled one, is
                        // ignored and specificity stays 0.
                        if (terminalMatch.Success && specificities.ContainsKey(terminalMatch.Value))
                        {
                            specificity = (int)specificities[terminalMatch.Value];
                        }

                        var name = match.Groups["name"].Value;
                        if (modificationAccessions.ContainsKey(name))
                        {
                            // Only a name found exactly in the Unimod CV names gets an accession
                            // and a Unimod name; other names leave both null.
                            unimodAccession = modificationAccessions[name].ToAccessionString("UNIMOD:0");
                            unimodName = name;
                        }
                    }

                    if (modificationXml.LocalNameObject == modificationDelta)
                    {
                        mass = modificationXml.Reader.ReadElementContentAsDouble();
                    }

                    if (modificationXml.LocalNameObject == modificationNeutralLoss)
                    {
                        neutralLossList.Add(modificationXml.Reader.ReadElementContentAsDouble());
                    }
                }

                try
                {
                    // A modification with no identifier or no name text is skipped without error.
                    if (!string.IsNullOrEmpty(identifier) && !string.IsNullOrEmpty(modificationText))
                    {
                        // Only the first character of the identifier is used as the key, e.g.
                        // identifier "1" gives key '1'; a repeated key makes Dictionary.Add throw
                        // ArgumentException, which is reported below with the error text appended.
                        modificationTable.Add(identifier.ToCharArray()[0], new PeptideModificationDefinition(modificationText, mass, residues.ToCharArray(), unimodAccession, unimodName, specificity));                   
                    }
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidOperationException(Resources.ErrorReadingModifications + exception.Message, exception);
                }
            }
        }     

        /// <summary>
        /// ReadToFollowing searches forward through the rest of the document, not just inside the
        /// hits element, and every peptide found in each hit is added to the results.
        /// </summary>
        private void ReadHitNodes(MsmsSearchResults results)
        {
            while (xml.Reader.ReadToFollowing(hitNode))
            {
                foreach (var hit in ReadProteinHit(results))
                {
                    results.Hits.Add(hit);
                }
            }
        }

        /// <summary>
        /// Collects a search hit for every peptide of every protein in the current hit element, and
        /// ties each one to its protein and, where it can be resolved, its sequence database.
        /// </summary>
        private IEnumerable<TitledPeptideSearchHit> ReadProteinHit(MsmsSearchResults results)
        {
            var list = new List<TitledPeptideSearchHit>();

            var hitXml = xml.ReadSubtree();
            while (hitXml.Reader.ReadToFollowing(proteinNode))
            {
                var combinedAccession = hitXml.Reader.GetAttribute(accessionAttribute);
                var accessionMatch = accessionParser.Match(combinedAccession);
                IProteinSequenceDatabase database = null;
                if (accessionMatch.Groups["index"].Success)
                {
                    // The prefix counts from 1, so "2::" selects Databases[1]; a number past the
                    // end of the list leaves the database null.
                    var index = int.Parse(accessionMatch.Groups["index"].Value, CultureInfo.InvariantCulture) - 1;
                    if (index < results.Databases.Count)
                    {
                        database = results.Databases[index];
                    }
                }
                else if (results.Databases.Count == 1)
                {
                    database = results.Databases[0];
                }

                // Description, mass and sequence start as empty, -1 and null, and are filled in
                // from the protein's child elements as they appear.
                var protein = new ProteinInformation(
                    accessionMatch.Groups["accession"].Value,
                    string.Empty,
                    -1,
                    null,
                    database);
                using (var proteinXml = hitXml.ReadSubtree())
                {
                    while (proteinXml.ReadToNextStartElement())
                    {
                        var ln = proteinXml.LocalNameObject;
                        if (ln == proteinDescriptionNode)
                        {
                            protein.Description = proteinXml.Reader.ReadString();
                        }
                        else if (ln == proteinMassNode)
                        {
                            protein.Mass = proteinXml.Reader.ReadElementContentAsDouble();
                        }
                        else if (ln == proteinSequenceNode)
                        {
                            protein.Sequence = proteinXml.Reader.ReadElementContentAsString();
                        }
                        else if (ln == peptideNode)
                        {
                            // Each peptide element creates one hit that refers to the protein
                            // built above.
                            list.Add(ReadPeptideHit(proteinXml, protein));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Collects a peptide's fields from its child elements into a titled search hit; values
        /// that are absent keep the defaults set below.
        /// </summary>
        private TitledPeptideSearchHit ReadPeptideHit(XmlReaderHelper peptideXml, ProteinInformation protein)
        {
            // Flanking residues default to a space, score and mass to -1, and start and end to 0.
            var precedingResidue = ' ';
            var followingResidue = ' ';
            var sequence = string.Empty;
            var queryTitle = string.Empty;
            var lastVariableModification = string.Empty;
            var score = -1.0;
            var mass = -1.0;
            var start = 0;
            var end = 0;
            var variableModifications = new List<PeptideModification>();
            using (var peptideNodeXml = peptideXml.ReadSubtree())
            {
                while (peptideNodeXml.ReadToNextStartElement())
                {
                    var ln = peptideNodeXml.LocalNameObject;
                    if (ln == queryTitleName)
                    {
                        queryTitle = peptideNodeXml.Reader.ReadString();
                    }
                    else if (ln == peptideScoreName)
                    {
                        score = peptideNodeXml.Reader.ReadElementContentAsDouble();
                    }
                    else if (ln == peptideVariableModificationsName)
                    {
                        // The last variable modification name has to be read before
                        // pep_var_mod_pos, because the 'X' markers in that string take this name.
                        lastVariableModification = ParseLastModification(peptideNodeXml);
                    }
                    else if (ln == peptideMassName)
                    {
                        mass = ReadPeptideMass(peptideNodeXml);
                    }
                    else if (ln == precedingAminoName)
                    {
                        // Only the first character of the flanking residue text is kept.
                        precedingResidue = peptideNodeXml.Reader.ReadString().ToCharArray()[0];
                    }
                    else if (ln == followingAminoName)
                    {
                        followingResidue = peptideNodeXml.Reader.ReadString().ToCharArray()[0];
                    }
                    else if (ln == sequenceName)
                    {
                        sequence = peptideNodeXml.Reader.ReadString();
                    }
                    else if (ln == variableModificationPositionName)
                    {
                        var modificationString = peptideNodeXml.Reader.ReadString();
                        if (modificationString != null)
                        {
                            // Variable modifications are expanded right away, so an unknown
                            // identifier character aborts reading this document.
                            variableModifications.AddRange(ParseModifications(modificationString, lastVariableModification));
                        }
                    }
                    else if (ln == peptideStartName)
                    {
                        start = peptideNodeXml.Reader.ReadElementContentAsInt();
                    }
                    else if (ln == peptideEndName)
                    {
                        end = peptideNodeXml.Reader.ReadElementContentAsInt();
                    }
                }
            }

            // Fixed modifications are added on top of the variable ones by applying the fixed
            // table to the sequence; a '-' flanking residue is passed as a flag for each end.
            variableModifications.AddRange(fixedModificationsTable.ModificationsForSequence(sequence, precedingResidue == '-', followingResidue == '-'));
            var peptide = new PeptideInformation(sequence, variableModifications, mass);

            // The match has no fragment ions; it only records the flanking residues and the start
            // and end positions.
            var match = new SequenceMatch(Enumerable.Empty<IFragmentIon>())
                            {
                                PrecedingAminoAcid = precedingResidue,
                                FollowingAminoAcid = followingResidue,
                                Start = start,
                                End = end
                            };
            return new TitledPeptideSearchHit(protein, peptide, queryTitle, score, match);
        }

        /// <summary>
        /// Returns the last ';'-separated entry, trimmed, e.g. "Oxidation (M); Phospho (ST)" gives
        /// "Phospho (ST)"; Split always returns at least one element, so an empty text gives an
        /// empty string.
        /// </summary>
        private static string ParseLastModification(XmlReaderHelper node)
        {
            var lastModification = string.Empty;
            var modifications = node.Reader.ReadString().Split(';');
            if (modifications.Length > 0)
            {
                lastModification = modifications[modifications.Length - 1].Trim();
            }

            return lastModification;
        }

        /// <summary>
        /// Parses the calculated peptide mass with the invariant culture; text that is not a
        /// number, such as an empty element, gives -1.
        /// </summary>
        private static double ReadPeptideMass(XmlReaderHelper node)
        {
            var mass = -1.0;
            try
            {
                mass = Convert.ToDouble(node.Reader.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }

            return mass;
        }

        /// <summary>
        /// Turns a position string into modifications after removing its dots: character k maps to
        /// position k-1, so the first character (the N-terminal slot) maps to -1. For example,
        /// "0.0100.0" becomes "001000", and the '1' at index 2 gives a modification at position 1.
        /// </summary>
        private IEnumerable<PeptideModification> ParseModifications(string modificationString, string lastModification)
        {
            var modificationIdentifiers = modificationString.Replace(".", string.Empty).ToCharArray();
            for (var position = 0; position < modificationIdentifiers.Length; position++)
            {
                var modificationIdentifier = modificationIdentifiers[position];
                IPeptideModificationDefinition variableModification;
                // 'X' stands for the error-tolerant modification named by the peptide's last
                // pep_var_mod entry; if there is no such name, 'X' is looked up in the variable
                // table like any other identifier.
                if (modificationIdentifier == 'X' && lastModification.Length > 0)
                {
                    yield return new PeptideModification(lastModification, position - 1, null);
                }
                else if (modificationIdentifier == '0')
                {
                    continue;
                }
                else if (variableModificationTable.TryGetValue(modificationIdentifier, out variableModification))
                {
                    yield return new PeptideModification(variableModification.Description, position - 1, null);
                }
                else
                {
                    // An identifier that is neither '0', a usable 'X' nor in the variable table
                    // stops the import, and the message includes the identifier.
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Resources.UnrecognisedModifierId, modificationIdentifier));
                }
            }
        }

  
    }
}
